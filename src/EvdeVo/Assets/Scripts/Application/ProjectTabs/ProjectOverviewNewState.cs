/*
 * Drives the project overview screen within the app's state machine. On entry it wires button
 * listeners, resets the layout and fetches the project, its shared files and its chat messages.
 * Once the fetches are awaited, it fills labels and counters and decides which info, lock, action
 * and model panels appear. Showing a panel moves UI rows or the scroll rect edges by fixed pixel
 * amounts, and boolean flags record each move so Exit can reverse it; ReloadView depends on this
 * when it runs Exit then Enter. User actions branch by role, and archive, restore, rename and
 * quote actions write the project back and then reload or go back.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using TMPro;
using Aldalix;
using Aldalix.FiniteStateMachine;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
	/// <summary>
	/// A state of AppStateMachine; the protected UI references are read throughout but never
	/// assigned in this class, so they must be set before Enter runs.
	/// </summary>
	public class ProjectOverviewNewState : State
	{
		protected AppStateMachine _sm;
		
		protected Project Project;

		protected Canvas ProjectOverviewCanvas;

		protected GameObject ProductCategoryPanel;
		protected GameObject MenuPanel;
		protected GameObject YellowInfoPanel;
		protected GameObject GreenInfoPanel;
		protected GameObject ActionPanel;
		protected GameObject LockPanel;
		protected GameObject ValidationPanel;
		protected GameObject MeasureOutline;
		protected GameObject ModelOutline;
		protected GameObject BottomScrollDivider;
		protected GameObject UpperScrollDivider;

		protected Toggle ProjectOverviewButtonDotMenu;
		protected Button ProjectOverviewButtonBack;
		protected Button ProjectOverviewContributorsButton;
		protected Button ProjectOverviewMeasurementButtons;
		protected Button ProjectOverviewPhotosButton;
		protected Button ProjectOverviewCallViaAppButton;
		protected Button ProjectOverviewFilesSharedButton;
		protected Button ProjectOverviewGroupChatButton;
		protected Button ProjectOverviewModelsButton;
		protected Button ProjectOverviewVisualButton;
		protected Button ProjectRenameButton;
		protected Button ProjectInfoButton;
		protected Button ProjectArchiveButton;
		protected Button ProjectRestoreButton;
		protected Button ProjectViewDocumentButton;
		protected Button ProjectActionButton;
		protected Button ProjectRequestCancelButton;
		protected Button ProjectValidationPanelCloseButton;

		protected TextMeshProUGUI ProjectOverviewProjectNameLabel;
		protected TextMeshProUGUI ProjectOverviewProjectProductCategoryNameLabel;
		protected TextMeshProUGUI ProjectOverviewMeasurementsCounter;
		protected TextMeshProUGUI ProjectOverviewContributorsCounter;
		protected TextMeshProUGUI ProjectOverviewPhotosCounter;
		protected TextMeshProUGUI ProjectOverviewFilesCounter;
		protected TextMeshProUGUI ProjectOverviewUnreadMessagesCounter;
		protected TextMeshProUGUI ProjectOverviewModelName;
		protected TextMeshProUGUI ProjectOverviewActionLabel;
		protected TextMeshProUGUI YellowInfoLabel;
		protected TextMeshProUGUI GreenInfoLabel;
		protected TextMeshProUGUI ValidationInfoLabel;
		
		/// <summary>
		/// MoveElements shifts every entry from a given index onward, so the array order decides
		/// which rows move when the category, models row or visualize button appears.
		/// </summary>
		protected RectTransform[] MoveableObjects;
		protected RectTransform ScrollPanelRect;
		protected Scrollbar Scrollbar;
		
		protected DownloadImageProgressBar ProductCategoryIcon;

		/// <summary>
		/// Layout flags set while panels are shown; Exit reads them to undo exactly the shifts that
		/// were applied, and Enter clears them so each run starts unshifted.
		/// </summary>
		private bool _showModels;
		private bool _showCategory;
		private bool _has3DModel;
		private bool _lockPanelShown;
		private bool _hasFileToSign;
		private bool _rectShiftedDown;
		private bool _showActionPanel;

		/// <summary>
		/// _shownPanel holds the one info panel currently shown so Exit can hide it and restore the
		/// scroll rect top; _outlineElement is the outline last lit by a failed validation.
		/// </summary>
		private GameObject _shownPanel;
		private GameObject _outlineElement;
		
		private string _projectId;

		private const string UndecidedLabel = "Undecided";
		private const string NotSelectedLabel = "Not Selected";
		
		/// <summary>
		/// Pixel amounts for layout shifts: one row per element, the info panel at the scroll rect
		/// top, the lock panel at its bottom, and the bottom extension used when neither lock nor
		/// action panel is shown.
		/// </summary>
		private readonly float _elementHeight = 220f;
		private readonly float _infoPanelHeight = 300f;
		private readonly float _infoLockPanelHeight = 330f;
		private readonly float _rectShiftedDownHeight = 200f;
		
		/// <summary>
		/// Non-archived files of the project, kept so archiving can revoke their in-progress
		/// signing requests.
		/// </summary>
		private List<SharedFile> _sharedFiles = new List<SharedFile>();

		public ProjectOverviewNewState(AppStateMachine stateMachine) : base("ProjectOverviewNewState", stateMachine)
		{
			_sm = stateMachine;
		}

        public override void Enter()
        {
            // State is reset first because ReloadView calls Enter right after Exit on the same
            // instance, and stale flags would make the next Exit undo shifts that never happened.
            Project = null;
            _shownPanel = null;
            
            _showModels = false;
            _showCategory = false;
            _has3DModel = false;
            _lockPanelShown = false;
            _hasFileToSign = false;
            _rectShiftedDown = false;
            _showActionPanel = false;
            
            _sharedFiles.Clear();

			base.Enter();

			// The first state parameter is taken as the project id; with no parameters, or a
			// non-string one, the id is null.
			_projectId = parameters.Length > 0 ? parameters[0] as string : null;
			
			// Resets the scrollbar to 1 so every entry starts from the same scroll position.
			Scrollbar.value = 1;
			
			ProjectOverviewCanvas.enabled = true;
			// Every listener added here is removed in Exit; the pairs must stay matched, since
			// ReloadView re-enters and an unremoved listener would fire its handler twice per
			// click.
			ProjectOverviewButtonBack.onClick.AddListener(OnButtonBackClicked);
			ProjectOverviewContributorsButton.onClick.AddListener(OnContributorsClicked);
			ProjectOverviewMeasurementButtons.onClick.AddListener(OnMeasurementsClicked);
			ProjectOverviewPhotosButton.onClick.AddListener(OnPhotosClicked);
			ProjectOverviewCallViaAppButton.onClick.AddListener(OnCallClicked);
			ProjectOverviewFilesSharedButton.onClick.AddListener(OnSharedFilesClicked);
			ProjectOverviewGroupChatButton.onClick.AddListener(OnGroupChatClicked);
			ProjectOverviewModelsButton.onClick.AddListener(OnModelsClicked);
			ProjectInfoButton.onClick.AddListener(OnProjectInfoClicked);
			ProjectRenameButton.onClick.AddListener(OnProjectRenameClick);
			ProjectArchiveButton.onClick.AddListener(OnProjectArchiveClicked);
			ProjectRestoreButton.onClick.AddListener(OnProjectRestoreClicked);
			
			ProjectActionButton.onClick.AddListener(OnActionClick);
			ProjectRequestCancelButton.onClick.AddListener(OnCancelRequestClick);
			ProjectValidationPanelCloseButton.onClick.AddListener(CloseValidationClick);
			
			ProjectOverviewVisualButton.onClick.AddListener(OnVisualizeClick);
			// The view-document button shares the shared-files handler, so both open the files
			// state.
			ProjectViewDocumentButton.onClick.AddListener(OnSharedFilesClicked);
			
			ProjectOverviewButtonDotMenu.onValueChanged.AddListener(OnDotMenuClicked);
			
			ProjectOverviewProjectNameLabel.text = "";
			ProjectOverviewProjectProductCategoryNameLabel.text = "";
			
			// Panels start hidden and the dot menu closed; the data callbacks decide what to
			// reveal.
			ProjectOverviewButtonDotMenu.isOn = false;
			YellowInfoPanel.SetActive(false);
			GreenInfoPanel.SetActive(false);
			ValidationPanel.SetActive(false);
			ActionPanel.SetActive(false);
			LockPanel.SetActive(false);
			
			BottomScrollDivider.SetActive(true);
			UpperScrollDivider.SetActive(false);

			// The fetch is asynchronous, so the labels stay empty until OnGotAllDataSuccess fills
			// them.
			GetAllRequiredInformation(_projectId);
		}

		public override void Exit()
		{
			_sm.StopRun();
			base.Exit();

			_sharedFiles.Clear();
			
			ProjectOverviewCanvas.enabled = false;
			ProjectOverviewButtonBack.onClick.RemoveListener(OnButtonBackClicked);
			ProjectOverviewContributorsButton.onClick.RemoveListener(OnContributorsClicked);
			ProjectOverviewMeasurementButtons.onClick.RemoveListener(OnMeasurementsClicked);
			ProjectOverviewPhotosButton.onClick.RemoveListener(OnPhotosClicked);
			ProjectOverviewCallViaAppButton.onClick.RemoveListener(OnCallClicked);
			ProjectOverviewFilesSharedButton.onClick.RemoveListener(OnSharedFilesClicked);
			ProjectOverviewGroupChatButton.onClick.RemoveListener(OnGroupChatClicked);
			ProjectOverviewModelsButton.onClick.RemoveListener(OnModelsClicked);
			ProjectInfoButton.onClick.RemoveListener(OnProjectInfoClicked);
			ProjectRenameButton.onClick.RemoveListener(OnProjectRenameClick);
			ProjectArchiveButton.onClick.RemoveListener(OnProjectArchiveClicked);
			ProjectRestoreButton.onClick.RemoveListener(OnProjectRestoreClicked);
			
			ProjectActionButton.onClick.RemoveListener(OnActionClick);
			ProjectRequestCancelButton.onClick.RemoveListener(OnCancelRequestClick);
			ProjectValidationPanelCloseButton.onClick.RemoveListener(CloseValidationClick);
			
			ProjectOverviewVisualButton.onClick.RemoveListener(OnVisualizeClick);
			ProjectViewDocumentButton.onClick.RemoveListener(OnSharedFilesClicked);
			
			ProjectOverviewButtonDotMenu.onValueChanged.RemoveListener(OnDotMenuClicked);
			
			ProductCategoryIcon.ClearIcon();
			HideElements();

			// Each shift is reversed only if its flag says it was applied, returning the layout to
			// its base positions for the next Enter.
			if (_lockPanelShown) ShowLockPanel(false);
			if (_has3DModel) ShowVisualButton(false);
			if (_shownPanel) ShowInfoPanel(_shownPanel, false);
			if (_rectShiftedDown) ShiftRectDown(false);
			
			// Rows moved down by HandleProduct move back up the same distance from the same index:
			// with models itemsShown is 2, so rows from index 2 rise 2 × 220 = 440; with only a
			// category, rows from index 1 rise 220.
			var itemsShown = _showModels ? 2 : _showCategory ? 1 : 0;
			
			if (itemsShown < 1) return;
			
			var moveHeight = _elementHeight * itemsShown;
			MoveElements(true, moveHeight, itemsShown);
		}

		/// <summary>
		/// Always allows entering this state.
		/// </summary>
		public override bool Validate()
		{
			return true;
		}
		
		private void OnButtonBackClicked()
		{
			_sm.Back();
		}

		private void OnDotMenuClicked(bool isOn)
		{
			MenuPanel.SetActive(isOn);
		}

		private void OnMeasurementsClicked()
		{
			_sm.ChangeState(_sm.projectMeasurementsState, _projectId);
		}

		private void OnContributorsClicked()
		{
			_sm.ChangeState(_sm.projectContributorsState, _projectId);
		}

		private void OnSharedFilesClicked()
		{
			_sm.ChangeState(_sm.projectFilesState, _projectId);
		}
		
		private void OnGroupChatClicked()
		{
			_sm.ChangeState(_sm.projectGroupChatState, _projectId);
		}
		
		private void OnPhotosClicked()
		{
			_sm.ChangeState(_sm.projectPhotosState, _projectId);
		}
		
		private void OnCallClicked()
		{
			_sm.ChangeState(_sm.selectCallParticipantsState, _projectId);
		}
		
		/// <summary>
		/// Any failed fetch or save on this screen leaves it by going back; the error text is not
		/// shown.
		/// </summary>
		private void OnGetFailure(string error)
		{
			_sm.Back();
		}

		private void OnModelsClicked()
		{
			_sm.ChangeState(_sm.projectModelsState, _projectId);
		}
		
		private void OnVisualizeClick()
		{
			Project.Visualize(_sm);
		}

		#region Action Button Handler
		/// <summary>
		/// Customers take the quote-request path; every other user type opens the salesperson quote
		/// processing state.
		/// </summary>
		private void OnActionClick()
		{
			if (_sm.AuthManager.User.UserType == User.UserTypes.Customer)
			{
				CustomerActionClickHandler();
			}
			else
			{
				SalespersonActionClickHandler();
			}
		}
		
		private void CustomerActionClickHandler()
		{
			// On failure ValidateProject has already shown the validation panel and the outline.
			if (!ValidateProject())
			{
				return; // Validation failed, prevented further action
			}
			
			// OnQuoteRequested is passed as the callback and rebuilds the screen so the
			// status-dependent panels match the new state.
			Project.RequestQuote(_sm, OnQuoteRequested);
		}

		private void OnQuoteRequested()
		{
			ReloadView();
		}

		private void SalespersonActionClickHandler()
		{
			_sm.ChangeState(_sm.salespersonProcessQuotingState, Project.Id);
		}
		
		private void OnCancelRequestClick()
		{
			// CancelRequest is passed as the popup's callback; it completes the quote-request
			// activity before the project itself is cancelled.
			_sm.Popup_ConfirmationPopup_TitleSubtitle.Display(
				true,
				false,
				"Cancel it", 
				"Keep it",
				"Cancel quote request", 
				"Are you sure you want to stop this process? We’ve already started reviewing your requirements and preparing your custom estimate.",
				CancelRequest);
		}

		private void CancelRequest()
		{
			CompleteRelatedActivity();
		}

		/// <summary>
		/// Runs only as the callback of the activity save; it marks the project Complete with a
		/// Cancelled sub-status, then OnCancelRequest hides the loading screen and reloads, while a
		/// failed save goes back.
		/// </summary>
		private void UpdateProject()
		{
			Project.Status = ProjectStatus.Complete;
			Project.SubStatus = ProjectSubStatus.Cancelled;
			
			Project.AddOrUpdateDb(OnCancelRequest, OnCancelRequestFailed);
		}
		
		private void CompleteRelatedActivity()
		{
			// Activities are queried by this project, the user's associated user id as salesperson
			// and the user's company; the first QUOTE_REQUEST for this project is marked completed
			// and saved, chaining into UpdateProject.
			_sm.StartCoroutine(new Activity().GetAllWithTask<Activity>(activities =>
				{
					// Find the first activity in the list that meets the condition
					var activityToUpdate = activities.FirstOrDefault(item =>
						item.Type == ActivityTypes.QUOTE_REQUEST && item.ProjectId.Equals(Project.Id)
					);

					if (activityToUpdate != null)
					{
						activityToUpdate.IsCompleted = true;
						activityToUpdate.AddOrUpdateDb(UpdateProject);
					}
					else
					{
						// Without a matching activity the project is left unchanged; the error is
						// logged and shown, and the loading screen is hidden.
						var errorMessage =
							$"Could not mark the salesperson's activity as completed. Could not find any activity with the ProjectId which equals {Project.Id}";
						Debug.LogError(errorMessage);
						AppManager.SetLoadingScreen(false);
						_sm.Popup_SuccessMessagePopup.Display(errorMessage, 3);
					}
				}, null,
				new Dictionary<string, string>()
				{
					{ "ProjectId", Project.Id },
					{ "SalespersonId", _sm.AuthManager.User.AssociatedUserId },
					{ "CompanyId", _sm.AuthManager.User.CompanyId }
				}, null, true, true));
		}

		private void OnCancelRequest()
		{
			AppManager.SetLoadingScreen(false);
			ReloadView();
		}

		private void OnCancelRequestFailed(string error)
		{
			AppManager.SetLoadingScreen(false);
			_sm.Back();
		}
		#endregion
		
		/// <summary>
		/// Hides the validation panel and the outline last lit by ValidateProject, and brings back
		/// the bottom divider that the validation panel hides.
		/// </summary>
		private void CloseValidationClick()
		{
			BottomScrollDivider.SetActive(true);
			ValidationPanel.SetActive(false);
			
			if (_outlineElement)
			{
				_outlineElement.SetActive(false);
			}
		}
		
		/// <summary>
		/// Closes any validation message and the dot menu before opening the rename popup, which
		/// starts with the current name.
		/// </summary>
		private void OnProjectRenameClick()
		{
			CloseValidationClick();
			ProjectOverviewButtonDotMenu.isOn = false;
			
			_sm.Popup_ConfirmationPopup_TitleInput.Display(
				true, 
				 false,
				"Cancel", 
				"Save",
				"Edit project’s name", 
				Project.Name, 
				null,
				null,
				RenameProject);
		}

		private void RenameProject(string newName)
		{
			// Whitespace-only names count as empty: the error is shown and the rename popup
			// reopens. A valid name is stored untrimmed, so " Kitchen " stays " Kitchen ".
			if (string.IsNullOrEmpty(newName.Trim()))
			{
				_sm.Popup_ErrorMessagePopup.Display("The name can't be empty", 3);
				OnProjectRenameClick();
				return;
			}
			
			// The label is updated at once, without waiting for the save or reloading the view.
			Project.Name = newName;
			ProjectOverviewProjectNameLabel.text = newName;
			Project.AddOrUpdateDb(null, null, null, false);
		}
		
		private void OnProjectInfoClicked()
		{
			_sm.ChangeState(_sm.projectInfoState, _projectId);
		}

		private void OnProjectArchiveClicked()
		{
			ProjectOverviewButtonDotMenu.isOn = false;
			// Confirming revokes in-progress signing requests first and only then archives.
			_sm.Popup_ConfirmationPopup_Title_ColorsReverted.Display(
				true, 
				false,
				"Cancel", 
				"Archive",
				"<b>Archive project</b>\nAre you sure that you want to archive this project?",
				null,
				() =>
				{
					RevokeSigningRequests(ArchiveProject);
				});
		}

		/// <summary>
		/// Besides the archive flags, the status becomes Complete with no sub-status and the
		/// current requester is cleared. On a successful save the related quote activity is
		/// completed and the view reloads; a failed save goes back.
		/// </summary>
		private void ArchiveProject()
		{
			Project.IsArchived = true;
			Project.ArchivedById = _sm.AuthManager.User.Id;
			
			Project.SubStatus = ProjectSubStatus.None;
			Project.Status = ProjectStatus.Complete;
			Project.CurrentRequesterId = string.Empty;
			
			Project.AddOrUpdateDb(() =>
			{
				_sm.Popup_ErrorMessagePopup.Display("<b>This project has been archived.</b>\nIt is currently read-only, and you can't make any changes. Restore the project to regain full access and continue working with it", 3);
				CompeteRelatedActivity();
			}, OnGetFailure);
		}
		
		/// <summary>
		/// Queues a revoke for each in-progress shared file, using the archive reason and the
		/// file's requester email. With none, onRevoke runs at once; otherwise it is handed to
		/// WaitAllInParallel with the queued revokes. Only files from the last fetch are
		/// considered.
		/// </summary>
		private void RevokeSigningRequests(System.Action onRevoke)
		{
			var hasActiveDocs = false;
			
			foreach (var sharedFile in _sharedFiles)
			{
				if (sharedFile.Status == SharedFile.BoldSignStatus.InProgress)
				{
					hasActiveDocs = true;
					UniTaskUtility.AddToList(BoldSignManager.instance.RevokeDocument(sharedFile.BoldSignDocumentId, "Project is Archived", sharedFile.SignatureRequesterEmail));
				}
			}

			if (!hasActiveDocs)
			{
				onRevoke();
				return;
			}
			
			_sm.WaitAllInParallel(onRevoke).Forget();
		}
		
		/// <summary>
		/// Unlike CompleteRelatedActivity, the query filters only by project id and the first
		/// QUOTE_REQUEST activity is taken; a match, no match and a failed fetch all end in
		/// ReloadView.
		/// </summary>
		private void CompeteRelatedActivity()
		{
			_sm.StartCoroutine(new Activity().GetAllWithTask<Activity>(activities =>
				{
					// Find the first activity in the list that meets the condition
					var activityToUpdate = activities.FirstOrDefault(item =>
						item.Type == ActivityTypes.QUOTE_REQUEST
					);

					if (activityToUpdate != null)
					{
						activityToUpdate.IsCompleted = true;
						activityToUpdate.AddOrUpdateDb(ReloadView);
					}
					else
					{
						ReloadView();
					}
				}, error =>
				{
					ReloadView();
				},
				new Dictionary<string, string>()
				{
					{ "ProjectId", Project.Id }
				}, null, true, true));
		}

		private void OnProjectRestoreClicked()
		{
			ProjectOverviewButtonDotMenu.isOn = false;
			_sm.Popup_ConfirmationPopup_Title.Display(
				true, 
				false,
				"Cancel", 
				"Restore",
				"<b>Restore project</b>\nAre you sure that you want to restore this project?",
				null,
				RestoreProject);
		}
		
		/// <summary>
		/// Only the archive fields are cleared; status and sub-status are left as they are.
		/// </summary>
		private void RestoreProject()
		{
			Project.IsArchived = false;
			Project.ArchivedById = string.Empty;
			
			Project.AddOrUpdateDb(() =>
			{
				_sm.Popup_SuccessMessagePopup.Display("<b>This project has been restored.</b>\nYou now have full access and can continue working with the project, with all features available to use", 3);
				ReloadView();
			}, OnGetFailure);
		}
		
		//Data Handling

		private void GetAllRequiredInformation(string projectId)
		{
			// The loading screen stays up until OnGotAllDataSuccess. The three fetches are queued
			// together, and WaitAllInParallel is handed OnGotAllDataSuccess, which reads Project
			// and _hasFileToSign as set by the fetch callbacks.
			AppManager.SetLoadingScreen(true);
			
			var projectInstance = new Project(projectId);
			var filesInstance = new SharedFile();
			var chatInstance = new Message();
			
			UniTaskUtility.AddToList(projectInstance.GetWithTask<Project>(OnGetProjectSuccess, OnGetFailure));
			
			UniTaskUtility.AddToList(filesInstance.GetAllWithTask<SharedFile>(OnGetFilesSuccess, OnGetFailure, new Dictionary<string, string>()
			{
				{ "ProjectId", projectId },
			}));
			
			UniTaskUtility.AddToList(chatInstance.GetAllWithTask<Message>(OnGetMessagesSuccess, OnGetFailure, new Dictionary<string, string>()
			{
				{ "ProjectId", projectId },
			}));

			_sm.WaitAllInParallel(OnGotAllDataSuccess).Forget();
		}

		private void OnGetFilesSuccess(List<SharedFile> sharedFiles)
		{
			// Null or empty results leave _sharedFiles empty and the files counter hidden.
			if (sharedFiles == null || sharedFiles.Count < 1) return;
			
			// Archived files are left out of both the counter and later revocation.
			_sharedFiles = sharedFiles.Where(x => !x.IsArchived).ToList();
			
			if (_sharedFiles.Count < 1) return;
			
			// Sets _hasFileToSign when an in-progress file lists the user's email as a signer with
			// the value Pending; both loops stop at the first match. For example, with file A
			// completed and file B in progress with the user Pending, the flag is set at B.
			foreach (var currentFile in _sharedFiles)
			{
				if (currentFile.Status == SharedFile.BoldSignStatus.InProgress)
				{
					foreach (var signer in currentFile.Signers)
					{
						if (signer.Key.Equals(_sm.AuthManager.User.Email) && signer.Value.Equals("Pending"))
						{
							_hasFileToSign = true;
							break;
						}
					}

					if (_hasFileToSign) break;
				}
			}
			
			ProjectOverviewFilesCounter.transform.parent.gameObject.SetActive(true);
			ProjectOverviewFilesCounter.text = _sharedFiles.Count.ToString();
		}
		
		private void OnGetMessagesSuccess(List<Message> messages)
		{
			if (messages == null || messages.Count < 1) return;

			// A message counts as unread when its viewers list is null or lacks the user's id; 5
			// messages with 3 seen by the user show 2.
			messages = messages.Where(x => x.Viewers == null || !x.Viewers.Contains(_sm.AuthManager.User.Id)).ToList();
			
			if (messages.Count < 1) return;
			
			ProjectOverviewUnreadMessagesCounter.transform.parent.gameObject.SetActive(true);
			ProjectOverviewUnreadMessagesCounter.text = messages.Count.ToString();
		}

		private void OnGetProjectSuccess(Project project)
		{
			Project = project;
		}
		
		private void OnGotAllDataSuccess()
		{
			AppManager.SetLoadingScreen(false);

			// A missing project shows an error and goes back, and nothing else is filled.
			if (Project == null)
			{
				NoProjectHandler();
				return;
			}
			
			ProjectOverviewProjectNameLabel.text = Project.Name;

			HandleProduct(Project.Product);
			HandleCounters();
			HandleInfoPanel();
			HandleDotMenuPanel();
			// HandleMainButton sets the lock and action flags that HandleScrollRectOffset reads,
			// so the offset step must stay after it.
			HandleMainButton();
			
			HandleScrollRectOffset();
		}

		private void HandleScrollRectOffset()
		{
			// The scroll rect bottom is extended by 200 only when no lock or action panel occupies
			// the bottom area; if one is shown, any earlier extension is undone.
			if (_showActionPanel || _lockPanelShown)
			{
				if (_rectShiftedDown)
				{
					ShiftRectDown(false);
				}
			}
			else
			{
				ShiftRectDown(true);
			}
		}

		private void ShiftRectDown(bool down)
		{
			// Passing true lowers the rect's bottom edge, so an offsetMin.y of 0 becomes -200, and
			// false adds the 200 back. Each call is relative to the current offset, so calls must
			// alternate.
			var shiftDownAmount = down ? -_rectShiftedDownHeight : _rectShiftedDownHeight;
			var offsetMin = ScrollPanelRect.offsetMin;
			offsetMin.y += shiftDownAmount;
			ScrollPanelRect.offsetMin = offsetMin;

			_rectShiftedDown = down;
		}

		private void HandleMainButton()
		{
			LockPanel.SetActive(false);
			ActionPanel.SetActive(false);
			_showActionPanel = false;

			// There is no action for archived projects, for users who are not contributors, or
			// when the project has no call to action.
			if (Project.IsArchived || !Project.Contributors.Contains(_sm.AuthManager.User.Id)) return;
			
			if (Project.ProjectCta == ProjectCTA.NoCallToAction)
			{
				return;
			}
			
			if (_sm.AuthManager.User.UserType == User.UserTypes.Customer)
			{
				CustomerActionPanelHandler();
			}
			else
			{
				SalespersonActionHandler();
			}
		}

		private void SalespersonActionHandler()
		{
			// Non-customers act only on projects awaiting a quote; the label comes from the CTA's
			// sales wording.
			if (Project.Status != ProjectStatus.QuoteRequested) return;
			
			ActionPanel.SetActive(true);
			_showActionPanel = true;
			ProjectOverviewActionLabel.text = Project.ProjectCta.ToSalesProjectLabel();
		}
		
		private void CustomerActionPanelHandler()
		{
			// A pending request locks the screen only for the customer who made it, and another
			// customer sees neither panel. Outside that status the action panel appears only if
			// the project is editable.
			if (Project.Status == ProjectStatus.QuoteRequested)
			{
				if (Project.CurrentRequesterId.Equals(_sm.AuthManager.User.Id))
				{
					ShowLockPanel(true);
				}
			}
			else
			{
				if (Project.IsEditable)
				{
					ActionPanel.SetActive(true);
					_showActionPanel = true;
					ProjectOverviewActionLabel.text = Project.ProjectCta.ToCustomerProjectLabel();
				}
			}
		}

		private void HandleProduct(Product product)
		{
			// Without a product nothing moves, so Exit moves nothing back.
			if (product == null)
			{
				_showCategory = false;
				return;
			}
			
			ProjectOverviewProjectProductCategoryNameLabel.text = Project.Product.Name;
			ProductCategoryPanel.SetActive(true);
			_showCategory = true;

			IconHandler(product.Icon);
			var (modelsHandler, model3D) = ProductModelsHandler(product);
			_showModels = modelsHandler;
			_has3DModel = model3D;
			
			ProjectOverviewModelsButton.gameObject.SetActive(_showModels);

			// Rows below the revealed items drop one row height per item: with models 2 × 220 =
			// 440 from index 2, otherwise 220 from index 1.
			var itemsToMove = _showModels ? 2 : 1;
			var moveHeight = _elementHeight * itemsToMove;
			MoveElements(false, moveHeight, itemsToMove);

			// The visualize button pushes every row down one more row height, from index 0.
			if (_has3DModel) ShowVisualButton(true);
		}
		
		private void HandleInfoPanel()
		{
			// At most one info panel is shown, in this priority: read-only for non-contributors,
			// then archived, then a document awaiting the user's signature.
			if (!Project.Contributors.Contains(_sm.AuthManager.User.Id))
			{
				ShowInfoPanel(YellowInfoPanel, true);
				YellowInfoLabel.text = "Project is in read-only mode for you.\nYou can add yourself to contributors to unblock it.";
				return;
			}
			
			if (Project.IsArchived)
			{
				ShowInfoPanel(YellowInfoPanel, true);
				YellowInfoLabel.text = "This project is archived. You can restore it to have access to it again.";
				return;
			}
			if (_hasFileToSign)
			{
				ShowInfoPanel(GreenInfoPanel, true);
				return;
			}
		}

		private void IconHandler(ProductIcon icon)
		{
			if (icon == null)
			{
				ProductCategoryIcon.SetDefaultIcon();
			}
			else
			{
				ProductCategoryIcon.SetIcon(icon.GetFirebaseStoragePath(), icon.GetLocalStoragePath(), icon.FileDisplayName);
			}
		}
		
		private (bool, bool) ProductModelsHandler(Product product)
		{
			// No models means no models row, no model label and no visualize button.
			if (product.Models == null || product.Models.Count < 1) return (false, false);
			
			ProjectOverviewModelName.transform.parent.gameObject.SetActive(true);

			// The label falls back from the preferred model's name to Undecided or Not Selected.
			// ValidateProject compares this text with UndecidedLabel, so the label constants drive
			// validation.
			ProjectOverviewModelName.text = Project.PreferredModel != null ? Project.PreferredModel.ModelName : Project.IsPreferredModelUndecided ? UndecidedLabel : NotSelectedLabel;
			
			// A 3D model counts as present when any model has a file name.
			var model3D = product.Models.Any(m => m.FileName != null);

			return (true, model3D);
		}
		
		private void HandleCounters()
		{
			// Each counter badge is revealed only for a non-zero count; HideElements hides them
			// again on Exit.
			if (Project.Measurements.Count > 0)
			{
				ProjectOverviewMeasurementsCounter.text = Project.Measurements.Count.ToString();
				ProjectOverviewMeasurementsCounter.transform.parent.gameObject.SetActive(true);
			}
			
			if (Project.Contributors.Count > 0)
			{
				ProjectOverviewContributorsCounter.text = Project.Contributors.Count.ToString();
				ProjectOverviewContributorsCounter.transform.parent.gameObject.SetActive(true);
			}
			
			if (Project.Photos.Count > 0)
			{
				ProjectOverviewPhotosCounter.text = Project.Photos.Count.ToString();
				ProjectOverviewPhotosCounter.transform.parent.gameObject.SetActive(true);
			}
		}

		private void HandleDotMenuPanel()
		{
			// Exactly one of archive and restore is visible, and either is usable only by
			// contributors.
			ProjectArchiveButton.gameObject.SetActive(!Project.IsArchived);
			ProjectRestoreButton.gameObject.SetActive(Project.IsArchived);
			
			SetDotMenuInteractable(Project.Contributors.Contains(_sm.AuthManager.User.Id) && !Project.IsArchived);
			ProjectRestoreButton.interactable = Project.Contributors.Contains(_sm.AuthManager.User.Id) && Project.IsArchived;
		}

		private void SetDotMenuInteractable(bool interactable)
		{
			ProjectArchiveButton.interactable = interactable;
			ProjectRenameButton.interactable = interactable;
		}
		
		//UI
		
		private void HideElements()
		{
			// Counters, the models button and the category panel are hidden so the next Enter
			// reveals only what the new data supports.
			ProjectOverviewFilesCounter.transform.parent.gameObject.SetActive(false);
			ProjectOverviewMeasurementsCounter.transform.parent.gameObject.SetActive(false);
			ProjectOverviewPhotosCounter.transform.parent.gameObject.SetActive(false);
			ProjectOverviewContributorsCounter.transform.parent.gameObject.SetActive(false);
			ProjectOverviewUnreadMessagesCounter.transform.parent.gameObject.SetActive(false);
			
			ProjectOverviewModelsButton.gameObject.SetActive(false);
			ProductCategoryPanel.SetActive(false);
			
			CloseValidationClick();
		}
		
		/// <summary>
		/// Adds height to anchoredPosition.y of each row from startFrom to the end when up is true,
		/// and subtracts it otherwise. With up false, height 220 and startFrom 1, rows 1 onward
		/// drop 220 and row 0 stays.
		/// </summary>
		private void MoveElements(bool up, float height, int startFrom = 0)
		{
			var moveDirection = up ? height : -height;

			for (var i = startFrom; i < MoveableObjects.Length; i++)
			{
				var currentPosition = MoveableObjects[i].anchoredPosition;
				currentPosition.y += moveDirection;
				MoveableObjects[i].anchoredPosition = currentPosition;
			}
		}

		private void ShowVisualButton(bool show)
		{
			// Showing moves all rows down one row height, and hiding moves them back.
			MoveElements(!show, _elementHeight);
			ProjectOverviewVisualButton.gameObject.SetActive(show);
		}
		
		private void ShowLockPanel(bool show)
		{
			// Showing raises the rect's bottom edge by 330 to make room for the lock panel, and
			// hiding lowers it again.
			LockPanel.SetActive(show);

			var moveDirection = show ? _infoLockPanelHeight : -_infoLockPanelHeight;
			var scrollRectOffset = ScrollPanelRect.offsetMin;
			scrollRectOffset.y += moveDirection;
			ScrollPanelRect.offsetMin = scrollRectOffset;

			_lockPanelShown = show;
		}

		private void ShowInfoPanel(GameObject panel, bool show)
		{
			// Showing lowers the rect's top edge by 300 to make room for the info panel, and
			// hiding raises it; the upper divider follows the panel.
			var moveDirection = show ? -_infoPanelHeight : _infoPanelHeight;
			var scrollRectOffset = ScrollPanelRect.offsetMax;
			scrollRectOffset.y += moveDirection;
			ScrollPanelRect.offsetMax = scrollRectOffset;

			panel.SetActive(show);
			UpperScrollDivider.SetActive(show);
			
			_shownPanel = show ? panel : null;
		}

		private bool ValidateProject()
		{
			// Clears any earlier validation message, then checks measurements first and the model
			// choice second.
			CloseValidationClick();
			
			if (!Project.AreMeasurementsDone())
			{
				ValidationPanel.SetActive(true);
				BottomScrollDivider.SetActive(false);
				
				ValidationInfoLabel.text = "Please, complete all measurements to make a request";
				MeasureOutline.SetActive(true);
				_outlineElement = MeasureOutline;
				
				return false;
			}
			
			// The model check applies only when a models row is shown. It fails when no preferred
			// model is set and the label isn't Undecided, for example when it reads Not Selected.
			if (_showModels && Project.PreferredModel == null && !ProjectOverviewModelName.text.Equals(UndecidedLabel))
			{
				ValidationPanel.SetActive(true);
				BottomScrollDivider.SetActive(false);
				
				ValidationInfoLabel.text = "Please, select preferred product model to make a request";
				ModelOutline.SetActive(true);
				_outlineElement = ModelOutline;
				
				return false;
			}

			return true;
		}
		
		private void NoProjectHandler()
		{
			var error = "Could not find the specified project";
			
			_sm.Popup_ErrorMessagePopup.Display(error, 3);
			Debug.LogError(error);
			// Goes back after showing and logging the error.
			_sm.Back();
		}
		
		private void ReloadView()
		{
			// Exit removes listeners and reverses layout shifts and panels, so Enter rebuilds from
			// the base layout without doubled listeners or offsets.
			Exit();
			Enter();
		}
	}
}
