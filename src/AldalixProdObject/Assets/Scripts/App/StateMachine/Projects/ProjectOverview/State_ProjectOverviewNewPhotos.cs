/*
 * Shows a project's photos and lets a contributor add more: through a file picker, through the AR
 * photo state, or from the gallery after a permission check. Enter wires the UI listeners, hides
 * the add controls and starts loading the project. Once the project arrives, its name and the add
 * button's visibility are set, and the photo textures are fetched and handed to the scroller. Each
 * added image is downscaled into a new readable texture and attached to the project, then the
 * project record is saved and the photos are fetched again. Exit removes the listeners Enter added
 * and clears the scroller, so the two must be edited together.
 */
using Aldalix.FiniteStateMachine;

namespace App
{
    using System;
    using System.Collections.Generic;
    using TMPro;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

    public class ProjectOverviewNewPhotosState : State
    {
        private AppStateMachine _sm;
        private Project _project;
        private string _projectId;
        /// <summary>
        /// Textures currently shown. Each fetch in GetPhotos replaces this list wholesale rather
        /// than merging into it.
        /// </summary>
        private List<Texture2D> _photoIcons = new List<Texture2D>();

        public ProjectOverviewNewPhotosState(AppStateMachine stateMachine) : base("ProjectOverviewNewPhotosState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            // Validate has already required parameters[0] to be a string, so this is the project
            // id.
            _projectId = parameters[0] as string;

            _sm.ProjectPhotos_NoPhotosPanel.SetActive(false);
            _sm.ProjectPhotos_Label_ProjectName.text = "";
            _sm.ProjectPhotos_Canvas.enabled = true;
            _sm.ProjectPhotos_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.ProjectPhotos_Button_AddPhoto.onClick.AddListener(AddPhotoClicked);
            _sm.ProjectPhotos_Button_TakePhoto.onClick.AddListener(TakePhoto);
            _sm.ProjectPhotos_ClickableRect_AddPhoto.OnPointerClickNormalized.AddListener(AddRectClicked);
            _sm.ProjectPhotos_FilePicker.OnFileLoadedSuccessfully.AddListener(OnAttachmentPickerFileChanged);
            _sm.ProjectPhotos_Button_CloseAddPhotoPanel.onClick.AddListener(AddPhotoClicked);
            _sm.ProjectPhotos_Button_UploadFromGallery.onClick.AddListener(UploadPhotoFromGallery);

            // Empties the scroller so photos from a previously opened project are not shown while
            // the new one loads.
            _sm.ProjectPhotos_ScrollerController.SetList(null, null, null);
            // Both add controls stay hidden until UpdateUIWithProjectData decides whether the user
            // may add photos.
            _sm.ProjectPhotos_Button_AddPhoto.gameObject.SetActive(false);
            _sm.ProjectPhotos_ClickableRect_AddPhoto.gameObject.SetActive(false);

            // Each orientation change refetches the photos and rebuilds the list.
            ScreenManager.onOrientationChange.AddListener(GetPhotos);

            GetProject();
        }

        public override void Exit()
        {
            base.Exit();

            _sm.ProjectPhotos_Canvas.enabled = false;
            _sm.ProjectPhotos_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.ProjectPhotos_Button_AddPhoto.onClick.RemoveListener(AddPhotoClicked);
            _sm.ProjectPhotos_Button_CloseAddPhotoPanel.onClick.RemoveListener(AddPhotoClicked);
            _sm.ProjectPhotos_Button_TakePhoto.onClick.RemoveListener(TakePhoto);
            _sm.ProjectPhotos_ClickableRect_AddPhoto.OnPointerClickNormalized.RemoveListener(AddRectClicked);
            _sm.ProjectPhotos_FilePicker.OnFileLoadedSuccessfully.RemoveListener(OnAttachmentPickerFileChanged);
            _sm.ProjectPhotos_Button_UploadFromGallery.onClick.RemoveListener(UploadPhotoFromGallery);

            _sm.ProjectPhotos_ScrollerController.Clear();

            ScreenManager.onOrientationChange.RemoveListener(GetPhotos);
        }

        public override bool Validate()
        {
            // Requires at least one parameter, and the first must be the project id string,
            // because Enter casts it directly.
            return parameters.Length != 0 && parameters[0] is string;
        }
        
        public override void Clear()
        {
            _project = null;
            _photoIcons.Clear();
        }

        private void GetProject()
        {
            // The loading screen stays up until DisplayPhotos hides it after the first texture
            // fetch.
            AppManager.SetLoadingScreen(true, null, 0f);
        
            Project proj = new Project(_projectId);
            _sm.StartCoroutine(proj.GetWithTask<Project>(OnProjectGot, OnFailed));
        }

        private void OnProjectGot(Project project)
        {
            // A null result leaves the state instead of showing an empty screen.
            if (project == null)
            {
                _sm.Back();
                return;
            }

            _project = project;
            UpdateUIWithProjectData();
            GetPhotos();
        }
        
        private void GetPhotos()
        {
            _photoIcons.Clear();
            _project.GetAllPhotosTexture(_sm.StorageManager, textures =>
            {
                _photoIcons = textures;
                DisplayPhotos();
            });
        }

        private void UpdateUIWithProjectData()
        {
            _sm.ProjectPhotos_Label_ProjectName.text = _project.Name;
            // The add button appears only when the project is not archived and the signed-in
            // user's id is in its contributor list, so an archived project hides it even from a
            // contributor.
            _sm.ProjectPhotos_Button_AddPhoto.gameObject.SetActive(!_project.IsArchived && _project.Contributors.Contains(_sm.AuthManager.User.Id));
        }

