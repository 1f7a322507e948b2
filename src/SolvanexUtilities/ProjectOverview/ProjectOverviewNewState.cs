/*
 * Runs the project overview screen as one state of the app's state machine. Enter resets the
 * per-visit flags, attaches the button listeners and blanks the labels, then fetches the project
 * and its shared files in parallel. When both fetches finish, OnGotAllDataSuccess fills the
 * labels, counters, info panel, dot menu and action or lock panel, in that order. Layout changes
 * add fixed offsets to row positions and to the scroll rect's edges, and boolean flags record each
 * change so Exit can reverse exactly those changes. Rename, archive, restore, quote request and
 * cancellation save to the database, and most of them then call ReloadView, which runs Exit and
 * then Enter to rebuild the screen from fresh data.
 */
using UnityEngine;
using System.Collections.Generic;
using Aldalix.FiniteStateMachine;
using TMPro;
using Debug = UnityEngine.Debug;
using System.Linq;
using Project = App.Project;
using System;
using UnityEngine.UI;
using static App.ConfirmationPopup;

/// <summary>
/// One instance serves every visit, so any flag set while the screen is shown must be cleared in
/// Enter, and the layout shift it records must be reversed in Exit.
/// </summary>
public class ProjectOverviewNewState : State
{
    /// <summary>
    /// Typed reference to the app state machine, used for navigation targets, popups, coroutines
    /// and the signed-in user.
    /// </summary>
    protected App.AppStateMachine _sm;

    /// <summary>
    /// Null from Enter until OnGetProjectSuccess assigns it; OnGotAllDataSuccess checks for null
    /// before any handler reads it.
    /// </summary>
    protected Project Project;

    [Header("Canvases")]
    [SerializeField] protected Canvas ProjectOverviewCanvas;
    [Header("Panels")]
    [SerializeField] protected GameObject ProductCategoryPanel;
    [SerializeField] protected GameObject MenuPanel;
    [SerializeField] protected GameObject YellowInfoPanel;
    [SerializeField] protected GameObject GreenInfoPanel;
    [SerializeField] protected GameObject ActionPanel;
    [SerializeField] protected GameObject LockPanel;
    [SerializeField] protected GameObject ValidationPanel;
    [SerializeField] protected GameObject MeasureOutline;
    [SerializeField] protected GameObject ModelOutline;
    [SerializeField] protected GameObject BottomScrollDivider;
    [SerializeField] protected GameObject UpperScrollDivider;
    [Header("Top buttons")]
    [SerializeField] protected Toggle ProjectOverviewButtonDotMenu;
    [SerializeField] protected Button ProjectOverviewButtonBack;
    [Header("Lists buttons")]
    [SerializeField] protected Button ProjectOverviewContributorsButton;
    [SerializeField] protected Button ProjectOverviewMeasurementButtons;
    [SerializeField] protected Button ProjectOverviewPhotosButton;
    [SerializeField] protected Button ProjectOverviewCallViaAppButton;
    [SerializeField] protected Button ProjectOverviewFilesSharedButton;
    [SerializeField] protected Button ProjectOverviewGroupChatButton;
    [SerializeField] protected Button ProjectOverviewModelsButton;
    [SerializeField] protected Button ProjectOverviewVisualButton;
    [Header("Dot menu Buttons")]
    [SerializeField] protected Button ProjectRenameButton;
    [SerializeField] protected Button ProjectInfoButton;
    [SerializeField] protected Button ProjectArchiveButton;
    [SerializeField] protected Button ProjectRestoreButton;
    [Header("Info panel Buttons")]
    [SerializeField] protected Button ProjectViewDocumentButton;
    [Header("Local Purchase Buttons")]
    [SerializeField] protected Button ProjectActionButton;
    [SerializeField] protected Button ProjectRequestCancelButton;
    [Header("Validation Purchase Buttons")]
    [SerializeField] protected Button ProjectValidationPanelCloseButton;
    [Header("Text fields")]
    [SerializeField] protected TextMeshProUGUI ProjectOverviewProjectNameLabel;
    [SerializeField] protected TextMeshProUGUI ProjectOverviewProjectProductCategoryNameLabel;
    [SerializeField] protected TextMeshProUGUI ProjectOverviewMeasurementsCounter;
    [SerializeField] protected TextMeshProUGUI ProjectOverviewContributorsCounter;
    [SerializeField] protected TextMeshProUGUI ProjectOverviewPhotosCounter;
    [SerializeField] protected TextMeshProUGUI ProjectOverviewFilesCounter;
    [SerializeField] protected TextMeshProUGUI ProjectOverviewModelName;
    [SerializeField] protected TextMeshProUGUI ProjectOverviewActionLabel;
    [SerializeField] protected TextMeshProUGUI YellowInfoLabel;
    [SerializeField] protected TextMeshProUGUI GreenInfoLabel;
    [SerializeField] protected TextMeshProUGUI ValidationInfoLabel;
    [Header("Elements")]
    [SerializeField] protected RectTransform[] MoveableObjects;
    [SerializeField] protected RectTransform ScrollPanelRect;
    [SerializeField] protected Scrollbar Scrollbar;
    [SerializeField] protected App.DownloadImageProgressBar ProductCategoryIcon;

