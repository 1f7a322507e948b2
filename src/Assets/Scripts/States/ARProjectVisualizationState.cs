/*
 * Drives an AR screen that fetches a project, lists the product's models that have a file name,
 * downloads and imports the chosen one, and lets the user place it in the room, lock it, then drag
 * and rotate it and take a photo to save or share. Control runs from OnPermissionSuccess to the
 * project fetch, then OnGetProjectSuccess, OnModelSelected, the download, OnModelFileDownloaded,
 * the import and finally OnModelImported, which starts placement. UpdateLogic runs every frame and
 * moves through the string states TAP_TO_PLACE, TAP_TO_CONTINUE and UNLOCKED, while the unplace
 * button goes back to placement. _loadingModel allows one load at a time, and every async callback
 * checks it so late results are dropped. Exit removes what OnPermissionSuccess set up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Lean.Touch;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Aldalix;

namespace App
{
    /// <summary>
    /// Placement is a small state machine held in currentState and changed only through
    /// ChangeState; touch input in UpdateLogic decides when to advance.
    /// </summary>
    public class ARProjectVisualizationState : ARState
    {
        #region Variables

        /// <summary>
        /// Starts as a shell built from the id in parameters[0] and is replaced by the fetched
        /// instance in OnGetProjectSuccess.
        /// </summary>
        private Project project;

        private Product product;

        /// <summary>
        /// The model shown in the scene; OnModelImported fills its ModelObject, Fader and
        /// RotateAxis, and DestroyModel clears them, so a non-null selectedModel is expected to
        /// carry a RotateAxis in ChangeState.
        /// </summary>
        public SpawnedModel selectedModel;

        /// <summary>
        /// Non-null only while a download or import is in flight; it blocks new selections and
        /// tap-to-place, and each callback compares its model against it to discard stale results.
        /// </summary>
        private SpawnedModel _loadingModel;
        
        /// <summary>
        /// Kept so Exit can stop a running download before its callbacks fire.
        /// </summary>
        private Coroutine _modelDownloadCoroutine;

        /// <summary>
        /// From parameters[1]; null or a non-string value means no preference, in which case the
        /// first model with a file name is chosen.
        /// </summary>
        private string _modelIdToSelectFirst;

        /// <summary>
        /// Latest distance reported by the Lean multi-finger update; a drag only starts moving the
        /// model once this exceeds 0.1.
        /// </summary>
        private float dragDistance;
        /// <summary>
        /// Becomes true once a drag has passed the distance threshold, and is reset whenever the
        /// touch ends or the gesture is anything but a one-finger move.
        /// </summary>
        private bool firstDrag;

        /// <summary>
        /// Null before the first model is imported and after Exit, so UpdateLogic neither places
        /// nor reacts to taps until a model is ready.
        /// </summary>
        private string currentState;

        /// <summary>
        /// Off-scene sentinel: imported models start here, and tap-to-place is refused until the
        /// centre ray has moved the model off this point.
        /// </summary>
        private Vector3 initialPosition = new Vector3(-1000, -1000, -1000);
        private Vector3 pos;

        /// <summary>
        /// Only models with a non-blank file name; the scroll list index maps directly to this
        /// list.
        /// </summary>
        private List<ProductModel> _modelsToVisualize = new List<ProductModel>();

        /// <summary>
        /// Plain strings compared with == and switch, so any other value leaves all prompts hidden.
        /// </summary>
        private static class VISUALIZATIONSTATE {
            public const string TAP_TO_PLACE = "TAP_TO_PLACE";
            public const string TAP_TO_CONTINUE = "TAP_TO_CONTINUE";
            public const string UNLOCKED = "UNLOCKED";
        }

        /// <summary>
        /// Owned by this state; destroyed when a new photo replaces it and on Exit.
        /// </summary>
        private Texture2D photoTexture;
        /// <summary>
        /// Held across the upload and the database write that follows it.
        /// </summary>
        private SharedFile lastSharedFile;

        /// <summary>
        /// Index into _modelsToVisualize that is preselected and loaded first.
        /// </summary>
        int defaultVisulisationIndex = 0;
        #endregion

        #region Unity

        public ARProjectVisualizationState(AppStateMachine stateMachine, string name = "ARProjectVisualizationState") : base("ARProjectVisualizationState", stateMachine)
        {
            _sm = stateMachine;
        }
        #endregion

        #region States
        /// <summary>
        /// The base Enter asks for camera permission, which leads to OnPermissionSuccess or
        /// OnPermissionFailed.
        /// </summary>
        public override void Enter()
        {
            base.Enter();
        }

        /// <summary>
        /// Runs after the base enables AR. parameters[0] must be a string project id or the cast
        /// throws; every listener added here has a matching removal in Exit.
        /// </summary>
        protected override void OnPermissionSuccess()
        {
            base.OnPermissionSuccess();
            project = new Project((string) parameters[0]);
            _modelIdToSelectFirst = parameters[1] as string;

            // Empties the list so entries from an earlier visit are not shown while the project
            // loads.
            _sm.CustomerViewsARProjectVisualization_ModelScrollController.SetList(null);
            _sm.CustomerViewsARProjectVisualization_Canvas.enabled = true;
            _sm.CustomerViewsARProjectVisualization_GameObject_ProductParent.transform.parent.gameObject.SetActive(true);
            dragDistance = 0;

            _sm.CustomerViewsARProjectVisualization_Button_Back.onClick.AddListener(OnBackButtonClicked);
            _sm.CustomerViewsARProjectVisualization_Button_Unplace.onClick.AddListener(OnUnplaceButtonClicked);
            _sm.LeanManager.leanMultiUpdate.OnDistance.AddListener(UpdateDistance);

            var scrollerController = _sm.CustomerViewsARProjectVisualization_ModelScrollController;
            scrollerController.DropdownButton.onClick.AddListener(ChangeModelListPanelState);
            ScreenManager.onSafeAreaChange.AddListener(scrollerController.RecalculateLayout);
            ScreenManager.onResolutionChange.AddListener(scrollerController.RecalculateLayout);

            scrollerController.ClosePanel();
            
            _sm.bothUserViewsTakePhoto_Canvas.enabled = true;
            _sm.bothUserViewsTakePhoto_BackButton.gameObject.SetActive(false);
            _sm.CustomerViewsARProjectVisualization_GameObject_Unlocked.SetActive(false);
            _sm.bothUserViewsTakePhoto_Button.onClick.AddListener(OnTakePhotoButtonClicked);
            // The photo button stays hidden until the model reaches UNLOCKED.
            EnablePhotoButton(false);
            
            EnableScroll(true);

            firstDrag = false;

            // The rest of the setup happens in OnGetProjectSuccess; a failed fetch leaves the
            // state.
            _sm.StartCoroutine(project.GetWithTask<global::App.Project>(OnGetProjectSuccess, OnGetProjectFailure));
        }

        /// <summary>
        /// Replaces the base message with one specific to this screen; both buttons lead out of the
        /// state.
        /// </summary>
        protected override void OnPermissionFailed()
        {
            _sm.Popup_ConfirmationPopup_PermissionRequirement.Display(false, false, "Cancel", "Settings", 
                "AxioAR needs access to your camera to allow you to visualize the product in your space using augmented reality.\n\nPlease enable camera permissions in your device settings to continue.", _sm.Back, OpenSettingsClicked);
        }

        public override void Exit()
        {
            base.Exit();

            _sm.CustomerViewsARProjectVisualization_Canvas.enabled = false;

            _sm.CustomerViewsARProjectVisualization_Button_Back.onClick.RemoveListener(OnBackButtonClicked);
            _sm.CustomerViewsARProjectVisualization_Button_Unplace.onClick.RemoveListener(OnUnplaceButtonClicked);
            
            var scrollerController = _sm.CustomerViewsARProjectVisualization_ModelScrollController;
            scrollerController.DropdownButton.onClick.RemoveListener(ChangeModelListPanelState);
            ScreenManager.onSafeAreaChange.RemoveListener(scrollerController.RecalculateLayout);
            ScreenManager.onResolutionChange.RemoveListener(scrollerController.RecalculateLayout);

            scrollerController.ClosePanel();

            // Stopping the coroutine keeps download callbacks from touching a state that has
            // already exited.
            if (_modelDownloadCoroutine != null)
            {
                _sm.StopCoroutine(_modelDownloadCoroutine);
                _modelDownloadCoroutine = null;
            }

            // The loading screen was shown by OnModelSelected, so it only needs hiding if a load
            // was still pending.
            if (_loadingModel != null)
            {
                global::App.AppManager.SetLoadingScreen(false);
            }
            _loadingModel = null;

            if (selectedModel != null)
            {
                DestroyModel(selectedModel);
            }

            _modelsToVisualize.Clear();
            
            _sm.CustomerViewsARProjectVisualization_GameObject_ProductParent.transform.parent.gameObject.SetActive(false);
            _sm.LeanManager.leanMultiUpdate.OnDistance.RemoveListener(UpdateDistance);

            // Downloaded model files are kept only while this state is active.
            CacheManager.DeleteCacheFolder(CacheManager.CacheType.ProjectVisualization);

            _sm.CustomerViewsARProjectVisualization_Canvas_TapToContinue.enabled = false;

            EnablePhotoButton(false);
            _sm.bothUserViewsTakePhoto_Canvas.enabled = false;
            _sm.bothUserViewsTakePhoto_Button.onClick.RemoveListener(OnTakePhotoButtonClicked);

            _sm.CustomerViewsARProjectVisualization_ModelScrollController.SetList(null);
            selectedModel = null;

            currentState = null;
            
            // Unity's bool conversion is false for a destroyed texture as well as a null one.
            if(photoTexture)
                GameObject.Destroy(photoTexture);
            photoTexture = null;
        }

        /// <summary>
        /// Runs once per frame: in TAP_TO_PLACE the model follows the point at the screen centre,
        /// and the first touch then advances or drags the model depending on currentState.
        /// </summary>
        public override void UpdateLogic()
        {
            base.UpdateLogic();

            Ray ray;
            int width = _sm.ARManager.Camera.pixelWidth;
            int height = _sm.ARManager.Camera.pixelHeight;
            // Screen centre in pixels, e.g. a 1080x2340 camera gives (540, 1170).
            Vector2 centerScreenPos = new Vector2(width / 2f, height / 2f);

            if (currentState == VISUALIZATIONSTATE.TAP_TO_PLACE)
            {
                // The explicit bool conversion on a Unity object is false when selectedModel is
                // null, has no object yet, or its object was destroyed.
                bool isModelReady = (bool) selectedModel?.ModelObject;
                ray = _sm.ARManager.Camera.ScreenPointToRay(centerScreenPos);

                // Only hits on objects whose name contains "Mesh" count; otherwise the model stays
                // where it last was.
                if (isModelReady && Physics.Raycast(ray, out var hit, 1000f) && hit.transform.gameObject.name.Contains("Mesh"))
                {
                    selectedModel.ModelObject.transform.position = hit.point;

                    var cameraPosition = _sm.ARManager.Camera.transform.position;
                    // Uses the camera position at the model's own height so LookAt only turns it
                    // about the vertical axis; the 180° turn then points the model's local forward
                    // axis away from the camera.
                    var lookPos = new Vector3(cameraPosition.x, selectedModel.ModelObject.transform.position.y, cameraPosition.z);
                    selectedModel.ModelObject.transform.LookAt(lookPos);
                    selectedModel.ModelObject.transform.Rotate(0, 180, 0);
                }
            }

            if (Input.touchCount > 0)
            {
                Touch touch = Input.GetTouch(0);

                //One Finger Tap //place object
                if (Input.touchCount == 1 && touch.phase == TouchPhase.Began
                 && currentState == VISUALIZATIONSTATE.TAP_TO_PLACE
                 && _loadingModel == null
                 && selectedModel != null
                 && selectedModel.ModelObject
                 && selectedModel.ModelObject.transform.position != initialPosition)
                {
                    // A tap on UI does not lock the model, and returning skips the rest of this
                    // frame.
                    if (IsPointerOverUI())
                        return;
                    ChangeState(VISUALIZATIONSTATE.TAP_TO_CONTINUE);
                }
                //One Finger Tap //Continue to move
                else if (Input.touchCount == 1 && touch.phase == TouchPhase.Began && currentState == VISUALIZATIONSTATE.TAP_TO_CONTINUE)
                {
                    ChangeState(VISUALIZATIONSTATE.UNLOCKED);
                }
                // One Finger Drag
                else if (Input.touchCount == 1 && touch.phase == TouchPhase.Moved && currentState == VISUALIZATIONSTATE.UNLOCKED && selectedModel != null && selectedModel.ModelObject)
                {
                    // The first move waits until the Lean distance exceeds 0.1 so small jitter
                    // does not shift the model; after that the model follows the finger on every
                    // Moved frame.
                    if (!firstDrag)
                    {
                        if (dragDistance > 0.1f)
                        {
                            ray = _sm.ARManager.Camera.ScreenPointToRay(touch.position);
                            // A mesh hit gives the new position directly; otherwise the touch is
                            // projected at the model's current camera distance and its height is
                            // kept, e.g. a model 2 m away moves along a 2 m deep plane at its own
                            // y.
                            if (Physics.Raycast(ray, out var hit, 1000f) && hit.transform.gameObject.name.Contains("Mesh"))
                            {
                                pos = hit.point;
                            }
                            else
                            {
                                float dist = Mathf.Abs(Vector3.Distance(selectedModel.ModelObject.transform.position, _sm.ARManager.Camera.transform.position));
                                Vector3 posWorld = _sm.ARManager.Camera.ScreenToWorldPoint(new Vector3(touch.position.x, touch.position.y, dist));
                                pos = new Vector3(posWorld.x, selectedModel.ModelObject.transform.position.y, posWorld.z);
                            }
                            selectedModel.ModelObject.transform.position = pos;
                            firstDrag = true;
                        }

                    }
                    else
                    {
                        ray = _sm.ARManager.Camera.ScreenPointToRay(touch.position);
                        if (Physics.Raycast(ray, out var hit, 1000f) && hit.transform.gameObject.name.Contains("Mesh"))
                        {
                            pos = hit.point;
                        }
                        else
                        {
                            float dist = Mathf.Abs(Vector3.Distance(selectedModel.ModelObject.transform.position, _sm.ARManager.Camera.transform.position));
                            Vector3 posWorld = _sm.ARManager.Camera.ScreenToWorldPoint(new Vector3(touch.position.x, touch.position.y, dist));
                            pos = new Vector3(posWorld.x, selectedModel.ModelObject.transform.position.y, posWorld.z);
                        }
                        selectedModel.ModelObject.transform.position = pos;
                    }
                }
                else
                {
                    // Any other touch pattern, including a stationary finger, resets the drag so
                    // the next move must pass the threshold again.
                    firstDrag = false;
                    return;
                }
            }
            else
            {
                firstDrag = false;
            }
        }

        /// <summary>
        /// Finishes setup once the project arrives: fills the titles, builds the model list and
        /// loads the default model.
        /// </summary>
        private void OnGetProjectSuccess(Project project)
        {
            this.project = project;
            product = project.Product;

            _sm.CustomerViewsARProjectVisualization_Text_ProjectName.text = project.Name;
            _sm.CustomerViewsARProjectVisualization_Text_ProductName.text = product.Name;

            // Legacy support of model on product
            if (product.Model != null)
            {
                var containsBaseModel = false;
                foreach (var productModel in product.Models)
                {
                    if (productModel.Id.Equals(product.Model.Id))
                    {
                        containsBaseModel = true;
                    }
                }
                if (!containsBaseModel)
                {
                    product.Models.Add(product.Model);
                }
            }

            // Keeps product order; models with blank file names cannot be downloaded and are
            // dropped.
            _modelsToVisualize = product.Models.Where(x => !string.IsNullOrWhiteSpace(x.FileName)).ToList();
            defaultVisulisationIndex = DefineDefaultVisualisationIndex(_modelsToVisualize, _modelIdToSelectFirst);

            // Delegates are set before SetList so selections made in the list reach
            // OnModelSelected.
            _sm.CustomerViewsARProjectVisualization_ModelScrollController.SetDelegates(OnModelSelected);
            _sm.CustomerViewsARProjectVisualization_ModelScrollController.SetList(_modelsToVisualize, defaultVisulisationIndex);

            global::App.AppManager.SetLoadingScreen(false);

            var model = _sm.CustomerViewsARProjectVisualization_ModelScrollController.GetModel(defaultVisulisationIndex);
            // With no model at that index nothing loads and currentState stays null.
            if (model != null)
            {
                OnModelSelected(model);
            }
        }

        /// <summary>
        /// The error text is not shown; the state simply goes back.
        /// </summary>
        private void OnGetProjectFailure(string error)
        {
            _sm.Back();
        }

        /// <summary>
        /// Ignores null, the model already shown, and any pick while another load is pending.
        /// Otherwise it locks the list, shows the loading screen and downloads the file; the result
        /// goes to OnModelFileDownloaded or OnModelLoadFailed.
        /// </summary>
        private void OnModelSelected(SpawnedModel model)
        {
            if (model == null || _loadingModel != null || model == selectedModel)
            {
                return;
            }

            var scrollerController = _sm.CustomerViewsARProjectVisualization_ModelScrollController;
            _loadingModel = model;
            scrollerController.SetSelected(model);
            scrollerController.SetInteractable(false);
            
            global::App.AppManager.SetLoadingScreen(true);
            // Both callbacks capture model so later steps can tell whether it is still the one
            // being loaded.
            _modelDownloadCoroutine = _sm.StartCoroutine(_sm.StorageManager.Download(model.ProductModel.GetFirebaseStoragePath(), model.ProductModel.GetLocalStoragePath(), model.ProductModel.FileDisplayName,
                onSuccess: path => 
                { 
                    OnModelFileDownloaded(model, path); 
                },
                onFailed: error => 
                {
                    OnModelLoadFailed(model);
                }
            ));
        }

        /// <summary>
        /// Drops the result if the load was superseded or cleared by Exit; both importer errors and
        /// synchronous exceptions end in OnModelLoadFailed.
        /// </summary>
        private void OnModelFileDownloaded(SpawnedModel model, string filePath)
        {
            if (model != _loadingModel)
            {
                return;
            }
            try
            {
                _sm.PigletManager.DownloadGltf(filePath,
                    modelObject =>
                    {
                        OnModelImported(model, modelObject);
                    }, 
                    e =>
                    {
                        OnModelLoadFailed(model);
                    });
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                OnModelLoadFailed(model);
            }
        }

        /// <summary>
        /// An object imported for a stale load is destroyed. Otherwise the object is parented,
        /// parked at the sentinel and given a fader and a two-finger twist rotation that stays off
        /// until UNLOCKED.
        /// </summary>
        private void OnModelImported(SpawnedModel model, GameObject modelObject)
        {
            if (model != _loadingModel)
            {
                GameObject.Destroy(modelObject);
                return;
            }

            modelObject.transform.parent = _sm.CustomerViewsARProjectVisualization_GameObject_ProductParent.transform;
            modelObject.transform.position = initialPosition;
            modelObject.transform.rotation = Quaternion.identity;

            model.ModelObject = modelObject;
            model.Fader = modelObject.AddComponent<ObjectFader>();
            model.RotateAxis = modelObject.AddComponent<LeanTwistRotateAxis>();
            model.RotateAxis.Sensitivity = 1.5f;
            // Two fingers are required so one-finger drags move the model without rotating it.
            model.RotateAxis.Use.RequiredFingerCount = 2;
            model.RotateAxis.enabled = false;

            // A replacement takes over the old model's pose, so switching models keeps the
            // placement before the old object is destroyed.
            if (selectedModel != null) // There already was a model in place
            {
                modelObject.transform.position = selectedModel.ModelObject.transform.position;
                modelObject.transform.rotation = selectedModel.ModelObject.transform.rotation;
                DestroyModel(selectedModel);
            }
            selectedModel = model;
            
            modelObject.SetActive(true);
            _modelDownloadCoroutine = null;
            _loadingModel = null;

            _sm.CustomerViewsARProjectVisualization_ModelScrollController.SetInteractable(true);
            _sm.CustomerViewsARProjectVisualization_ModelScrollController.ClosePanel();
            
            global::App.AppManager.SetLoadingScreen(false);

            // Every newly imported model restarts placement.
            ChangeState(VISUALIZATIONSTATE.TAP_TO_PLACE);
        }

        /// <summary>
        /// Ignores stale failures; otherwise it clears the load, restores the list highlight to the
        /// model still shown (possibly null), unlocks the list and reports the error.
        /// </summary>
        private void OnModelLoadFailed(SpawnedModel model)
        {
            if (model != _loadingModel)
            {
                return;
            }

            _modelDownloadCoroutine = null;
            _loadingModel = null;

            var scrollerController = _sm.CustomerViewsARProjectVisualization_ModelScrollController;
            scrollerController.SetSelected(selectedModel);
            scrollerController.SetInteractable(true);
            
            global::App.AppManager.SetLoadingScreen(false);
            _sm.Popup_ErrorMessagePopup.Display("Could not download the product's model", 3f);
        }

        /// <summary>
        /// Clearing the references makes ModelObject checks fail until a new import;
        /// UnloadUnusedAssets then frees meshes and textures no longer referenced.
        /// </summary>
        private void DestroyModel(SpawnedModel model)
        {
            if (model.ModelObject)
            {
                GameObject.Destroy(model.ModelObject);
            }
            model.ModelObject = null;
            model.Fader = null;
            model.RotateAxis = null;

            Resources.UnloadUnusedAssets();
        }

        /// <summary>
        /// Returns the first matching index, or 0 when nothing matches; e.g. models [A, B, C] with
        /// id "B" give 1, and id "X" gives 0.
        /// </summary>
        int DefineDefaultVisualisationIndex(List<ProductModel> models, string modelIdToSelectFirst)
        {
            for (int i = 0; i < models.Count; i++)
            {
                if(ConformsToDefaultCondition(models[i], modelIdToSelectFirst))
                    return i;
            }
            //if Not Found
            return 0;
        }

        /// <summary>
        /// With no preference, the first model that has a file name matches.
        /// </summary>
        bool ConformsToDefaultCondition(ProductModel model, string modelIdToSelectFirst)
        {
            //if NO preference
            if (string.IsNullOrEmpty(modelIdToSelectFirst))
            {
                return !string.IsNullOrEmpty(model.FileName);
            }
            else
            {
                return model.Id.Equals(modelIdToSelectFirst);
            }
        }
        #endregion

        #region Other

        /// <summary>
        /// Hides every prompt and turns rotation off, then enables only what the new state needs,
        /// so states never leave each other's UI showing.
        /// </summary>
        private void ChangeState(string state)
        {
            _sm.CustomerViewsARProjectVisualization_GameObject_TapToPlace.SetActive(false);
            _sm.CustomerViewsARProjectVisualization_GameObject_Unlocked.SetActive(false);
            _sm.CustomerViewsARProjectVisualization_Canvas_TapToContinue.enabled = false;
            
            if (selectedModel != null)
                selectedModel.RotateAxis.enabled = false;

            switch (state)
            {
                case VISUALIZATIONSTATE.TAP_TO_PLACE:
                    // FadeOut is called while the model is being placed and FadeIn once it is
                    // locked.
                    if (selectedModel != null)
                        selectedModel.Fader.FadeOut();
                    _sm.CustomerViewsARProjectVisualization_GameObject_TapToPlace.SetActive(true);
                    break;
                case VISUALIZATIONSTATE.TAP_TO_CONTINUE:
                    if (selectedModel != null)
                        selectedModel.Fader.FadeIn();
                    _sm.CustomerViewsARProjectVisualization_Canvas_TapToContinue.enabled = true;
                    _sm.CustomerViewsARProjectVisualization_GameObject_Unlocked.SetActive(false);
                    
                    // Scrolling the model list stays off after placement until the unplace button
                    // turns it back on.
                    EnableScroll(false);
                    break;
                case VISUALIZATIONSTATE.UNLOCKED:
                    _sm.CustomerViewsARProjectVisualization_GameObject_Unlocked.SetActive(true);
                    if (selectedModel != null)
                        selectedModel.RotateAxis.enabled = true;
                    EnablePhotoButton(true);
                    EnableScroll(false);
                    break;
                default:
                    break;
            }

            currentState = state;
        }

        /// <summary>
        /// Listener for Lean's multi-finger distance, read by the drag threshold in UpdateLogic.
        /// </summary>
        private void UpdateDistance(float distance)
        {
            dragDistance = distance;
        }

        private void OnBackButtonClicked()
        {
            _sm.Back();
        }

        /// <summary>
        /// Goes back to placement and undoes what UNLOCKED and the photo flow changed: photo button
        /// hidden, list scrolling on, back button and canvas shown.
        /// </summary>
        private void OnUnplaceButtonClicked()
        {
            ChangeState(VISUALIZATIONSTATE.TAP_TO_PLACE);
            EnablePhotoButton(false);
            EnableScroll(true);
            _sm.CustomerViewsARProjectVisualization_Button_Back.gameObject.SetActive(true);
            _sm.CustomerViewsARProjectVisualization_Canvas.enabled = true;
        }

        private void EnablePhotoButton(bool enable)
        {
            _sm.bothUserViewsTakePhoto_Button.gameObject.SetActive(enable);
        }

        private void EnableScroll(bool enable)
        {
            _sm.CustomerViewsARProjectVisualization_ModelScrollController.EnableScroll(enable);
        }

        /// <summary>
        /// Closing the list shows the tap-to-place prompt whatever the current state is; opening it
        /// hides all placement prompts.
        /// </summary>
        void ChangeModelListPanelState()
        {
            _sm.CustomerViewsARProjectVisualization_ModelScrollController.TogglePanel();
            var isModelListVisible = _sm.CustomerViewsARProjectVisualization_ModelScrollController.IsOpen;

            if(!isModelListVisible)
            {
                _sm.CustomerViewsARProjectVisualization_GameObject_TapToPlace.SetActive(true);
                return;
            }
            _sm.CustomerViewsARProjectVisualization_GameObject_TapToPlace.SetActive(false);
            _sm.CustomerViewsARProjectVisualization_Canvas_TapToContinue.enabled =  false;
            _sm.CustomerViewsARProjectVisualization_GameObject_Unlocked.SetActive(false);
        }
        #endregion

        #region Screenshot

        private void OnTakePhotoButtonClicked()
        {
            _sm.StartCoroutine(RecordFrame(RecordFrameCallback));
        }

        /// <summary>
        /// Hides the photo button, back button and canvas first, then waits for the end of the
        /// frame so the capture holds the rendered scene without that UI.
        /// </summary>
        IEnumerator RecordFrame(System.Action<Texture2D> callback)
        {
            EnablePhotoButton(false);
            //UI
            _sm.CustomerViewsARProjectVisualization_Button_Back.gameObject.SetActive(false);
            _sm.CustomerViewsARProjectVisualization_Canvas.enabled = false;

            yield return new WaitForEndOfFrame();

            callback.Invoke(Aldalix.ScreenshotUtility.TakeScreenshot());
        }

        /// <summary>
        /// Shows the photo button again and takes ownership of the new texture, destroying any
        /// earlier photo first.
        /// </summary>
        private void RecordFrameCallback(Texture2D texture)
        {
            EnablePhotoButton(true);

            // Destroy if the previous photo still exists
            if (photoTexture)
                GameObject.Destroy(photoTexture);

            photoTexture = texture;

            // The popup gets share, save and dismiss handlers; dismissing restores the hidden UI.
            _sm.Popup_Screenshot.Display(photoTexture, OnShare, OnSave, RestoreUI);
        }

        private void RestoreUI()
        {
            //UI
            _sm.CustomerViewsARProjectVisualization_Button_Back.gameObject.SetActive(true);
            _sm.CustomerViewsARProjectVisualization_Canvas.enabled = true;
        }

        /// <summary>
        /// Writes the photo as "&lt;fileName&gt;.jpg" in the temporary cache, then hands it to the
        /// desktop or native exporter; the loading screen is hidden and the UI restored whatever
        /// success is reported.
        /// </summary>
        private void OnSave(string fileName)
        {
            var data = photoTexture.EncodeToJPG();
            var path = System.IO.Path.Combine(Application.temporaryCachePath, $"{fileName}.jpg");
            System.IO.File.WriteAllBytes(path, data);
            if(AppManager.instance.isDesktop)
            {
                DesktopFilePicker.ExportFile(path, (bool success) =>
                {
                    global::App.AppManager.SetLoadingScreen(false);
                    RestoreUI();
                });
            }
            else
            {
                NativeFilePicker.ExportFile(path, (bool success) =>
                {
                    global::App.AppManager.SetLoadingScreen(false);
                    RestoreUI();
                });
            }
            
        }

        /// <summary>
        /// Encodes the photo as JPG and uploads it; on success the chain continues to the database
        /// write and finally the success popup.
        /// </summary>
        private void OnShare(string value)
        {
            var genericFile = new GenericFile(_sm.AuthManager.User.CompanyId, $"{value}.jpg", photoTexture.EncodeToJPG());
            lastSharedFile = new SharedFile(genericFile, _sm.AuthManager.User.Id, _sm.AuthManager.User.AssociatedUserId, _sm.AuthManager.User.CompanyId);
            _sm.StartCoroutine(_sm.StorageManager.Upload(lastSharedFile.GenericFile.File, genericFile.GetFirebaseStoragePath(), lastSharedFile.GenericFile.FileDisplayName,
                onSuccess: OnFileUploadedToCloudStorageSuccess));
        }

        void OnFileUploadedToCloudStorageSuccess()
        {
           AddSharedFileToDb2();
        }
        void AddSharedFileToDb2()
        {
            lastSharedFile.AddOrUpdateDb(AddSharedFileToDbSuccessful);
        }
        /// <summary>
        /// Last step of sharing: hides the loading screen, restores the UI and confirms to the
        /// user.
        /// </summary>
        void AddSharedFileToDbSuccessful()
        {
            global::App.AppManager.SetLoadingScreen(false);
            RestoreUI();
            _sm.Popup_SuccessMessagePopup.Display("Photo saved to your shared files", 3);
        }
        #endregion
    }
}