        private void DisplayPhotos()
        {
            AppManager.SetLoadingScreen(false, null, 0f);

            // GetPhotos is passed to the scroller as its refresh callback, so list items can
            // trigger a refetch.
            _sm.ProjectPhotos_ScrollerController.SetList(_project, _photoIcons, GetPhotos);
            // The "no photos" panel shows when the fetch returned null or an empty list.
            _sm.ProjectPhotos_NoPhotosPanel.SetActive(_photoIcons == null || _photoIcons.Count < 1);
        }

        private void OnFailed(string error)
        {
            AppManager.SetLoadingScreen(true, null, 0f);
            _sm.Back();
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void AddRectClicked(Vector2 pos)
        {
            AddPhotoClicked();
        }
        
        /// <summary>
        /// Toggles the add-photo panel by flipping whether the clickable rect is active in the
        /// hierarchy. The open button, the close button, a click on the rect itself and each add
        /// path all share this one toggle.
        /// </summary>
        private void AddPhotoClicked()
        {
            bool show = !_sm.ProjectPhotos_ClickableRect_AddPhoto.gameObject.activeInHierarchy;
            _sm.ProjectPhotos_ClickableRect_AddPhoto.gameObject.SetActive(show);
        }

        private void TakePhoto()
        {
            // Passes only the project id, as the AR photo state's single parameter.
            _sm.ChangeState(_sm.ARTakePhotoState, new object[] { _project.Id });
        }
        
        private void OnAttachmentPickerFileChanged(string fileName, byte[] file)
        {
            AddPhotoClicked();
            
            // The panel was already toggled above, so a null or empty payload still changes the
            // panel but adds no photo.
            if (file == null || file.Length < 1)
                return;
            
            // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
            // decoded image. With markNonReadable true, LoadImage also frees the CPU copy, which
            // is why a readable copy is made next.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
            texture.LoadImage(file, true);

            Texture2D cleanTexture = CreateReadableTexture(texture, 2048);
            // The decoded original is no longer needed once copied; only the copy is given to the
            // project.
            _sm.StorageManager.DestroyTexture(texture);
            
            _project.AddPhoto(fileName, cleanTexture, _sm.StorageManager,
                (projectPhoto) =>
                {
                    // The list is refetched only after the project record has been saved.
                    _project.AddOrUpdateDb(onSuccess: GetPhotos);
                });
        }

        private void UploadPhotoFromGallery()
        {
            AddPhotoClicked();
            
            // The gallery picker opens only when permission is granted; otherwise a non-closeable
            // popup explains the requirement.
            _sm.PermissionManager.CheckGalleryReadPermission(
                OnPermissionGranted, // Callback for when permission is granted
                OnPermissionDenied   // Callback for when permission is denied
            );
        }
        
        private void OnPermissionGranted()
        {
            GalleryIOSUtility.GetImageFromGallery(imagePath =>
            {
                OnImageGet(imagePath);
            });
        }
        
        private void OnImageGet(Texture2D texture)
        {
            // Builds the name from the project name, "_photo_" and the current day, month, hour
            // and minute as two digits each.
            string fileName = $"{_project.Name}_photo_{DateTime.Now:ddMMHHmm}";

            Texture2D cleanTexture = CreateReadableTexture(texture, 2048);

            _project.AddPhoto(fileName, cleanTexture, _sm.StorageManager,
                (projectPhoto) =>
                {
                    _project.AddOrUpdateDb(onSuccess: GetPhotos);
                });
        }

        private void OnPermissionDenied()
        {
            _sm.Popup_ConfirmationPopup_PermissionRequirement.Display(isCloseable: false, closeOnButtonPress: false, "Cancel", "Settings", "This action requires Photos permission. Please, enable it in the settings.", confirmButtonPress: OpenSettingsClicked);
        }
        
        private void OpenSettingsClicked()
        {
            
        }

        /// <summary>
        /// Copies a texture into a new CPU-readable RGB24 texture through a GPU blit, capping the
        /// longer side at maxSize while keeping the aspect ratio. For example, a 4000x3000 source
        /// gives scale 2048/4000 = 0.512 and a 2048x1536 result, while an 800x600 source keeps
        /// scale 1 and its size. It returns null for a null source and does not destroy the source,
        /// so the caller still owns both textures. RGB24 drops any alpha channel.
        /// </summary>
        private Texture2D CreateReadableTexture(Texture2D source, int maxSize = 2048)
        {
            if (source == null) return null;

            int width = source.width;
            int height = source.height;

            // Determine scale factor to limit max dimension
            float scale = Mathf.Min(1f, (float)maxSize / Mathf.Max(width, height));
            
            // Clamping to at least 1 stops an extreme aspect ratio, such as 10000x1, from rounding
            // a side down to zero.
            int targetWidth = Mathf.Max(1, Mathf.RoundToInt(width * scale));
            int targetHeight = Mathf.Max(1, Mathf.RoundToInt(height * scale));

            // Create a temporary render texture to do the blit
            RenderTexture tmpRT = RenderTexture.GetTemporary(
                targetWidth,
                targetHeight,
                0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB
            );

            // Blit the source texture into the RenderTexture (auto-handles resizing & color)
            Graphics.Blit(source, tmpRT);

            // ReadPixels reads from the active render texture, so the temporary target is made
            // active and the previous one is restored afterwards.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = tmpRT;

            // Create a new readable Texture2D from the blit result
            Texture2D readable = new Texture2D(targetWidth, targetHeight, TextureFormat.RGB24, false, false);
            readable.ReadPixels(new Rect(0, 0, targetWidth, targetHeight), 0, 0);
            readable.Apply(false, false);

            RenderTexture.active = previous;
            // Temporary render textures come from a pool and must be released after use.
            RenderTexture.ReleaseTemporary(tmpRT);

            return readable;
        }



    }
}