    /// <summary>
    /// These flags record which panels and layout shifts were applied on this visit; Exit reads
    /// them to reverse each shift once, so each flag must be set whenever its shift is applied.
    /// </summary>
    private bool _showModels;
    private bool _showCategory;
    private bool _has3DModel;
    private bool _lockPanelShown;
    private bool _hasFileToSign;
    private bool _rectShiftedDown;
    private bool _showActionPanel;
    /// <summary>
    /// The info panel currently shown, or null; Exit hides it and restores the scroll rect's top
    /// edge.
    /// </summary>
    private GameObject _shownPanel;
    /// <summary>
    /// Outline shown by the last failed validation; it is not cleared when hidden, so hiding it
    /// again has no effect.
    /// </summary>
    private GameObject _outlineElement;
    private string _projectId;
    /// <summary>
    /// ValidateProject also compares the model label's text with UndecidedLabel, so the label's
    /// text counts as state.
    /// </summary>
    private const string UndecidedLabel = "Undecided";
    private const string NotSelectedLabel = "Not Selected";
    /// <summary>
    /// Sizes in UI units: 220 per list row, 300 for an info panel at the top, 330 for the lock
    /// panel at the bottom and 200 for the scroll rect's downward extension.
    /// </summary>
    private readonly float _elementHeight = 220f;
    private readonly float _infoPanelHeight = 300f;
    private readonly float _infoLockPanelHeight = 330f;
    private readonly float _rectShiftedDownHeight = 200f;

    /// <summary>
    /// Non-archived files from the latest fetch; RevokeSigningRequests reads this list when the
    /// project is archived.
    /// </summary>
    private List<App.SharedFile> _sharedFiles = new List<App.SharedFile>();

    public ProjectOverviewNewState(App.AppStateMachine stateMachine) : base("ProjectOverviewNewState", stateMachine) { _sm = stateMachine; }
	
	public override void Enter()
	{
        // The flags are reset here and not in Exit, because Exit needs them to reverse this
        // visit's layout; ReloadView runs Exit and then Enter.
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
        // The first parameter is the project id; a non-string value becomes null through the `as`
        // cast.
        _projectId = parameters.Length > 0 ? parameters[0] as string : null;
        Scrollbar.value = 1f;
        ProjectOverviewCanvas.enabled = true;

        // Listeners - Top bar
        ProjectOverviewButtonBack.onClick.AddListener(OnButtonBackClicked);

        // Listeners - Counter buttons
        ProjectOverviewContributorsButton.onClick.AddListener(OnContributorsClicked);
        ProjectOverviewMeasurementButtons.onClick.AddListener(OnMeasurementsClicked);
        ProjectOverviewPhotosButton.onClick.AddListener(OnPhotosClicked);
        ProjectOverviewCallViaAppButton.onClick.AddListener(OnCallClicked);
        ProjectOverviewFilesSharedButton.onClick.AddListener(OnSharedFilesClicked);
        ProjectOverviewGroupChatButton.onClick.AddListener(OnGroupChatClicked);
        ProjectOverviewModelsButton.onClick.AddListener(OnModelsClicked);

        // Listeners - Dot menu
        ProjectInfoButton.onClick.AddListener(OnProjectInfoClicked);
        ProjectRenameButton.onClick.AddListener(OnProjectRenameClick);
        ProjectArchiveButton.onClick.AddListener(OnProjectArchiveClicked);
        ProjectRestoreButton.onClick.AddListener(OnProjectRestoreClicked);

        // Listeners - MainButton
        ProjectActionButton.onClick.AddListener(OnActionClick);
        ProjectRequestCancelButton.onClick.AddListener(OnCancelRequestClick);

        // Listeners - Validation panel
        ProjectValidationPanelCloseButton.onClick.AddListener(CloseValidationClick);

        // Listeners - Info panel
        ProjectOverviewVisualButton.onClick.AddListener(OnVisualizeClick);
        // The view-document button opens the same shared files screen as the files counter button.
        ProjectViewDocumentButton.onClick.AddListener(OnSharedFilesClicked);
        ProjectOverviewButtonDotMenu.onValueChanged.AddListener(OnDotMenuClicked);

        // Hide skeleton
        ProjectOverviewProjectNameLabel.text = "";
        ProjectOverviewProjectProductCategoryNameLabel.text = "";

        // The listener is already attached, so switching the toggle off from on also hides
        // MenuPanel through OnDotMenuClicked.
        ProjectOverviewButtonDotMenu.isOn = false;
        YellowInfoPanel.SetActive(false);
        GreenInfoPanel.SetActive(false);
        ValidationPanel.SetActive(false);
        ActionPanel.SetActive(false);
        LockPanel.SetActive(false);
        BottomScrollDivider.SetActive(true);
        UpperScrollDivider.SetActive(false);

        // Loading is asynchronous; the screen is filled later in OnGotAllDataSuccess.
        GetAllRequiredInformation(_projectId);
    }

