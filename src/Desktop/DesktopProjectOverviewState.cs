/*
 * Runs the desktop project overview screen as one state of a finite state machine. Enter reads a
 * project id and an optional tab id from the state parameters, subscribes every button, toggle and
 * file picker, and calls ReloadView; Exit removes the same listeners and invalidates the load.
 * ReloadView resets flags, counters and lists, then starts LoadDataAsync. That loads the project
 * first, then shared files, contributors, measurements, unread messages and photos in parallel,
 * and finally applies the summary layout. Each stage goes through RunStep, which reports progress
 * or failure to a LoadGuard whose failure callback leaves the screen. Most user edits save to the
 * database and then call ReloadView.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Firebase.Firestore;
using TimeZoneConverter;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using App;
using DG.Tweening;
using TMPro;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace Desktop
{
    /// <summary>
    /// Screen state whose layout flags (_showCategory, _showInfoPanel, _hasFileToSign) are written
    /// during loading and read by ApplyProjectSummary once all loads have finished.
    /// </summary>
    public class DesktopProjectOverviewState : State
    {
        private DesktopStateMachine _sm;

        /// <summary>
        /// Set by HandleProduct when the project has a product. MoveElements uses it to choose the
        /// scroll panel's top offset.
        /// </summary>
        private bool _showCategory;
        /// <summary>
        /// True when an in-progress shared file still waits on the current user's signature.
        /// HandleInfoPanel reads it to decide whether to show the green panel.
        /// </summary>
        private bool _hasFileToSign;
        private bool _showInfoPanel;
        /// <summary>
        /// Which info panel (yellow or green) HandleInfoPanel activated. MoveElements repositions
        /// it and only reads it when _showInfoPanel is true.
        /// </summary>
        private RectTransform _shownInfoPanel;

        private string _projectId;
        private Project _project;

        private const string UndecidedLabel = "Undecided";
        private const string NotSelectedLabel = "Not Selected";
        private const string SelectLabel = "Select";
        private const string ChangeLabel = "Change";

        /// <summary>
        /// Tab requested by the caller through the second state parameter. ShowPanel opens the
        /// files tab once when this equals the files tab id, then resets it to 0 so later reloads
        /// stay on the current tab.
        /// </summary>
        private int _toggleActivateId;
        private bool _activatedFirstTime;

        // Load coordinator. LoadGuard enforces a global ceiling.
        private readonly LoadGuard _loadGuard;
        /// <summary>
        /// Set in Exit before anything there can trigger a toggle callback, so ReloadView turns
        /// into a no-op while the state is leaving.
        /// </summary>
        private bool _isExiting;

        /// <summary>
        /// Holds only the non-archived files from the last successful load. RevokeSigningRequests
        /// iterates it when archiving, and AddSharedFileToDb appends to it.
        /// </summary>
        private List<SharedFile> _sharedFiles = new List<SharedFile>();
        private List<User> _contributors = new List<User>();
        private List<Texture2D> _photoIcons = new List<Texture2D>();

        public DesktopProjectOverviewState(DesktopStateMachine stateMachine) : base("DesktopProjectOverviewState", stateMachine)
        {
            _sm = stateMachine;
            // HandleLoadFailed is passed as the guard's failure callback. The last callback turns
            // the loading screen on.
            _loadGuard = new LoadGuard(30f, HandleLoadFailed, () => AppManager.SetLoadingScreen(true));
        }

        public override void Enter()
        {
            // Per-visit state is reset before base.Enter so a re-entered state never shows the
            // previous project's flags or data.
            _isExiting = false;
            _project = null;
            _showCategory = false;
            _hasFileToSign = false;
            _showInfoPanel = false;
            
            base.Enter();

            _sm.SideMenu.ShowMenu();

            // Parameters are optional and type-checked. For example, { "p1", 3 } gives project id
            // "p1" and tab 3, { "p1" } gives tab 0, and a non-string first parameter gives a null
            // id.
            _projectId = parameters.Length >= 1 ? (parameters[0] as string) : null;
            _toggleActivateId = parameters.Length >= 2 && parameters[1] is int ? (int)parameters[1] : 0;

            _sm.ProjectOverviewCanvas.enabled = true;
            
            _sm.ProjectMeasurements_ScrollerController.SetList();
            _sm.ProjectMeasurements_Button_AddMeasurement.onClick.AddListener(AddExtraMeasurement);
            _sm.ProjectContributors_ScrollerController.SetList();
            _sm.ProjectContributors_Button_AddСontributor.onClick.AddListener(AddContributor);
            _sm.ProjectPhotos_ScrollerController.SetList();
            _sm.ProjectPhotos_FilePicker.OnFileLoadedSuccessfully.AddListener(OnPhotoAttachmentPickerFileChanged);
            // The cast to a typed null picks the dictionary overload of SetList, which clears the
            // shared files list.
            _sm.ProjectSharedFiles_ScrollerController.SetList((Dictionary<SharedFile, Project>)null, null);
            _sm.ProjectSharedFiles_FilePicker.OnFileLoadedSuccessfully.AddListener(OnSharedFileAttachmentPickerFileChanged);

            _sm.ProjectOverviewButtonBack.onClick.AddListener(OnButtonBackClicked);
            _sm.ProjectOverviewCallViaAppButton.onClick.AddListener(OnCallClicked);
            _sm.ProjectOverviewGroupChatButton.onClick.AddListener(OnGroupChatClicked);
            _sm.ProjectOverviewModelsButton.onClick.AddListener(OnModelsClicked);
            _sm.ProjectViewDocumentButton.onClick.AddListener(OnViewClicked);
            
            _sm.ProjectOverviewButtonDotMenu.onValueChanged.AddListener(OnDotMenuClicked);

            _sm.ProjectInfoButton.onClick.AddListener(OnProjectInfoClicked);
            _sm.ProjectRenameButton.onClick.AddListener(OnProjectRenameClick);
            _sm.ProjectArchiveButton.onClick.AddListener(OnProjectArchiveClicked);
            _sm.ProjectRestoreButton.onClick.AddListener(OnProjectRestoreClicked);
            
            _sm.ProjectOverviewMeasurementToggle.onValueChanged.AddListener(OnMeasurementsClicked);
            _sm.ProjectOverviewContributorsToggle.onValueChanged.AddListener(OnContributorsClicked);
            _sm.ProjectOverviewPhotosToggle.onValueChanged.AddListener(OnPhotosClicked);
            _sm.ProjectOverviewFilesSharedToggle.onValueChanged.AddListener(OnSharedFilesClicked);
            
            _sm.ProjectActionButton.onClick.AddListener(OnActionClick);

            // In Unity a toggle raises onValueChanged only when its value changes. ReloadView is
            // therefore called explicitly below rather than relying on this assignment.
            _sm.ProjectOverviewMeasurementToggle.isOn = true;

            // Content stays invisible until ShowPanel sets alpha to 1 after the first load cycle
            // ends.
            _sm.ProjectOverviewMainCanvasGroup.alpha = 0f;

            ReloadView();
        }

        public override void Exit()
        {
            // cancel tasks
            UniTaskUtility.StopRun(_sm);
            // Order matters here. _isExiting is set and the guard invalidated before the
            // measurement toggle is switched on. The still-attached OnMeasurementsClicked listener
            // can fire, and its ReloadView call returns immediately instead of starting a new
            // load.
            base.Exit();

            _isExiting = true;
            _loadGuard.Invalidate();

            _sm.ProjectOverviewMeasurementToggle.isOn = true;
            
            // Restores the call and group chat buttons to their default positions, so the next
            // visit starts from the layout without the action button.
            HideActionButton();

            _sm.ProjectOverviewCanvas.enabled = false;
            
            // callbacks
            
            _sm.ProjectMeasurements_Button_AddMeasurement.onClick.RemoveListener(AddExtraMeasurement);
            // Every listener added in Enter is removed here. If one were left, the next Enter
            // would subscribe it again and each click would run twice.
            _sm.ProjectContributors_Button_AddСontributor.onClick.RemoveListener(AddContributor);

            _sm.ProjectPhotos_FilePicker.OnFileLoadedSuccessfully.RemoveListener(OnPhotoAttachmentPickerFileChanged);
            _sm.ProjectSharedFiles_FilePicker.OnFileLoadedSuccessfully.RemoveListener(OnSharedFileAttachmentPickerFileChanged);

            _sm.ProjectOverviewButtonBack.onClick.RemoveListener(OnButtonBackClicked);
            _sm.ProjectOverviewCallViaAppButton.onClick.RemoveListener(OnCallClicked);
            _sm.ProjectOverviewGroupChatButton.onClick.RemoveListener(OnGroupChatClicked);
            _sm.ProjectOverviewModelsButton.onClick.RemoveListener(OnModelsClicked);
            _sm.ProjectViewDocumentButton.onClick.RemoveListener(OnViewClicked);
            
            _sm.ProjectOverviewButtonDotMenu.onValueChanged.RemoveListener(OnDotMenuClicked);
            _sm.ProjectInfoButton.onClick.RemoveListener(OnProjectInfoClicked);
            _sm.ProjectRenameButton.onClick.RemoveListener(OnProjectRenameClick);
            _sm.ProjectArchiveButton.onClick.RemoveListener(OnProjectArchiveClicked);
            _sm.ProjectRestoreButton.onClick.RemoveListener(OnProjectRestoreClicked);
            
            _sm.ProjectOverviewMeasurementToggle.onValueChanged.RemoveListener(OnMeasurementsClicked);
            _sm.ProjectOverviewContributorsToggle.onValueChanged.RemoveListener(OnContributorsClicked);
            _sm.ProjectOverviewPhotosToggle.onValueChanged.RemoveListener(OnPhotosClicked);
            _sm.ProjectOverviewFilesSharedToggle.onValueChanged.RemoveListener(OnSharedFilesClicked);
            _sm.ProjectActionButton.onClick.RemoveListener(OnActionClick);
            
            // Overlay panels opened from this screen are closed so none of them stays open over
            // the next state.
            CloseRelatedPanels();
            
            UniTaskUtility.StopRun(_sm);
        }

        private void ShowPanel()
        {
            // Marks the current load cycle as finished for the guard, then reveals the content.
            _loadGuard.Complete();
            _sm.ProjectOverviewMainCanvasGroup.alpha = 1f;
            
            // When the caller asked for the files tab, turning its toggle on fires
            // OnSharedFilesClicked, which reloads and keeps the loading screen up. The loading
            // screen is hidden directly only in the other branch. Resetting _toggleActivateId
            // prevents the second load from switching tabs again.
            if (_toggleActivateId == ProjectOverViewState.ProjectOverviewTabs.FILES)
            {
                _sm.ProjectOverviewFilesSharedToggle.isOn = true;
                _toggleActivateId = 0;
            }
            else
            {
                AppManager.SetLoadingScreen(false);
            }
        }

        private void ReloadView()
        {
            // Toggle listeners and database callbacks can call this after Exit has begun, and this
            // check stops them from starting a new load.
            if (_isExiting)
                return;

            // Every reload (initial, tab switch, or retry) starts a fresh, guarded load cycle.
            _loadGuard.Begin();
            AppManager.SetLoadingScreen(true);

            // Flags are cleared because the load steps and ApplyProjectSummary set them again only
            // when their condition holds. Without this reset, a panel from an earlier reload could
            // remain in the layout.
            _showCategory = false;
            _hasFileToSign = false;
            _showInfoPanel = false;

            _sharedFiles.Clear();
            _contributors.Clear();
            _photoIcons.Clear();      

            _sm.ProjectOverviewProjectNameLabel.text = "";
            _sm.ProjectOverviewProjectProductCategoryNameLabel.text = "";

            _sm.ProjectOverviewButtonDotMenu.isOn = false;
            _sm.YellowInfoPanel.gameObject.SetActive(false);
            _sm.GreenInfoPanel.gameObject.SetActive(false);
            _sm.ProductCategoryPanel.SetActive(false);
            // Every counter badge is hidden here. Each one reappears only when its loader or
            // HandleCounters finds a count above zero.
            _sm.ProjectOverviewMeasurementsCounter.transform.parent.gameObject.SetActive(false);
            _sm.ProjectOverviewContributorsCounter.transform.parent.gameObject.SetActive(false);
            _sm.ProjectOverviewPhotosCounter.transform.parent.gameObject.SetActive(false);
            _sm.ProjectOverviewFilesCounter.transform.parent.gameObject.SetActive(false);
            _sm.ProjectOverviewUnreadMessagesCounter.transform.parent.gameObject.SetActive(false);
            _sm.ProjectOverviewModelName.gameObject.SetActive(false);

            _sm.ProjectMeasurements_ScrollerController.SetList();
            _sm.ProjectContributors_ScrollerController.SetList();
            _sm.ProjectPhotos_ScrollerController.SetList();
            _sm.ProjectSharedFiles_ScrollerController.SetList((Dictionary<SharedFile, Project>)null, null);
            
            CloseRelatedPanels();
            HideActionButton();

            // Starts the load without awaiting it. The guard's token is passed in so this cycle
            // can be abandoned through cancellation.
            _ = LoadDataAsync(_loadGuard.Token);
        }

        private async UniTaskVoid LoadDataAsync(System.Threading.CancellationToken token)
        {
            AppManager.SetLoadingScreen(true);

            // The project must load first because every later step reads _project (its
            // contributors, product, photos and archive flag).
            await RunStep("project", t => LoadProjectAsync(t), token);
            // After each stage a cancelled token ends the cycle, so a load abandoned by exit or
            // retry does not keep updating the UI.
            if (token.IsCancellationRequested) return;

            // These five sections run concurrently. Each one writes to separate widgets, apart
            // from the shared flags that the summary reads afterwards.
            await UniTask.WhenAll(new UniTask[]
            {
                RunStep("sharedFiles", t => LoadSharedFilesAsync(t), token),
                RunStep("contributors", t => LoadContributorsAsync(t), token),
                RunStep("measurements", t => LoadMeasurementsAsync(t), token),
                RunStep("messages", t => LoadUnreadMessagesAsync(t), token),
                RunStep("photos", t => LoadPhotosAsync(t), token)
            });
            if (token.IsCancellationRequested) return;

            // The summary runs last because it reads flags and counts produced by all earlier
            // steps.
            await RunStep("summary", t => ShowLoadedPageAsync(t), token);
        }

        // Runs one section: proves liveness on success, converts per-step failures into the guard, and
        // swallows cancellation so exiting/retrying a state doesn't surface as an error.
        private async UniTask RunStep(string step, Func<System.Threading.CancellationToken, UniTask> section, System.Threading.CancellationToken token)
        {
            // On success the guard gets a keep-alive, unless the token was cancelled in the
            // meantime.
            try
            {
                await section(token);
                if (!token.IsCancellationRequested)
                    _loadGuard.KeepAlive();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // This load was invalidated (exit/retry) - not a failure.
            }
            catch (LoadStepException stepError)
            {
                // A LoadStepException supplies its own step name and popup choice. Any other
                // exception is reported under the step name passed in, always with a popup. An
                // OperationCanceledException whose token was not cancelled does not match the
                // filter above and is reported here as a failure.
                if (!token.IsCancellationRequested)
                    _loadGuard.Fail(stepError.Step, stepError.Message, stepError.ShowPopup);
            }
            catch (Exception e)
            {
                if (!token.IsCancellationRequested)
                    _loadGuard.Fail(step, e.ToString(), true);
            }
        }

        private async UniTask LoadProjectAsync(System.Threading.CancellationToken token)
        {
            // FetchProjectAsync throws when the project is missing, so the lines below run only
            // with a non-null project.
            _project = await FetchProjectAsync(_projectId, token);
                _sm.ProjectOverviewProjectNameLabel.text = _project.Name;
                HandleProduct(_project.Product);
        }

        private async UniTask<Project> FetchProjectAsync(string projectId, System.Threading.CancellationToken token)
        {
            Project result = null;
            string error = null;
            // Adapts the callback-style GetWithTask into an awaitable. The success and error
            // callbacks capture their values into locals, which are checked after the await.
            var request = new Project(projectId)
                .GetWithTask<Project>(p => result = p, e => error = e)
                .ToUniTask(_sm);
            // Attaching the token lets a cancelled load stop waiting without waiting for the
            // request itself.
            await request.AttachExternalCancellation(token);

            // An error reported by the request takes precedence. A request with no error and no
            // project is treated as not found.
            if (error != null)
                throw new LoadStepException("project", error);
            if (result == null)
                throw new LoadStepException("project", "Could not find the specified project", true);

            return result;
        }
        
        private async UniTask<User> FetchUserAsync(string userId, System.Threading.CancellationToken token)
        {
            User result = null;
            // No error callback is passed, so this method returns null when no user arrives and
            // LoadContributorsAsync skips that entry.
            var request = new User(userId)
                .GetWithTask<User>(u => result = u)
                .ToUniTask(_sm);
            await request.AttachExternalCancellation(token);

            // A missing user is simply skipped.
            return result;
        }

        private async UniTask LoadSharedFilesAsync(System.Threading.CancellationToken token)
        {
            List<SharedFile> sharedFiles = null;
            // The received flag tells a delivered result apart from the success callback never
            // being called. In the second case the shared files UI is left as ReloadView set it.
            bool received = false;
            string error = null;
            var request = new SharedFile().GetAllWithTask<SharedFile>(
                files => { sharedFiles = files; received = true; },
                message => error = message,
                new Dictionary<string, string> { { "ProjectId", _projectId } })
                .ToUniTask(_sm);
            await request.AttachExternalCancellation(token);

            if (error != null)
                throw new LoadStepException("sharedFiles", error);

            if (received)
                OnGetSharedFilesSuccess(sharedFiles);
        }

        private async UniTask LoadContributorsAsync(System.Threading.CancellationToken token)
        {
            // All contributor ids are fetched in parallel. For example, ids ["a", "b", "x"] where
            // "x" returns no user add two entries.
            var users = await UniTask.WhenAll(_project.Contributors.Select(userId => FetchUserAsync(userId, token)));
            foreach (var user in users)
            {
                // Null results are skipped, and List.Contains skips entries already in
                // _contributors.
                if (user == null || _contributors.Contains(user))
                    continue;

                _contributors.Add(user);
            }

            // ReloadView is passed as a callback, so changes made from the contributors list
            // refresh the whole screen.
            _sm.ProjectContributors_ScrollerController.SetList(_contributors, _project, ReloadView);
        }

        private async UniTask LoadUnreadMessagesAsync(System.Threading.CancellationToken token)
        {
            List<Message> messagesList = new List<Message>();
            bool received = false;
            string error = null;
            // The same received/error pattern as the shared files load, filtered by project id.
            var request = new Message().GetAllWithTask<Message>(
                messages => { messagesList = messages; received = true; },
                message => error = message,
                new Dictionary<string, string> { { "ProjectId", _projectId } })
                .ToUniTask(_sm);
            await request.AttachExternalCancellation(token);

            if (error != null)
                throw new LoadStepException("messages", error);

            if (received)
                OnGetMessagesSuccess(messagesList);
        }

        private async UniTask LoadMeasurementsAsync(System.Threading.CancellationToken token)
        {
            if (_project.Product != null)
            {
                // Waits one frame before the icon downloads start.
                await UniTask.NextFrame(token);

                // Loads every measurement icon and reports progress after each completed load.
                await _project.Product.DownloadMeasurementIconsAsync(
                    _sm.StorageManager, false, false, _loadGuard.KeepAlive, token);
            }

            // Runs even when the project has no product, so the add button and the empty-state
            // panel are always updated.
            ShowMeasurements();
        }

        private async UniTask LoadPhotosAsync(System.Threading.CancellationToken token)
        {
            await UniTask.NextFrame(token);
            // Clears the photo list before the new textures arrive.
            _sm.ProjectPhotos_ScrollerController.SetList();
            
            // The upload picker is shown only when the project is not archived and the current
            // user is a contributor.
            _sm.ProjectPhotos_FilePicker.transform.parent.gameObject.SetActive(!_project.IsArchived && _project.Contributors.Contains(_sm.AuthManager.User.Id));

            _photoIcons.Clear();
            // KeepAlive is passed as the progress callback here as well. The returned list
            // replaces _photoIcons.
            var photos = await _project.GetAllPhotosTextureAsync(_sm.StorageManager, _loadGuard.KeepAlive, token);
            _photoIcons = photos;
            DisplayPhotos();
        }
        
        /// <summary>
        /// The token is ignored because this step only applies UI state and completes
        /// synchronously.
        /// </summary>
        private UniTask ShowLoadedPageAsync(System.Threading.CancellationToken _)
        {
            // Everything required by the initial view is loaded (or failed).
            ApplyProjectSummary();

            ShowPanel();
            return UniTask.CompletedTask;
        }
        
        private void ApplyProjectSummary()
        {
            // The order matters: HandleInfoPanel must set _showInfoPanel and _shownInfoPanel
            // before MoveElements reads them, and HandleMainButton runs after ReloadView has
            // already hidden the action button.
            HandleCounters();
            HandleInfoPanel();
            HandleDotMenuPanel();
            HandleMainButton();
            MoveElements();
        }
        
        /// <summary>
        /// Called during the project step. It fills the category row and model widgets, and its
        /// _showCategory result is read later by MoveElements.
        /// </summary>
        private void HandleProduct(Product product)
        {
            if (product == null)
            {
                _showCategory = false;
                return;
            }
            
            _sm.ProjectOverviewProjectProductCategoryNameLabel.text = _project.Product.Name;
            
            _sm.ProductCategoryPanel.SetActive(true);
            _showCategory = true;
            
            ProductCategoryIconHandler(product.Icon);
            
            // The model selector appears only when ProductModelsHandler finds models on an
            // editable, non-archived project. Inside it, the model icon is shown only when a
            // preferred model is set and not marked undecided.
            var showSelectModelPanel = ProductModelsHandler(product);
            _sm.ProjectMeasurements_GameObject_PreferredModelPanel.SetActive(showSelectModelPanel);
            
            if (showSelectModelPanel)
                _sm.ProductModelIcon.gameObject.SetActive(!_project.IsPreferredModelUndecided && _project.PreferredModel != null);
            
            // Runs whatever the selector's visibility, so the model icon always gets either the
            // model's icon or the default.
            ProductModelIconHandler(_project.PreferredModel);
        }
        
        private void ProductCategoryIconHandler(ProductIcon icon)
        {
            // A product without an icon gets the default category icon instead of keeping the
            // previous project's image.
            if (icon == null)
            {
                _sm.ProductCategoryIcon.SetDefaultIcon();
                return;
            }

            _sm.ProductCategoryIcon.SetIcon(
                icon.GetFirebaseStoragePath(),
                icon.GetLocalStoragePath(),
                icon.FileDisplayName);
        }

        private void ProductModelIconHandler(ProductModel model)
        {
            // Covers both a null model and a model without an icon.
            if (model?.Icon == null)
            {
                _sm.ProductModelIcon.SetDefaultIcon();
                return;
            }

            _sm.ProductModelIcon.SetIcon(
                model.Icon.GetFirebaseStoragePath(),
                model.Icon.GetLocalStoragePath(),
                model.Icon.FileDisplayName);
        }
        
        private void OnGetSharedFilesSuccess(List<SharedFile> sharedFiles)
        {
            // Start from the empty state (counter hidden, "no files" shown), so an empty or fully
            // archived result returns early and leaves the screen correct.
            _sm.ProjectOverviewFilesCounter.transform.parent.gameObject.SetActive(false);
            _sm.ProjectSharedFiles_NoFilesPanel.SetActive(true);
            _hasFileToSign = false;
            
            if (sharedFiles == null || sharedFiles.Count < 1) return;
            
            // Archived files are dropped. For example, 3 files with 1 archived leave 2, and the
            // files counter then shows "2".
            _sharedFiles = sharedFiles.Where(file => !file.IsArchived).ToList();

            if (_sharedFiles.Count < 1) return;
            
            _sm.ProjectSharedFiles_NoFilesPanel.SetActive(false);

            _sm.ProjectSharedFiles_ScrollerController.SetList(_sharedFiles, _project, ReloadView);
            
            foreach (var sharedFile in _sharedFiles)
            {
                // The flag is set when any in-progress file has a signer entry keyed by the
                // current user's email with the value "Pending". Both loops stop at the first
                // match.
                if (sharedFile.Status == SharedFile.BoldSignStatus.InProgress)
                {
                    foreach (var signer in sharedFile.Signers)
                    {
                        if (signer.Key.Equals(_sm.AuthManager.User.Email) && signer.Value.Equals("Pending"))
                        {
                            _hasFileToSign = true;
                            break;
                        }
                    }
                    
                    if (_hasFileToSign)
                        break;
                }
            }
            _sm.ProjectOverviewFilesCounter.transform.parent.gameObject.SetActive(true);
            _sm.ProjectOverviewFilesCounter.text = _sharedFiles.Count.ToString();
        }

        private void OnGetMessagesSuccess(List<Message> messages)
        {
            if (messages == null || messages.Count < 1) return;
            
            // A message counts as unread when its Viewers list is null or lacks the current user's
            // id. For example, 5 messages with 2 already viewed show "3".
            messages = messages.Where(x => x.Viewers == null || !x.Viewers.Contains(_sm.AuthManager.User.Id)).ToList();
            // With no unread messages the badge stays hidden, as ReloadView left it.
            if (messages.Count < 1) return;
 
            _sm.ProjectOverviewUnreadMessagesCounter.transform.parent.gameObject.SetActive(true);
            _sm.ProjectOverviewUnreadMessagesCounter.text = messages.Count.ToString();
        }

        private bool ProductModelsHandler(Product product)
        {
            // Returns whether the model selector should be shown. It is false when there are no
            // models, or when the project is archived or not editable.
            if (product.Models == null || product.Models.Count < 1)
                return false;

            if (_project.IsArchived || !_project.IsEditable)
                return false;

            _sm.ProjectOverviewModelName.gameObject.SetActive(true);
            // The label shows the preferred model's name if one is set. Otherwise it shows
            // "Undecided" when the project is flagged undecided, and "Not Selected" in the
            // remaining case.
            _sm.ProjectOverviewModelName.text = _project.PreferredModel != null ? _project.PreferredModel.ModelName : _project.IsPreferredModelUndecided ? UndecidedLabel : NotSelectedLabel;
            _sm.ProjectOverviewSelectButtonLabel.text = _project.PreferredModel != null ? ChangeLabel : SelectLabel;
            
            return true;
        }

        private void MoveElements()
        {
            float newPos, newSize;
            // Four layouts, chosen from the two flags. When the category row is shown, the info
            // panel sits 100 units lower (-244 instead of -144). The scroll panel's top offset is
            // -353, -244, -244 or -126 depending on which rows are visible.
            if (_showInfoPanel && _showCategory)
            {
                newPos = -244;
                newSize = -353;
                
                var d = _shownInfoPanel.anchoredPosition;
                d.y = newPos;
                _shownInfoPanel.anchoredPosition = d;

                _sm.ScrollPanelRect.offsetMax = new Vector2(_sm.ScrollPanelRect.offsetMax.x,newSize);
            }
            else if (_showInfoPanel)
            {
                newPos = -144;
                newSize = -244;
                
                var d = _shownInfoPanel.anchoredPosition;
                d.y = newPos;
                _shownInfoPanel.anchoredPosition = d;
                _sm.ScrollPanelRect.offsetMax = new Vector2(_sm.ScrollPanelRect.offsetMax.x,newSize);
            }
            else if (_showCategory)
            {
                newSize = -244;
                _sm.ScrollPanelRect.offsetMax = new Vector2(_sm.ScrollPanelRect.offsetMax.x,newSize);
            }
            else
            {
                newSize = -126;
                _sm.ScrollPanelRect.offsetMax = new Vector2(_sm.ScrollPanelRect.offsetMax.x,newSize);
            }
        }
        
        private void HandleCounters()
        {
            // Counts come from the project document, not from the loaded lists. A count of zero
            // leaves the badge hidden by ReloadView. The files and messages badges are set by
            // their own success handlers.
            if (_project.Measurements.Count > 0)
            {
                _sm.ProjectOverviewMeasurementsCounter.text = _project.Measurements.Count.ToString();
                _sm.ProjectOverviewMeasurementsCounter.transform.parent.gameObject.SetActive(true);
            }
            
            if (_project.Contributors.Count > 0)
            {
                _sm.ProjectOverviewContributorsCounter.text = _project.Contributors.Count.ToString();
                _sm.ProjectOverviewContributorsCounter.transform.parent.gameObject.SetActive(true);
            }

            if (_project.Photos.Count > 0)
            {
                _sm.ProjectOverviewPhotosCounter.text = _project.Photos.Count.ToString();
                _sm.ProjectOverviewPhotosCounter.transform.parent.gameObject.SetActive(true);
            }
        }

        private void HandleInfoPanel()
        {
            // At most one info panel is shown, in priority order: read-only for non-contributors,
            // then archived, then a pending signature. When none applies, _showInfoPanel stays
            // false from ReloadView.
            if (!_project.Contributors.Contains(_sm.AuthManager.User.Id))
            {
                ShowInfoPanel(_sm.YellowInfoPanel);
                _sm.YellowInfoTitleLabel.text = "Project is in read-only mode for you";
                _sm.YellowInfoSubTitleLabel.text = "You can add yourself as a contributor to unblock it";
                return;
            }

            if (_project.IsArchived)
            {
                ShowInfoPanel(_sm.YellowInfoPanel);
                _sm.YellowInfoTitleLabel.text = "This project is archived";
                _sm.YellowInfoSubTitleLabel.text = "You can restore it to have access to it again.";
                return;
            }

            if (_hasFileToSign)
            {
                ShowInfoPanel(_sm.GreenInfoPanel);
                return;
            }
        }

        /// <summary>
        /// Records the panel so MoveElements can position it.
        /// </summary>
        private void ShowInfoPanel(RectTransform panel)
        {
            panel.gameObject.SetActive(true);
            _shownInfoPanel = panel;
            _showInfoPanel = true;
        }

        private void HandleDotMenuPanel()
        {
            // Exactly one of Archive and Restore is visible, depending on the archive flag.
            _sm.ProjectArchiveButton.gameObject.SetActive(!_project.IsArchived);
            _sm.ProjectRestoreButton.gameObject.SetActive(_project.IsArchived);
            
            // Archive and rename can be used only by a contributor on an active project. Restore
            // can be used only by a contributor on an archived project.
            SetDotMenuInteractable(_project.Contributors.Contains(_sm.AuthManager.User.Id) && !_project.IsArchived);
            _sm.ProjectRestoreButton.interactable = _project.Contributors.Contains(_sm.AuthManager.User.Id) && _project.IsArchived;
        }
        
        private void SetDotMenuInteractable(bool interactable)
        {
            _sm.ProjectArchiveButton.interactable = interactable;
            _sm.ProjectRenameButton.interactable = interactable;
        }
        
        private void HandleMainButton()
        {
            // The action button is shown only for a contributor on an active project that has a
            // call to action and the QuoteRequested status. In every other case the layout from
            // HideActionButton remains.
            if (_project.IsArchived || !_project.Contributors.Contains(_sm.AuthManager.User.Id))
                return;

            if (_project.ProjectCta == ProjectCTA.NoCallToAction)
                return;
            
            if (_project.Status != ProjectStatus.QuoteRequested)
                return;
            
            const int leftPos = -335;
            const float rightPos = -525;

            // The call and group chat buttons shift by the same amount to make room. For example,
            // the call button moves from -292 (hidden layout) to -525 and the group chat button
            // from -102 to -335.
            var pos = _sm.ProjectOverviewCallViaAppButtonRect.anchoredPosition;
            pos.x = rightPos;
            _sm.ProjectOverviewCallViaAppButtonRect.anchoredPosition = pos;

            var pos2 = _sm.ProjectOverviewGroupChatButtonRect.anchoredPosition;
            pos2.x = leftPos;
            _sm.ProjectOverviewGroupChatButtonRect.anchoredPosition = pos2;

            _sm.ProjectActionButton.gameObject.SetActive(true);
            _sm.ProjectOverviewActionLabel.text = _project.ProjectCta.ToSalesProjectLabel();
        }

        private void HideActionButton()
        {
            // Restores the positions used when there is no action button. HandleMainButton later
            // moves both buttons again if the button is shown.
            _sm.ProjectActionButton.gameObject.SetActive(false);
            
            const float leftPos = -102;
            const float rightPos = -292;
            
            var pos = _sm.ProjectOverviewCallViaAppButtonRect.anchoredPosition;
            pos.x = rightPos;
            _sm.ProjectOverviewCallViaAppButtonRect.anchoredPosition = pos;

            var pos2 = _sm.ProjectOverviewGroupChatButtonRect.anchoredPosition;
            pos2.x = leftPos;
            _sm.ProjectOverviewGroupChatButtonRect.anchoredPosition = pos2;
        }
        
        // Callbacks //
        
        private void OnButtonBackClicked()
        {
            // Returns to the previous state. Exit then removes this screen's listeners.
            _sm.Back();
        }

        private void OnActionClick()
        {
            // Opens the quoting flow for this project, passing its id as the state parameter.
            _sm.ChangeState(_sm.salespersonProcessQuotingState, new object[] { _project.Id });
        }
        
        private void OnCallClicked()
        {
            // Opens the participant picker for a group call on this project.
            _sm.SelectProjectGroupCallParticipantsPanel.Open(_project);
        }

        private void OnGroupChatClicked()
        {
            // Opens the project's group chat, passing the project id.
            _sm.ChangeState(_sm.projectGroupChatState, new object[] { _project.Id });
        }

        private void OnViewClicked()
        {
            // Switching the files toggle on runs OnSharedFilesClicked, which shows the tab and
            // reloads.
            _sm.ProjectOverviewFilesSharedToggle.isOn = true;
        }

        private void OnDotMenuClicked(bool isOn)
        {
            _sm.MenuPanel.SetActive(isOn);
        }

        private void CloseMenuPanel()
        {
            // Turning the dot-menu toggle off hides MenuPanel through OnDotMenuClicked.
            _sm.ProjectOverviewButtonDotMenu.isOn = false;
        }
        
        private void OnProjectRenameClick()
        {
            CloseMenuPanel();

            // The current name is prefilled, and RenameProject is the confirm callback.
            _sm.Popup_ConfirmationPopup_TitleInput.Display(
                true, false, "Cancel", "Save",
                "Edit project’s name",
                _project.Name,
                null,null,RenameProject, true, 32); 
        }
        
        private void RenameProject(string newName)
        {
            // The check trims the input, so "   " is rejected and the popup reopens. The name
            // stored is the value as entered.
            if (string.IsNullOrEmpty(newName.Trim()))
            {
                _sm.Popup_ErrorMessagePopup.Display("The name can't be empty", 3f);
                OnProjectRenameClick();
                return;
            }
            
            _project.Name = newName;
            _sm.ProjectOverviewProjectNameLabel.text = newName;
            // Updates the label and saves without reloading the view.
            _project.AddOrUpdateDb(null, null, null, false, false);
        }
        
        private void OnProjectInfoClicked()
        {
            CloseMenuPanel();
            _sm.ProjectInfoPanel.Open(_project);
        }
        
        private void OnProjectArchiveClicked()
        {
            CloseMenuPanel();
            
            // After confirmation, in-progress signing requests are revoked first. ArchiveProject
            // runs only when those revocations are done, or immediately if there are none.
            _sm.Popup_ConfirmationPopup_Title_ColorsReverted.Display(
                true, false, "Cancel", "Archive",
                "Archive project",
                "Are you sure that you want to archive this project?",
                null, () =>
                {
                    RevokeSigningRequests(ArchiveProject);
                }, true); 
        }
        
        private void ArchiveProject()
        {
            // Archiving also resets the workflow: no sub-status, status Complete and an empty
            // current requester. A failed save goes back through OnGetFailure.
            _project.IsArchived = true;
            _project.ArchivedById= _sm.AuthManager.User.Id;
            _project.SubStatus = ProjectSubStatus.None;
            _project.Status = ProjectStatus.Complete;
            _project.CurrentRequesterId = "";
            
            _project.AddOrUpdateDb(() =>
            {
                _sm.Popup_ErrorMessagePopup.Display("<b>This project has been archived.</b>\nIt is currently read-only, and you can't make any changes. Restore the project to regain full access and continue working with it", 3f); 
                // Closes out the related activity on success. That step ends in ReloadView, which
                // shows the read-only layout.
                CompeteRelatedActivity();
            }, OnGetFailure, null, true, false);
        }
        
        private void RevokeSigningRequests(Action onRevoke)
        {
            var awaitResult = false;

            // Only files still held from the last load are checked, and each in-progress one gets
            // a revoke task added to the shared UniTaskUtility list.
            foreach (var file in _sharedFiles)
            {
                if (file.Status == SharedFile.BoldSignStatus.InProgress)
                {
                    awaitResult = true;
                    UniTaskUtility.AddToList(BoldSignManager.instance.RevokeDocument(file.BoldSignDocumentId, "Project is Archived", file.SignatureRequesterEmail, null, null, true));
                }
            }

            // With nothing to revoke, the callback runs synchronously.
            if (!awaitResult)
            {
                onRevoke.Invoke();
                return;
            }
            
            // Waits for all queued revoke tasks in parallel and then invokes onRevoke.
            UniTaskUtility.WaitAllInParallel(_sm, onRevoke).Forget();
        }
        
        private void CompeteRelatedActivity()
        {
            var activity = new Activity();

            // Fetches this project's activities and marks the first QUOTE_REQUEST activity as
            // completed. Every path, including a failed fetch, ends in ReloadView, after the save
            // when an activity was found.
            _sm.StartCoroutine(activity.GetAllWithTask<Activity>(activities =>
            {
                var targetActivity = activities.FirstOrDefault(item => item.Type == ActivityTypes.QUOTE_REQUEST);
                if (targetActivity != null)
                {
                    targetActivity.IsCompleted = true;
                    targetActivity.AddOrUpdateDb(ReloadView, null, null, true, false);
                }
                else
                {
                    ReloadView();
                }
            }, error =>
            {
                ReloadView();
            }, new Dictionary<string, string>{{"ProjectId", _project.Id}}, null, true, true, 3, 0));
        }

        private void OnProjectRestoreClicked()
        {
            CloseMenuPanel();
            
            _sm.Popup_ConfirmationPopup_Title.Display(
                true, false, "Cancel", "Restore",
                "<b>Restore project</b>\nAre you sure that you want to restore this project?", null, RestoreProject, true); 
        }
        
        private void RestoreProject()
        {
            // Only the archive flag and archiver id are cleared. On success a popup is shown and
            // the view reloads, and a failure goes back.
            _project.IsArchived = false;
            _project.ArchivedById = string.Empty;
            
            _project.AddOrUpdateDb(() =>
            {
                _sm.Popup_SuccessMessagePopup.Display("<b>This project has been restored.</b>\nYou now have full access and can continue working with the project, with all features available to use", 3f);
                ReloadView();
            }, OnGetFailure, null, true, false);
        }
        
        private void OnModelsClicked()
        {
            // ReloadView is passed so the screen refreshes after a preferred model is chosen.
            _sm.SelectPrefferedProjectModelPanel.Open(_project.Id, ReloadView);
        }

        private void OnMeasurementsClicked(bool isOn)
        {
            // A tab is shown or hidden with the canvas group's alpha, interactability and raycast
            // blocking. Only the toggle that turns on starts a reload.
            _sm.ProjectOverviewMeasurementCanvasGroup.interactable = isOn;
            _sm.ProjectOverviewMeasurementCanvasGroup.alpha = isOn ? 1f : 0f;
            _sm.ProjectOverviewMeasurementCanvasGroup.blocksRaycasts = isOn;

            if (isOn)
                ReloadView();
        }
        
        private void OnContributorsClicked(bool isOn)
        {
            _sm.ProjectOverviewContributorsCanvasGroup.interactable = isOn;
            _sm.ProjectOverviewContributorsCanvasGroup.alpha = isOn ? 1f : 0f;
            _sm.ProjectOverviewContributorsCanvasGroup.blocksRaycasts = isOn;
            
            if (isOn)
                ReloadView();
        }
        
        private void OnPhotosClicked(bool isOn)
        {
            _sm.ProjectOverviewPhotosCanvasGroup.interactable = isOn;
            _sm.ProjectOverviewPhotosCanvasGroup.alpha = isOn ? 1f : 0f;
            _sm.ProjectOverviewPhotosCanvasGroup.blocksRaycasts = isOn;
            
            // The "no photos" panel is hidden here. DisplayPhotos shows it again after the reload
            // if no photos came back.
            _sm.ProjectPhotos_NoPhotosPanel.SetActive(false);

            if (isOn)
                ReloadView();
        }
        
        private void OnSharedFilesClicked(bool isOn)
        {
            _sm.ProjectOverviewSharedFilesCanvasGroup.interactable = isOn;
            _sm.ProjectOverviewSharedFilesCanvasGroup.alpha = isOn ? 1f : 0f;
            _sm.ProjectOverviewSharedFilesCanvasGroup.blocksRaycasts = isOn;

            // The view-document button appears only while the files tab is not active, because it
            // exists to switch to that tab.
            _sm.ProjectViewDocumentButton.gameObject.SetActive(!isOn);
            
            if (isOn)
                ReloadView();
        }

        // Handles a failed load step reported by the guard: logs it, optionally shows an error popup,
        // and returns to the project list.
        private void HandleLoadFailed(string step, string error, bool showPopup)
        {
            // A late failure from a load that belongs to a state already left is ignored, so it
            // cannot change another screen's state.
            if (_sm.GetCurrentState() != this)
                return;

            Debug.LogError($"[DesktopProjectOverviewState] Load failed at '{step}': {error}");
            AppManager.SetLoadingScreen(false);

            if (showPopup)
                _sm.Popup_ErrorMessagePopup.Display("Could not load the project", 3f);

            // Leaves for the projects list, passing true as the state parameter.
            _sm.ChangeState(_sm.salespersonProjectsState, true);
        }
        
        private void OnGetFailure(string error)
        {
            // The error text is ignored, and any failed save returns to the previous state.
            _sm.Back();
        }
        
        private void CloseRelatedPanels()
        {
            // Called from both ReloadView and Exit, so no overlay opened for the old data stays
            // open after a reload or after leaving.
            _sm.SelectPrefferedProjectModelPanel.Close();
            _sm.SelectProjectGroupCallParticipantsPanel.Close();
            _sm.AR_Popup_MeasurementDescription.Close();
            _sm.ProjectInfoPanel.Close();
            _sm.ProjectInviteContributorPanel.Close();
            _sm.deleteDownloadViewPopup.Close();
            _sm.PhotoInfoPanel.Close();
            _sm.FileInfoPanel.Close();
            _sm.ProjectRequestToSignPanel.Close();
        } 

        // Measurements //
        
        private void ShowMeasurements()
        {
            // Updates the add button before rebuilding the list.
            CheckToShowAddMeasurements();
            DisplayMeasurements();
        }

        private void CheckToShowAddMeasurements()
        {
            // Adding a measurement requires an editable, non-archived project and a user who is a
            // contributor.
            var show = _project.IsEditable && !_project.IsArchived && _project.Contributors.Contains(_sm.AuthManager.User.Id);
            _sm.ProjectMeasurements_Button_AddMeasurement.gameObject.SetActive(show);
        }
        
        private void DisplayMeasurements()
        {
            // The list receives CloseMenuPanel and ReloadView as callbacks.
            _sm.ProjectMeasurements_ScrollerController.SetList(_project, CloseMenuPanel, ReloadView);
            _sm.ProjectMeasurements_GameObject_NoMeasurementsPanel.SetActive(_project.Measurements.Count < 1);
        }
        
        private void AddExtraMeasurement()
        {
            CloseMenuPanel();
            
            // Opens an empty name prompt. ShowNameYourMeasurementPanelConfirm validates the entry
            // and reopens this prompt when validation fails.
            _sm.Popup_ConfirmationPopup_TitleInput.Display(
                true, false, "Back", "OK",
                "Name your measurement",
                "",
                null,null,ShowNameYourMeasurementPanelConfirm, false, 0);
        }
        
        private void ShowNameYourMeasurementPanelConfirm(string value)
        {
            // Empty input shows an error and reopens the prompt. Unlike rename, no trim is done
            // here, so a name made only of spaces is accepted.
            if (string.IsNullOrEmpty(value))
            {
                _sm.Popup_ErrorMessagePopup.Display("You must enter a name for your measurement",3f);
                AddExtraMeasurement();
                return;
            }
            
            // Duplicates are checked with ordinal, case-sensitive ==, so "Kitchen" blocks
            // "Kitchen" but not "kitchen".
            var matches = _project.Measurements.Where(p => p.Name == value).ToList();
            if (matches.Count > 0)
            {
                _sm.Popup_ErrorMessagePopup.Display("That measurement's name is already taken", 3f);
                AddExtraMeasurement();
                return;
            }
            
            _project.Measurements.Add(new ProjectMeasurement(value, 0, false));
            // The view reloads whether the save succeeds or fails.
            _project.AddOrUpdateDb(ReloadView, error => ReloadView(), null, true, false);
        }

        // Contributors //
        
        private void AddContributor()
        {
            // Passes the already-loaded contributors and ReloadView as the completion callback.
            _sm.ProjectInviteContributorPanel.Open(_project, _contributors, ReloadView);
        }
        
        // Photos //
        
        private void DisplayPhotos()
        {
            // ReloadView is passed so changes made from the photo list refresh the screen.
            _sm.ProjectPhotos_ScrollerController.SetList(_project, _photoIcons, ReloadView);
            _sm.ProjectPhotos_NoPhotosPanel.SetActive(_photoIcons == null || _photoIcons.Count < 1);
        }
        
        private void OnPhotoAttachmentPickerFileChanged(string fileName, byte[] file)
        {
            // An empty pick is ignored.
            if (file == null || file.Length < 1) return;
            
            // The 2x2 size is only a starting size, because LoadImage resizes the texture to the
            // decoded image. Passing true marks it non-readable, so a readable copy is made and
            // the decoded texture is destroyed.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
            texture.LoadImage(file, true);

            var copy = CreateReadableTexture(texture);
            _sm.StorageManager.DestroyTexture(texture);
            
            // Once the photo is added, the project is saved and the view reloads.
            _project.AddPhoto(fileName, copy, _sm.StorageManager, projectPhoto =>
            {
                _project.AddOrUpdateDb(ReloadView, null, null, true); 
            });
        }
        
        private Texture2D CreateReadableTexture(Texture2D source, int maxSize = 2048)
        {
            if (source == null) return null;
    
            var srcWidth = source.width;
            var srcHeight = source.height;
            
            // Scales down so the longer side fits maxSize, and never scales up. For example,
            // 4096x3072 gives a scale of 0.5 and a size of 2048x1536, while 1000x800 keeps its
            // size. Each side is at least 1.
            var scale = Mathf.Min(1f, (float)maxSize / Mathf.Max(srcWidth, srcHeight));
            var newWidth = Mathf.Max(1, Mathf.RoundToInt(srcWidth * scale));
            var newHeight = Mathf.Max(1, Mathf.RoundToInt(srcHeight * scale));

            // The GPU copy goes through a temporary render texture because ReadPixels reads from
            // the active render texture.
            var rt = RenderTexture.GetTemporary(newWidth, newHeight, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(source, rt);
            
            // The previously active render texture is saved and restored below, so other rendering
            // is not left pointing at the temporary one.
            var previous = RenderTexture.active;
            RenderTexture.active = rt;
    
            // The output is RGB24, so the copy has no alpha channel.
            var readable = new Texture2D(newWidth, newHeight, TextureFormat.RGB24, false, false);
            readable.ReadPixels(new Rect(0, 0, newWidth, newHeight), 0, 0);
            readable.Apply(false, false);
    
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
    
            return readable;
        }
        
        // Shared files //

        private void OnSharedFileAttachmentPickerFileChanged(string fileName, byte[] file)
        {
            // Any open row menu in the files list is closed before the upload starts.
            CloseSharedFilesDotMenuIfAny();
            
            var user = _sm.AuthManager.User;
            var shared = new GenericFile(user.CompanyId, fileName, file);
            // The file belongs to the current user's company and to this project.
            var sharedFile = new SharedFile(shared, user.Id, string.Empty, user.CompanyId, _projectId);
            
            // The bytes go to the file's storage path. Only when the upload succeeds is the record
            // added to the database.
            _sm.StartCoroutine(_sm.StorageManager.Upload(
                file, shared.GetFirebaseStoragePath(),
                sharedFile.GenericFile.FileDisplayName,
                () => AddSharedFileToDb(sharedFile), null, null, true, true));
        }
        
        private void AddSharedFileToDb(SharedFile sharedFile)
        {
            // The file is added to the local list before the database save. A successful save
            // reloads the view, which rebuilds the list from the database.
            _sharedFiles.Add(sharedFile);
            sharedFile.AddOrUpdateDb(ReloadView, null, null, true, false);
        }
        
        private void CloseSharedFilesDotMenuIfAny()
        {
            _sm.ProjectSharedFiles_ScrollerController.CloseDotMenuIfAny();
        }
    }
}