	public override void Exit()
	{
        Aldalix.UniTaskUtility.StopRun(_sm);
        base.Exit();
        _sharedFiles.Clear();
        ProjectOverviewCanvas.enabled = false;

        // Listeners - Top bar
        ProjectOverviewButtonBack.onClick.RemoveListener(OnButtonBackClicked);

        // Listeners - Counter buttons
        ProjectOverviewContributorsButton.onClick.RemoveListener(OnContributorsClicked);
        ProjectOverviewMeasurementButtons.onClick.RemoveListener(OnMeasurementsClicked);
        ProjectOverviewPhotosButton.onClick.RemoveListener(OnPhotosClicked);
        ProjectOverviewCallViaAppButton.onClick.RemoveListener(OnCallClicked);
        ProjectOverviewFilesSharedButton.onClick.RemoveListener(OnSharedFilesClicked);
        ProjectOverviewGroupChatButton.onClick.RemoveListener(OnGroupChatClicked);
        ProjectOverviewModelsButton.onClick.RemoveListener(OnModelsClicked);

        // Listeners - Dot menu
        ProjectInfoButton.onClick.RemoveListener(OnProjectInfoClicked);
        ProjectRenameButton.onClick.RemoveListener(OnProjectRenameClick);
        ProjectArchiveButton.onClick.RemoveListener(OnProjectArchiveClicked);
        ProjectRestoreButton.onClick.RemoveListener(OnProjectRestoreClicked);

        // Listeners - MainButton
        ProjectActionButton.onClick.RemoveListener(OnActionClick);
        ProjectRequestCancelButton.onClick.RemoveListener(OnCancelRequestClick);

        // Listeners - Validation panel
        ProjectValidationPanelCloseButton.onClick.RemoveListener(CloseValidationClick);

        // Listeners - Info panel
        ProjectOverviewVisualButton.onClick.RemoveListener(OnVisualizeClick);
        ProjectViewDocumentButton.onClick.RemoveListener(OnSharedFilesClicked);
        ProjectOverviewButtonDotMenu.onValueChanged.RemoveListener(OnDotMenuClicked);

        // The teardown below reverses each layout change that this visit's flags record.
        ProductCategoryIcon.ClearIcon();
        HideElements();
        if(_lockPanelShown)
            ShowLockPanel(false);
        if(_has3DModel)
            ShowVisualButton(false);
        if(_shownPanel)
            ShowInfoPanel(_shownPanel, false);
        if(_rectShiftedDown)
            ShiftRectDown(false);

        // HandleProduct moved the rows from index elementCount down by 220 per row. With models,
        // the count is 2 and the rows from index 2 return up by 440. With only a category, the
        // count is 1 and the rows from index 1 return up by 220.
        var elementCount = _showModels ? 2 : _showCategory ? 1 : 0;
        if (elementCount < 1)
            return;
        var height = _elementHeight * elementCount;
        MoveElements(true, height, elementCount);
    }

    /// <summary>
    /// Returns true unconditionally.
    /// </summary>
    public override bool Validate()
	{
		return true;
	}

    void OnButtonBackClicked() => _sm.Back();

    void OnDotMenuClicked( bool isOn) => MenuPanel.SetActive(isOn);
    
    /// <summary>
    /// Each navigation handler passes the project id as the only parameter.
    /// </summary>
    void OnMeasurementsClicked() => _sm.ChangeState(_sm.projectMeasurementsState, new System.Object[]{ _projectId});

    void OnContributorsClicked() => _sm.ChangeState(_sm.projectContributorsState, new System.Object[] { _projectId });

    void OnSharedFilesClicked() => _sm.ChangeState(_sm.projectFilesState, new System.Object[] { _projectId });
    
    void OnGroupChatClicked() => _sm.ChangeState(_sm.projectGroupChatState, new System.Object[] { _projectId });

    void OnPhotosClicked() => _sm.ChangeState(_sm.projectPhotosState, new System.Object[]{ _projectId});

    void OnCallClicked() => _sm.ChangeState(_sm.selectCallParticipantsState, new System.Object[]{ _projectId});

    /// <summary>
    /// Shared by the project and files fetches and by the archive and restore saves; any of these
    /// failures leaves the screen.
    /// </summary>
    private void OnGetFailure(string error) => _sm.Back();

    void OnModelsClicked() => _sm.ChangeState(_sm.projectModelsState, new System.Object[]{ _projectId});
    
    /// <summary>
    /// The visual button is shown only after the data has loaded, so Project is set when this runs.
    /// </summary>
    void OnVisualizeClick() => Project.Visualize(_sm, null);

    /// <summary>
    /// Customers validate the project and request a quote; every other user type goes to the
    /// salesperson quoting state.
    /// </summary>
    private void OnActionClick()
    {
        if(_sm.AuthManager.User.UserType == App.User.UserTypes.Customer)
            CustomerActionClickHandler();
        else
            SalespersonActionClickHandler();
    }

    private void CustomerActionClickHandler()
    {
        // On failure ValidateProject has already shown the validation panel and outline, so the
        // click only returns.
        if(!ValidateProject())
            return;
        
        Project.RequestQuote(_sm, OnQuoteRequested);
    }

    private void OnQuoteRequested()
    {
        ReloadView();
    }

    /// <summary>
    /// Uses the loaded Project.Id and not the id taken from the parameters.
    /// </summary>
    private void SalespersonActionClickHandler()
    {
        _sm.ChangeState(_sm.salespersonProcessQuotingState, new System.Object[] { Project.Id });
    }

    /// <summary>
    /// CancelRequest is passed as the popup's callback.
    /// </summary>
    private void OnCancelRequestClick() => _sm.Popup_ConfirmationPopup_TitleSubtitle.Display(true, false, "Cancel it", "Keep it", "Cancel quote request", "Are you sure you want to stop this process? We’ve already started reviewing your requirements and preparing your custom estimate.",CancelRequest);
    
    /// <summary>
    /// The activity is completed first; UpdateProject runs only after that save succeeds.
    /// </summary>
    private void CancelRequest() => CompleteRelatedActivity();

    /// <summary>
    /// Marks the project Complete and Cancelled. On success the screen reloads; on failure the
    /// state goes back.
    /// </summary>
    private void UpdateProject() 
    {
        Project.Status = App.ProjectStatus.Complete;
        Project.SubStatus = App.ProjectSubStatus.Cancelled;
        Project.AddOrUpdateDb(OnCancelRequest, OnCancelRequestFailed, null, true, false);
    }

    /// <summary>
    /// Fetches activities filtered by project, salesperson and company, starting from the cache.
    /// The first QUOTE_REQUEST activity for this project is marked completed and saved, and then
    /// UpdateProject runs. If none is found, the project is left unchanged and an error is shown.
    /// </summary>
    private void CompleteRelatedActivity()
    {
        _sm.StartCoroutine(new App.Activity().GetAllWithTask<App.Activity>(
            (List<App.Activity> activities) =>
            {
                // ProjectId is checked again on the client, on top of the query filter.
                var Activity = activities.FirstOrDefault(item => item.Type == App.ActivityTypes.QUOTE_REQUEST && item.ProjectId.Equals(Project.Id));
                if (Activity != null)
                {
                    Activity.IsCompleted = true;
                    Activity.AddOrUpdateDb(UpdateProject, null, null, true, false);
                }
                else
                {
                    var errorMessage = $"Could not mark the salesperson's activity as completed. Could not find any activity with the ProjectId which equals {Project.Id}";
                    Debug.LogError(errorMessage);
                    // No save follows in this branch, so the loading screen is hidden here.
                    App.AppManager.SetLoadingScreen(false, null, 0);
                    _sm.Popup_SuccessMessagePopup.Display(errorMessage, 3);
                }
            },
            null,
            new Dictionary<string, string> { { "ProjectId", Project.Id }, { "SalespersonId", _sm.AuthManager.User.AssociatedUserId}, { "CompanyId", _sm.AuthManager.User.CompanyId} },
            displayLoadingScreen: true,
            startFromCache: true
        ));
    }

    private void OnCancelRequest()
    {
        App.AppManager.SetLoadingScreen(false, null, 0);
        ReloadView();
    }

    private void OnCancelRequestFailed(string error)
    {
        App.AppManager.SetLoadingScreen(false, null, 0);
        _sm.Back();
    }

    /// <summary>
    /// Hides the validation panel and its outline and restores the bottom divider that
    /// ValidateProject hid.
    /// </summary>
    private void CloseValidationClick()
    {
        BottomScrollDivider.SetActive(true);
        ValidationPanel.SetActive(false);
        if(_outlineElement)
            _outlineElement.SetActive(false);
    }

    /// <summary>
    /// Also closes any open validation and the dot menu before showing the name popup, prefilled
    /// with the current name.
    /// </summary>
    private void OnProjectRenameClick()
    {
        CloseValidationClick();
        ProjectOverviewButtonDotMenu.isOn = false;
        _sm.Popup_ConfirmationPopup_TitleInput.Display(true, false, "Cancel", "Save", "Edit project’s name", Project.Name, null, null, RenameProject);
    }

    private void RenameProject(string newName)
    {
        // A name of only spaces trims to empty, so it is rejected and the popup opens again. A
        // valid name is stored untrimmed.
        if(string.IsNullOrEmpty(newName.Trim()))
        {
            _sm.Popup_ErrorMessagePopup.Display("The name can't be empty", 3);
            OnProjectRenameClick();
            return;
        }

        // The label is updated directly and the save has no callbacks, so the screen does not
        // reload after a rename.
        Project.Name = newName;
        ProjectOverviewProjectNameLabel.text = newName;
        Project.AddOrUpdateDb(null, null, null);
    }

    private void OnProjectInfoClicked() => _sm.ChangeState(_sm.projectInfoState, new System.Object[] { _projectId });

    private void OnProjectArchiveClicked()
    {
        ProjectOverviewButtonDotMenu.isOn = false;
        // After confirmation, in-progress signing requests are revoked before the project is
        // archived.
        _sm.Popup_ConfirmationPopup_Title_ColorsReverted.Display(true, false, "Cancel", "Archive", "<b>Archive project</b>\nAre you sure that you want to archive this project?", null, () => RevokeSigningRequests(ArchiveProject));
    }

    /// <summary>
    /// Archiving also marks the project Complete, clears its substatus and requester, and on
    /// success completes the quote request activity.
    /// </summary>
    private void ArchiveProject()
    {
        Project.IsArchived = true;
        Project.ArchivedById = _sm.AuthManager.User.Id;
        Project.SubStatus = App.ProjectSubStatus.None;
        Project.Status = App.ProjectStatus.Complete;
        Project.CurrentRequesterId = "";
        Project.AddOrUpdateDb(CompeteRelatedActivity, OnGetFailure, null, true, false);
    }

    /// <summary>
    /// Queues a revoke for each shared file whose signing is in progress. With none, onRevoke runs
    /// at once; otherwise it runs after all the queued revokes finish in parallel.
    /// </summary>
    private void RevokeSigningRequests(System.Action onRevoke)
    {
        bool any = false;
        foreach (var file in _sharedFiles)
        {
            if (file.Status == App.SharedFile.BoldSignStatus.InProgress)
            {
                any = true;
                Aldalix.UniTaskUtility.AddToList(App.BoldSignManager.instance.RevokeDocument(file.BoldSignDocumentId, "Project is Archived", file.SignatureRequesterEmail, null, null, true));
            }
        }

        if (!any)
        {
            onRevoke.Invoke();
            return;
        }

        Aldalix.UniTaskUtility.WaitAllInParallel(_sm, onRevoke).Forget();
    }

    /// <summary>
    /// Filters only by ProjectId and completes the first QUOTE_REQUEST activity. Every outcome,
    /// including a fetch error, ends in ReloadView.
    /// </summary>
    private void CompeteRelatedActivity()
    {
        _sm.StartCoroutine(new App.Activity().GetAllWithTask<App.Activity>((List<App.Activity> activities) =>
            {
                var Activity = activities.FirstOrDefault(item => item.Type == App.ActivityTypes.QUOTE_REQUEST);
                if (Activity != null)
                {
                    Activity.IsCompleted = true;
                    Activity.AddOrUpdateDb(ReloadView, null, null, true, false);
                }
                else
                {
                    ReloadView();                    
                }
            },
            (string error) =>
            {
                ReloadView();
            },
            new Dictionary<string, string> { { "ProjectId", Project.Id } },
            displayLoadingScreen: true,
            startFromCache: true
        ));
    }

    private void OnProjectRestoreClicked()
    {
        ProjectOverviewButtonDotMenu.isOn = false;
        _sm.Popup_ConfirmationPopup_Title.Display(true, false, "Cancel", "Restore", "<b>Restore project</b>\nAre you sure that you want to restore this project?", null, RestoreProject);
    }

    /// <summary>
    /// Only the archive fields are cleared; Status and SubStatus keep the values that archiving
    /// set.
    /// </summary>
    private void RestoreProject()
    {
        Project.IsArchived = false;
        Project.ArchivedById = string.Empty;
        Project.AddOrUpdateDb(ReloadView, OnGetFailure, null, true, false);
    }
    
    /// <summary>
    /// Turns the loading screen on and queues the project fetch and the files fetch.
    /// WaitAllInParallel runs OnGotAllDataSuccess once both queued tasks finish.
    /// </summary>
    private void GetAllRequiredInformation(string projectId)
    {
        App.AppManager.SetLoadingScreen(true, null, 0);
        var projectManager = new Project(projectId);
        var projectOverviewController = new App.SharedFile();
        Aldalix.UniTaskUtility.AddToList(projectManager.GetWithTask<Project>(OnGetProjectSuccess, OnGetFailure, false, false));
        Aldalix.UniTaskUtility.AddToList(projectOverviewController.GetAllWithTask<App.SharedFile>(OnGetFilesSuccess, OnGetFailure, new Dictionary<string, string> { { "ProjectId", projectId } }, null, true, false));
        Aldalix.UniTaskUtility.WaitAllInParallel(_sm, OnGotAllDataSuccess).Forget();
    }

    /// <summary>
    /// A null or empty result leaves the files counter hidden and _sharedFiles empty, since Enter
    /// cleared it.
    /// </summary>
    private void OnGetFilesSuccess(List<App.SharedFile> sharedFiles)
    {
        if(sharedFiles == null || sharedFiles.Count < 1)
            return;

        // Archived files are dropped before counting, so the counter shows only active files.
        _sharedFiles = sharedFiles.Where(file => !file.IsArchived).ToList();
        if(_sharedFiles.Count < 1)
            return;

        // Looks for an in-progress file where the user's email is a signer marked "Pending". The
        // inner and outer breaks stop both loops at the first match.
        foreach (var file in _sharedFiles)
        {
            if(file.Status == App.SharedFile.BoldSignStatus.InProgress)
            {
                foreach (var signer in file.Signers)
                {
                    if(signer.Key.Equals(_sm.AuthManager.User.Email) && signer.Value.Equals("Pending"))
                    {
                        _hasFileToSign = true;
                        break;
                    }
                }
                if(_hasFileToSign)
                    break;
            }
        }

        ProjectOverviewFilesCounter.transform.parent.gameObject.SetActive(true);
        ProjectOverviewFilesCounter.text = _sharedFiles.Count.ToString();
    }

    private void OnGetProjectSuccess(Project project) => Project = project;

    /// <summary>
    /// The order matters: HandleProduct sets _showModels, HandleMainButton sets _showActionPanel
    /// and may show the lock panel, and HandleScrollRectOffset then reads both of these.
    /// </summary>
    private void OnGotAllDataSuccess()
    {
        App.AppManager.SetLoadingScreen(false, null, 0);

        if(Project == null)
        {
            NoProjectHandler();
            return;
        }

        ProjectOverviewProjectNameLabel.text = Project.Name;
        HandleProduct(Project.Product);
        HandleCounters();
        HandleInfoPanel();
        HandleDotMenuPanel();
        HandleMainButton();
        HandleScrollRectOffset();
    }

    /// <summary>
    /// If neither the action panel nor the lock panel is shown, the scroll rect extends 200 units
    /// down into the empty space. Otherwise any earlier extension is removed.
    /// </summary>
    private void HandleScrollRectOffset()
    {
        if(_showActionPanel || _lockPanelShown)
        {
            if(_rectShiftedDown)
                ShiftRectDown(false);
            return;
        }

        ShiftRectDown(true);
    }

    /// <summary>
    /// Moves offsetMin.y by -200 or +200. This is not idempotent (two downward calls move it 400),
    /// so _rectShiftedDown records the state that Exit reverses.
    /// </summary>
    private void ShiftRectDown(bool down)
    {
        var height = down ? -_rectShiftedDownHeight : _rectShiftedDownHeight;
        var offset = ScrollPanelRect.offsetMin;
        offset.y += height;
        ScrollPanelRect.offsetMin = offset;
        _rectShiftedDown = down;
    }

    /// <summary>
    /// Both bottom panels are hidden first. Archived projects, non-contributors and projects with
    /// no call to action then get neither panel.
    /// </summary>
    private void HandleMainButton()
    {
        LockPanel.SetActive(false);
        ActionPanel.SetActive(false);
        _showActionPanel = false;

        if (Project.IsArchived || !Project.Contributors.Contains(_sm.AuthManager.User.Id))
            return;

        if (Project.ProjectCta == App.ProjectCTA.NoCallToAction)
            return;

        if (_sm.AuthManager.User.UserType == App.User.UserTypes.Customer)
            CustomerActionPanelHandler();
        else
            SalespersonActionHandler();
    }

    /// <summary>
    /// Salespeople get the action panel only for projects with a quote requested.
    /// </summary>
    private void SalespersonActionHandler()
    {
        // If the action button for the salesperson should be available in a status other than QuoteRequested, modify it here.
        if (Project.Status != App.ProjectStatus.QuoteRequested)
        {
            return;
        }

        ActionPanel.SetActive(true);
        _showActionPanel = true;
        ProjectOverviewActionLabel.text = Project.ProjectCta.ToSalesProjectLabel();
    }

    /// <summary>
    /// With a quote requested, only the requesting customer sees the lock panel; other customers
    /// see nothing. Otherwise an editable project shows the action panel.
    /// </summary>
    private void CustomerActionPanelHandler()
    {
        if (Project.Status == App.ProjectStatus.QuoteRequested)
        {
            if (Project.CurrentRequesterId.Equals(_sm.AuthManager.User.Id))
                ShowLockPanel(true);
        }
        else if (Project.IsEditable)
        {
            ActionPanel.SetActive(true);
            _showActionPanel = true;
            ProjectOverviewActionLabel.text = Project.ProjectCta.ToCustomerProjectLabel();
        }
    }

    /// <summary>
    /// A product with models shifts the rows from index 2 down by 440; a product without models
    /// shifts the rows from index 1 down by 220. A 3D model then moves every row down another 220,
    /// so with both, rows 0 and 1 move down 220 and rows from index 2 move down 660.
    /// </summary>
    private void HandleProduct(App.Product product)
    {
        if(product == null)
        {
            _showCategory = false;
            return;
        }

        ProjectOverviewProjectProductCategoryNameLabel.text = Project.Product.Name;
        ProductCategoryPanel.SetActive(true);
        _showCategory = true;
        IconHandler(product.Icon);
        
        (_showModels, _has3DModel) = ProductModelsHandler(product);
        ProjectOverviewModelsButton.gameObject.SetActive(_showModels);
        var elementCount = _showModels ? 2 : 1;
        var height = _elementHeight * elementCount;
        MoveElements(false, height, elementCount);
        if(_has3DModel)
            ShowVisualButton(true);
    }

    /// <summary>
    /// The checks run in priority order (read-only, archived, file to sign), so at most one panel
    /// is shown and _shownPanel holds it.
    /// </summary>
    private void HandleInfoPanel()
    {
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

        if(_hasFileToSign)
        {
            ShowInfoPanel(GreenInfoPanel, true);
            return;
        }
    }

    /// <summary>
    /// A null icon uses the default image; otherwise the icon loads from its storage paths.
    /// </summary>
    private void IconHandler(App.ProductIcon icon)
    {
        if(icon == null) {
            ProductCategoryIcon.SetDefaultIcon();
            return;
        }

        ProductCategoryIcon.SetIcon(icon.GetFirebaseStoragePath(), icon.GetLocalStoragePath(), icon.FileDisplayName);
    }

    /// <summary>
    /// The model label shows the preferred model's name, or Undecided when the project marks it so,
    /// or Not Selected. A 3D model counts as present when any model has a non-null FileName.
    /// </summary>
    private (bool, bool) ProductModelsHandler(App.Product product)
    {
        if(product.Models == null || product.Models.Count < 1)
            return (false, false);

        ProjectOverviewModelName.transform.parent.gameObject.SetActive(true);
        ProjectOverviewModelName.text = Project.PreferredModel != null ? Project.PreferredModel.ModelName : Project.IsPreferredModelUndecided ? UndecidedLabel : NotSelectedLabel;
        bool has3DModel = product.Models.Any(m => m.FileName != null);
        return (true, has3DModel);
    }

    /// <summary>
    /// HideElements in Exit hides the counters, so each counter is shown only when its count is
    /// above zero.
    /// </summary>
    private void HandleCounters()
    {
        if(Project.Measurements.Count > 0)
        {
            ProjectOverviewMeasurementsCounter.text = Project.Measurements.Count.ToString();
            ProjectOverviewMeasurementsCounter.transform.parent.gameObject.SetActive(true);
        }

        if(Project.Contributors.Count > 0)
        {
            ProjectOverviewContributorsCounter.text = Project.Contributors.Count.ToString();
            ProjectOverviewContributorsCounter.transform.parent.gameObject.SetActive(true);
        }

        if(Project.Photos.Count > 0)
        {
            ProjectOverviewPhotosCounter.text = Project.Photos.Count.ToString();
            ProjectOverviewPhotosCounter.transform.parent.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Archive and Restore are shown in turn by archive state. Rename and Archive work only for
    /// contributors of non-archived projects, and Restore only for contributors of archived ones.
    /// </summary>
    private void HandleDotMenuPanel()
    {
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

    /// <summary>
    /// Hides everything that the data handlers may have shown, returning the screen to its empty
    /// look.
    /// </summary>
    private void HideElements()
    {
        ProjectOverviewFilesCounter.transform.parent.gameObject.SetActive(false);
        ProjectOverviewMeasurementsCounter.transform.parent.gameObject.SetActive(false);
        ProjectOverviewPhotosCounter.transform.parent.gameObject.SetActive(false);
        ProjectOverviewContributorsCounter.transform.parent.gameObject.SetActive(false);
        ProjectOverviewModelsButton.gameObject.SetActive(false);
        ProductCategoryPanel.SetActive(false);
        CloseValidationClick();
    }

    /// <summary>
    /// Adds the height to each row's y from startFrom onward, or subtracts it when up is false. For
    /// example, MoveElements(false, 440, 2) lowers rows 2 onward by 440.
    /// </summary>
    private void MoveElements(bool up, float height, int startFrom = 0)
    {
        var h = up ? height : -height;
        for (int i = startFrom; i < MoveableObjects.Length; i++)
        {
            var pos = MoveableObjects[i].anchoredPosition;
            pos.y += h;
            MoveableObjects[i].anchoredPosition = pos;
        }
    }

    /// <summary>
    /// Showing the button moves all rows down 220 to make room for it; hiding it moves them back
    /// up.
    /// </summary>
    private void ShowVisualButton(bool show)
    {
        MoveElements(!show, _elementHeight, 0);
        ProjectOverviewVisualButton.gameObject.SetActive(show);
    }

    /// <summary>
    /// Raises the scroll rect's bottom edge by 330 while the lock panel is shown, and lowers it
    /// back by 330 when hidden.
    /// </summary>
    private void ShowLockPanel(bool show)
    {
        LockPanel.SetActive(show);
        var height = show ? _infoLockPanelHeight : -_infoLockPanelHeight;
        var offset = ScrollPanelRect.offsetMin;
        offset.y += height;
        ScrollPanelRect.offsetMin = offset;
        _lockPanelShown = show;
    }

    /// <summary>
    /// Lowers the scroll rect's top edge by 300 while an info panel is shown and shows the upper
    /// divider; hiding reverses both.
    /// </summary>
    private void ShowInfoPanel(GameObject panel, bool show)
    {
        var height = show ? -_infoPanelHeight : _infoPanelHeight;
        var offset = ScrollPanelRect.offsetMax;
        offset.y += height;
        ScrollPanelRect.offsetMax = offset;
        panel.SetActive(show);
        UpperScrollDivider.SetActive(show);
        _shownPanel = show ? panel : null;
    }

    /// <summary>
    /// Measurements are checked first, then the preferred model; a model label reading Undecided
    /// passes. Only the first failure is shown, with its outline.
    /// </summary>
    private bool ValidateProject()
    {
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
    
    /// <summary>
    /// Reached when both fetches finished but no project was set; shows an error and leaves the
    /// screen.
    /// </summary>
    private void NoProjectHandler()
    {
        var errorMessage = "Could not find the specified project";
        _sm.Popup_ErrorMessagePopup.Display(errorMessage, 3);
        Debug.LogError(errorMessage);
        _sm.Back();
    }

    /// <summary>
    /// Rebuilds the screen from fresh data: Exit reverses this visit's layout, then Enter reads the
    /// id again and reloads.
    /// </summary>
    private void ReloadView()
    {
        Exit();
        Enter();
    }
}
