/*
 * Runs the customer home screen as one state of the app's state machine. Enter shows the home
 * canvas, wires the button and countdown handlers, and starts a chain of coroutines: salesperson,
 * then the user's first project, then the user's calls, and finally the company and a
 * pending-signature lookup. The chain ends by hiding the loading screen and calling Display, which
 * maps the loaded fields onto the UI. Exit removes the handlers and stops listening to the current
 * call. A static call-request listener, registered once, raises incoming-call prompts that either
 * create a call record and switch to the call state or mark the request dismissed.
 */
using App;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Aldalix;
using Aldalix.FiniteStateMachine;

/// <summary>
/// State whose loaded data (_salesperson, _project, _currCall, _company) is filled by the Enter
/// chain and read by Display and the button handlers.
/// </summary>
public class CustomerHomeState : CustomerMainState
{
    private AppStateMachine _sm;
    /// <summary>
    /// Static, so the listener and its flag outlive each entry into this state. Enter registers
    /// only while the flag is false.
    /// </summary>
    static public readonly CallRequest CallRequestListener = new CallRequest();
    static public bool HasRegisteredForCallRequest = false;

    /// <summary>
    /// Static cache marker: a later Enter with the same salesperson and avatar id skips GetIcons,
    /// including the company logo step.
    /// </summary>
    static public bool IconsSet = false;
    static public string LoadedAvatarKey = string.Empty;

    private Project _project = new();
    private Call _currCall = new();
    private User _salesperson = new();
    private Company _company = new();
    /// <summary>
    /// Stays empty when no project awaits a signature. It is set by OnGetPendingSignatureResult and
    /// cleared in Exit.
    /// </summary>
    private string _projectIdWithPendingSignature = string.Empty;

    // Scroll positions for the home scroll rect when the pending-signature panel is shown/hidden.
    private const float NormalScrollPos  = 240f;
    /// <summary>
    /// Used as the negated top offset of the scroll rect. offsetMax.y becomes -240 or -530, which
    /// moves the scroll area's top 290 units lower to make room for the panel.
    /// </summary>
    private const float LoweredScrollPos = 530f;

    public CustomerHomeState(AppStateMachine stateMachine) : base("CustomerHomeState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        // The loading screen stays up until the chain reaches OnLoadAll or one of the fail
        // callbacks.
        AppManager.SetLoadingScreen(true);
        _sm.CustomerViewsHome_Canvas.enabled = true;
        _sm.CustomerViewsMain_Image_HomeUnselected.enabled = false;
        _sm.CustomerViewsMain_Canvas_HomeSelected.enabled = true;

        // Both panels stay hidden until the company callback picks one based on ShowCalls.
        _sm.CustomerViewsHome_Canvas_Calls_Panel.SetActive(false);
        _sm.CustomerViewsHome_Canvas_Projects_Panel.SetActive(false);

        ShowPendingSignaturePanel(false);

        // Exit removes every listener added here. Adding one without a matching removal would
        // stack a duplicate handler on each entry.
        _sm.CustomerViewsHome_Button_CreateFirstProject.onClick.AddListener(OnFirstProjectButtonClicked);
        _sm.CustomerViewsHome_Button_Settings.onClick.AddListener(OnButtonSettingsClicked);
        _sm.CustomerViewsHome_Button_Project.onClick.AddListener(OnProjectButtonClicked);
        _sm.CustomerViewsHome_Canvas_Button_CallExists_CancelCall.onClick.AddListener(OnButtonCancelCallClicked);
        _sm.CustomerViewsHome_Button_AllProjects.onClick.AddListener(OnButtonSeeAllProjectsClicked);
        _sm.CustomerViewsHome_Canvas_Button_CallExists_Reschedule.onClick.AddListener(OnButtonRescheduleClicked);
        _sm.CustomerViewsHome_Button_ScheduleCall.onClick.AddListener(OnButtonScheduleCallClicked);
        _sm.CustomerViewsHome_Canvas_Panel_CallExists_JoinNowButton.GetComponent<Button>().onClick.AddListener(OnButtonJoinNowClicked);
        _sm.CustomerViewsHome_Countdown.ReachedTargetDateTime.AddListener(CountdownReachedTargetDateTime);
        _sm.CustomerViewsHome_Canvas_Button_Measure.onClick.AddListener(OnButtonMeasureClicked);
        _sm.CustomerViewsHome_Button_ViewDocumentButton.onClick.AddListener(OnButtonViewDocumentClicked);

        if (!HasRegisteredForCallRequest)
        {
            HasRegisteredForCallRequest = true;
            // The CalleeId filter limits updates to requests addressed to the signed-in user.
            CallRequestListener.GetAndListenForIndividualUpdates(OnCallRequestFound, OnCallRequestRemoved, 
                new Dictionary<string, string>() { { "CalleeId", _sm.AuthManager.User.Id } });
        }

        _sm.FirebaseCloudMessagingManager.UpdateBadge();
        _sm.CustomerViewsHome_Scrollbar.value = 1f;

        // The salesperson is looked up by AssociatedUserId with getFromDb false and createIfNull
        // false, so an absent record comes back as null.
        User user = new User(id: _sm.AuthManager.User.AssociatedUserId);
        _sm.StartCoroutine(user.GetWithTask(

            onGetCallback: (user) => {

                // A null salesperson only shows an error. The chain goes on with _salesperson
                // null, which Display and GetIcons guard against.
                if (user == null)
                {
                    string message = "Could not find salesperson";

                    _sm.Popup_ErrorMessagePopup.Display(message);
                    Debug.LogError(message);
                }

                _salesperson = user;

                Project project = new();
                // Projects are queried by CreatorId equal to the user id.
                _sm.StartCoroutine(project.GetAllWithTask(

                    onGetCallback: (projects) => {

                        // Only the first project is kept. An empty list gives null, and Display
                        // then shows the create-first-project canvas.
                        _project = projects.FirstOrDefault();

                        Call call = new();
                        _sm.StartCoroutine(call.GetAllWithTask(

                            onGetCallback: (calls) => {

                                Company userCompany = new Company(_sm.AuthManager.User.CompanyId);
                                // The company request runs alongside the call handling below. Its
                                // callback sets the panels and icons whenever it finishes,
                                // independent of Display.
                                _sm.StartCoroutine(userCompany.GetWithTask(

                                    onGetCallback: (company) => {

                                        _company = company;
                                        _sm.CustomerViewsHome_Canvas_Calls_Panel.SetActive(_company.ShowCalls);
                                        _sm.CustomerViewsHome_Canvas_Projects_Panel.SetActive(!_company.ShowCalls);
                                        GetIcons();
                                    },
                                    capAttempts: 3
                                ));

                                // Reset before the scan so that a list with no usable call leaves
                                // it null.
                                _currCall = null;

                                // Find first non-expired call
                                foreach (Call c in calls)
                                {
                                    // Takes the first non-null, non-expired call in list order.
                                    // For example, with [expired, upcomingA, upcomingB] the choice
                                    // is upcomingA.
                                    if (c != null && !c.HasExpired(_sm.AuthManager.User))
                                    {
                                        _currCall = c;
                                        break;
                                    }
                                }

                                // With no call, no update listener is started, and the flow goes
                                // straight to the signature check that ends loading.
                                if (_currCall == null)
                                {
                                    CheckPendingSignature();
                                    return;
                                }

                                // Keeps _currCall replaced by live updates and nulls it on
                                // failure. These callbacks do not call Display, so the UI picks up
                                // changes on the next Display.
                                _currCall.GetAndListenForUpdates(

                                    onGetCallback: (call) => {

                                        _currCall = call;
                                    },

                                    onFailCallback: (error) => {

                                        _currCall = null;
                                    }
                                );

                                CheckPendingSignature();
                            },

                            onFailCallback: (error) => {

                                // The fail paths skip the pending-signature check and show
                                // whatever has been loaded so far.
                                AppManager.SetLoadingScreen(false);
                                Display();
                            },

                            queryParams: new() { { "CallerId", _sm.AuthManager.User.Id } },
                            sorting: null,
                            cache: true,
                            capAttempts: 3
                        ));
                    },

                    onFailCallback: (error) => {

                        AppManager.SetLoadingScreen(false);
                        Display();
                    },

                    userId: _sm.AuthManager.User.Id,
                    attribute: "CreatorId"
                ));

            },

            onFailCallback: (error) => { 

                AppManager.SetLoadingScreen(false);
                Display();
            },

            createIfNull: false,
            getFromDb: false,
            cache: true
        ));
    }

    public override void Exit()
    {
        UniTaskUtility.StopRun(_sm);
        base.Exit();

        _sm.CustomerViewsHome_Canvas.enabled = false;
        _sm.CustomerViewsMain_Image_HomeUnselected.enabled = true;
        _sm.CustomerViewsMain_Canvas_HomeSelected.enabled = false;
        _sm.CustomerViewsHome_Button_Settings.onClick.RemoveListener(OnButtonSettingsClicked);
        _sm.CustomerViewsHome_Button_Project.onClick.RemoveListener(OnProjectButtonClicked);
        _sm.CustomerViewsHome_Canvas_Button_CallExists_CancelCall.onClick.RemoveListener(OnButtonCancelCallClicked);
        _sm.CustomerViewsHome_Button_AllProjects.onClick.RemoveListener(OnButtonSeeAllProjectsClicked);
        _sm.CustomerViewsHome_Canvas_Button_CallExists_Reschedule.onClick.RemoveListener(OnButtonRescheduleClicked);
        _sm.CustomerViewsHome_Button_ScheduleCall.onClick.RemoveListener(OnButtonScheduleCallClicked);
        _sm.CustomerViewsHome_Canvas_Panel_CallExists_JoinNowButton.GetComponent<Button>().onClick.RemoveListener(OnButtonJoinNowClicked);
        _sm.CustomerViewsHome_Countdown.ReachedTargetDateTime.RemoveListener(CountdownReachedTargetDateTime);
        _sm.CustomerViewsHome_Button_CreateFirstProject.onClick.RemoveListener(OnFirstProjectButtonClicked);
        _sm.CustomerViewsHome_Canvas_Button_Measure.onClick.RemoveListener(OnButtonMeasureClicked);
        _sm.CustomerViewsHome_Button_ViewDocumentButton.onClick.RemoveListener(OnButtonViewDocumentClicked);

        // Null-conditional because no call may have been found, or the update listener may have
        // nulled it.
        _currCall?.StopListening();
        ShowPendingSignaturePanel(false);

        // Cleared so the next entry cannot navigate with a stale project id.
        _projectIdWithPendingSignature = string.Empty;
    }

    public override bool Validate()
    {
        return true;
    }

    public override void Display()
    {
        base.Display();

        // The date text is empty when there is no current call.
        _sm.CustomerViewsHome_Text_Date.text = _currCall != null ? _currCall.GetScheduledDateTimeFormattedFigures(_sm.AuthManager.User) : "";

        // Exactly one of the two project canvases is active at a time.
        _sm.CustomerViewsHome_Canvas_CreateFirstProject.SetActive(_project == null);
        _sm.CustomerViewsHome_Canvas_ShowLastEditedProject.SetActive(_project != null);
        _sm.CustomerViewsHome_Text_LastEditedProject.text = _project != null ? _project.Name : "";
        _sm.CustomerViewsHome_Text_CustomerName.text = _sm.AuthManager.User != null ? "Hello, <b>" + _sm.AuthManager.User.FirstName + "</b>!" : "Hello!";
        _sm.CustomerViewsHome_Text_SalespersonName.text = _salesperson != null ? _salesperson.FullName : "";
        // The other three salesperson labels copy this text, so they also read "" when the
        // salesperson is null.
        _sm.CustomerViewsHome_SalesName.text = _sm.CustomerViewsHome_Text_SalespersonName.text;
        _sm.CustomerViewsHome_SalesNameJoin.text = _sm.CustomerViewsHome_Text_SalespersonName.text;
        _sm.CustomerViewsHome_SalesNameProject.text = _sm.CustomerViewsHome_Text_SalespersonName.text;

        _sm.CustomerViewsHome_Canvas_Panel_CallExists.SetActive(_currCall != null);
        _sm.CustomerViewsHome_Canvas_Panel_ScheduleCall.SetActive(_currCall == null);

        // CanJoin splits the call panel: the join button shows when the call is joinable, while
        // the countdown, cancel and reschedule controls show only when it is not.
        _sm.CustomerViewsHome_Canvas_Panel_CallExists_JoinNowButton.gameObject.SetActive(_currCall != null && _currCall.CanJoin(_sm.AuthManager.User));
        _sm.CustomerViewsHome_Canvas_Panel_CallExists_Countdown.gameObject.SetActive(_currCall != null && !_currCall.CanJoin(_sm.AuthManager.User));
        
        _sm.CustomerViewsHome_Canvas_Button_CallExists_CancelCall.gameObject.SetActive(_currCall != null && !_currCall.CanJoin(_sm.AuthManager.User));
        _sm.CustomerViewsHome_Canvas_Button_CallExists_Reschedule.gameObject.SetActive(_currCall != null && !_currCall.CanJoin(_sm.AuthManager.User));

        if (_currCall != null && !_currCall.CanJoin(_sm.AuthManager.User))
        {
            // The countdown targets CanBeginDateTime converted to the user's local time. When it
            // fires, CountdownReachedTargetDateTime calls Display again, and if CanJoin is true by
            // then the join button replaces the countdown.
            _sm.CustomerViewsHome_Countdown.ShowAndUpdateCountdown(DateTimeUtility.ToLocalTime(_currCall.CanBeginDateTime, _sm.AuthManager.User));
            _sm.CustomerViewsHome_Canvas_Panel_SalesPerson_Small.SetActive(true);
        }
        else
        {
            _sm.CustomerViewsHome_Countdown.HideCountdown();
            _sm.CustomerViewsHome_Canvas_Panel_SalesPerson_Small.SetActive(false);
        }
        // Each Display checks push permission, and the notification popup opens whenever it is not
        // granted.
        _sm.PermissionManager.CheckPushNotificationsPermissions(CheckNotificationsGranted);
    }

    public override void Clear()
    {
        base.Clear();

        // Nulls the loaded data. Display treats each null as "nothing loaded".
        _salesperson = null;
        _project = null;
        _currCall = null;
    }

    private void CheckNotificationsGranted(bool granted)
    {
        if (granted)
        {
            return;
        }
        _sm.NotificationPopup.Open();
    }

    /// <summary>
    /// Hooked to the countdown's ReachedTargetDateTime in Enter and removed in Exit.
    /// </summary>
    public void CountdownReachedTargetDateTime()
    {
        Display();
    }

    private void OnButtonJoinNowClicked()
    {
        // The online check comes first, then camera and microphone permissions. A permission
        // failure passes null, so no call request is dismissed.
        _sm.AppManager.ExecuteIfOnline(() =>
        {
            _sm.PermissionManager.CheckCallPermissions(
                onSuccess: JoinCall,
                onFail: () => OnPermissionsFailed(null)
            );
        });

    }

    private void JoinCall()
    {
        // Screen sharing and broadcasting are checked before the call itself. Each check stops
        // with a message.
        if (CallState.isScreenShareInitiator)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while sharing your screen");
            return;
        }

        if (IOSBroadcastBridge.CheckIfScreenIsCaptured())
        {
            _sm.GotIt_Popup.Open("Broadcasting detected. Can't execute action while broadcasting. Please stop it using iOS Control Center.");
            return;
        }

        if (!IsCallValid())
        {
            return;
        }

        // Enters the call state with the current call's id.
        _sm.ChangeState(_sm.callState, _currCall.Id, true);
    }

    private void OnButtonSettingsClicked()
    {
        if (CallState.isScreenShareInitiator)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while sharing your screen");
            return;
        }

        _sm.ChangeState(_sm.customerSettingsState);
    }

    private void OnFirstProjectButtonClicked()
    {
        _sm.ChangeState(_sm.customerProductsListState);
    }

    private void OnProjectButtonClicked()
    {
        // With no project, falls back to the products list, the same target as the
        // create-first-project button.
        if (_project == null)
        {
            _sm.ChangeState(_sm.customerProductsListState);
            return;
        }

        _sm.ChangeState(_sm.customerProjectInfo, _project.Id);
    }

    private void OnButtonSeeAllProjectsClicked()
    {
        _sm.ChangeState(_sm.customerProjectsState);
    }

    private void OnButtonCancelCallClicked()
    {
        if (CallState.isScreenShareInitiator)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while sharing your screen");
            return;
        }

        // Confirming the popup runs DeleteCall. The salesperson name and the call's scheduled time
        // fill the popup.
        _sm.Popup_ConfirmationPopup_TitleSubtitleDatetime.Display(false, false, "Cancel call", "Don't do it", "Are you sure that you want to cancel this call?", 
            _salesperson.FullName, _currCall.ScheduledDateTime, _currCall.ScheduledDateTime, _sm.AuthManager.User,
            OnButtonConfirmCancelCallClicked);
    }

    private void OnButtonRescheduleClicked()
    {
        if (CallState.isScreenShareInitiator)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while sharing your screen");
            return;
        }

        // Passes the current call so the schedule state works on it. The schedule button below
        // passes none.
        _sm.ChangeState(_sm.customerScheduleState, _currCall); 
    }

    private void OnButtonScheduleCallClicked()
    {
        if (CallState.isScreenShareInitiator)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while sharing your screen");
            return;
        }

        _sm.ChangeState(_sm.customerScheduleState); 
    }

    private void OnButtonConfirmCancelCallClicked()
    {
        DeleteCall();
    }

    private void OnButtonViewDocumentClicked()
    {
        // A blank id hides the panel instead of navigating.
        if (string.IsNullOrWhiteSpace(_projectIdWithPendingSignature))
        {
            ShowPendingSignaturePanel(false);
            return;
        }


        _sm.ChangeState(_sm.projectFilesState, _projectIdWithPendingSignature);
    }

    private void GetIcons()
    {
        // The key joins the salesperson id and avatar id, for example "s1_a9". With a null
        // salesperson or avatar, the missing parts become empty, giving "_" or "s1_".
        string avatarKey = _salesperson?.Id + "_" + _salesperson?.AvatarIcon?.Id;

        // Returning here also skips the company logo step below.
        if (IconsSet && LoadedAvatarKey == avatarKey)
        {
            return;
        }
        // Stored before the download starts, so the download callbacks can tell whether they are
        // still current.
        LoadedAvatarKey = avatarKey;

        if (_salesperson?.AvatarIcon != null)
        {
            AvatarIcon icon = _salesperson.AvatarIcon;

            // Cleared before downloading so the previous avatar does not linger while loading.
            _sm.CustomerViewsHome_SalesPersonAvatar.ClearIcon();
            _sm.CustomerViewsHome_SalesPersonCallAvatar.ClearIcon();
            _sm.CustomerViewsHome_SalesPersonCallAvatarJoin.ClearIcon();
            _sm.CustomerViewsHome_SalesPersonProjectAvatar.ClearIcon();

            _sm.StartCoroutine(_sm.StorageManager.Download(
                icon.GetFirebaseStoragePath(),
                icon.GetLocalStoragePath(),
                icon.FileDisplayName,
                onDownloadCallback: filePath => OnAvatarFileDownloaded(avatarKey, filePath),
                onFailCallback: error => OnAvatarTextureReady(avatarKey, null),
                onUpdateCallback: (fileName, progress) => OnAvatarDownloading(avatarKey, progress)
            ));
        }
        else
        {
            _sm.CustomerViewsHome_SalesPersonAvatar.SetDefaultIcon();
            _sm.CustomerViewsHome_SalesPersonCallAvatar.SetDefaultIcon();
            _sm.CustomerViewsHome_SalesPersonCallAvatarJoin.SetDefaultIcon();
            _sm.CustomerViewsHome_SalesPersonProjectAvatar.SetDefaultIcon();
        }

        // The company logo is set through the logo component's own SetIcon and does not use the
        // avatar key.
        if (_company?.Icon != null)
        {
            _sm.CustomerViewsHome_CompanyLogo.SetIcon(
                _company.Icon.GetFirebaseStoragePath(),
                _company.Icon.GetLocalStoragePath(),
                _company.Icon.FileDisplayName
            );
        }
        else
        {
            _sm.CustomerViewsHome_CompanyLogo.SetDefaultIcon();
        }

        IconsSet = true;
    }

    private void OnAvatarDownloading(string avatarKey, float progress)
    {
        // Progress from a superseded download, whose key no longer matches, is ignored.
        if (avatarKey != LoadedAvatarKey)
        {
            return;
        }

        _sm.CustomerViewsHome_SalesPersonAvatar.ShowLoading(progress);
        _sm.CustomerViewsHome_SalesPersonCallAvatar.ShowLoading(progress);
        _sm.CustomerViewsHome_SalesPersonCallAvatarJoin.ShowLoading(progress);
        _sm.CustomerViewsHome_SalesPersonProjectAvatar.ShowLoading(progress);
    }

    private void OnAvatarFileDownloaded(string avatarKey, string filePath)
    {
        // Only a success callback is passed here.
        _sm.StartCoroutine(SystemUtility.LoadTextureFromFileNonReadable(
            filePath,
            onSuccess: texture => OnAvatarTextureReady(avatarKey, texture)
        ));
    }

    private void OnAvatarTextureReady(string avatarKey, Texture2D texture)
    {
        // Drops a texture that arrives after a newer avatar key has been set.
        if (avatarKey != LoadedAvatarKey)
        {
            return;
        }

        if (!texture)
        {
            // Clearing the key on a missing texture makes the next GetIcons retry instead of
            // returning early.
            LoadedAvatarKey = string.Empty;
        }

        // Falls back to the storage manager's default icon.
        SetAvatarIcons(texture ? texture : _sm.StorageManager.DefaultIcon);
    }

    private void SetAvatarIcons(Texture icon)
    {
        _sm.CustomerViewsHome_SalesPersonAvatar.SetTexture(icon);
        _sm.CustomerViewsHome_SalesPersonCallAvatar.SetTexture(icon);
        _sm.CustomerViewsHome_SalesPersonCallAvatarJoin.SetTexture(icon);
        _sm.CustomerViewsHome_SalesPersonProjectAvatar.SetTexture(icon);
    }

    // -------------- Pending signature --------------

    private void CheckPendingSignature()
    {
        // Asks the server for a project awaiting this user's signature. Both the success and error
        // paths end in OnLoadAll.
        _sm.FirebaseFunctionsManager.GetPendingSignatureProjectId(
            _sm.AuthManager.User.Id,
            onSuccess: OnGetPendingSignatureResult,
            onFail: OnGetErrorPendingSignature
        );
    }

    private void OnGetPendingSignatureResult(string projectId)
    {
        // The home screen is displayed first, and the panel is then shown on top when an id
        // exists.
        OnLoadAll();

        // A blank or whitespace id means no signature is pending.
        if (string.IsNullOrWhiteSpace(projectId))
        {
            return;
        }

        _projectIdWithPendingSignature = projectId;
        ShowPendingSignaturePanel(true);
    }

    private void OnGetErrorPendingSignature(string error)
    {
        Debug.LogError(error);
        OnLoadAll(); // Still load home so the screen doesn't stay stuck.
    }

    private void ShowPendingSignaturePanel(bool show)
    {
        float y = show ? LoweredScrollPos : NormalScrollPos;
        // Only the top offset changes. The x value is kept from the current offsetMax.
        Vector2 offset = new Vector2(_sm.CustomerViewsHome_Scroll_RectTransform.offsetMax.x, -y);
        _sm.CustomerViewsHome_Scroll_RectTransform.offsetMax = offset;
        _sm.CustomerViewsHome_GameObject_PendingSignaturePanel.SetActive(show);
    }

    private void OnLoadAll()
    {
        AppManager.SetLoadingScreen(false);
        Display();
    }

    private void DeleteCall()
    {
        if (!IsCallValid())
        {
            return;
        }

        // The call is deleted first. Its related activity is then queried by salesperson id and
        // call id, and the first match is deleted.
        _currCall.DeleteFromDb();

        Activity activity = new();
        _sm.StartCoroutine(activity.GetAllWithTask(
            onGetCallback: (activities) => {
                
                Activity relatedActivity = activities.FirstOrDefault();
                if (relatedActivity == null)
                {
                    string message = "Could not find associated activity when deleting the call";

                    Debug.LogError(message);
                    _sm.Popup_ErrorMessagePopup.Display(message);
                    return;
                }

                relatedActivity.DeleteFromDb();
            }, 
            queryParams: new() { { "SalespersonId", _sm.AuthManager.User.AssociatedUserId }, { "CallId", _currCall.Id } }
        ));
        // Nulled right away so the Display below shows the schedule panel without waiting for the
        // activity deletion.
        _currCall = null;

        Display();
    }

    private bool IsCallValid()
    {
        // The shared guard for join and delete. It logs the error and shows a popup when no call
        // is loaded.
        if (_currCall == null)
        {
            string message = "Could not find the call";
            
            Debug.LogError(message);
            _sm.Popup_ErrorMessagePopup.Display(message);
            return false;
        }

        return true;
    }

    private void OnCallRequestRemoved(CallRequest callRequest)
    {
        // Any removed request closes the incoming-call popup, whichever request it was showing.
        _sm.Popup_ConfirmationPopup_TitleCall.Close();        
    }

    private void OnCallRequestFound(CallRequest callRequest)
    {
        // Requests already dismissed or accepted raise no prompt, for example when updates arrive
        // after handling.
        if (callRequest.Dismissed || callRequest.Accepted)
        {
            return;
        }   

        _sm.Popup_ConfirmationPopup_TitleCall.Display(
            dismissButtonCapitalize: false,
            acceptButtonCapitalize: false,
            cancelButtonText: "Dismiss",
            confirmButtonText: "Accept",
            callerName: callRequest.CallerFullName,
            
            onCancelButtonPress: () => DismissCall(callRequest),

            onConfirmButtonPress: () => _sm.AppManager.ExecuteIfOnline(() =>
            {
                _sm.PermissionManager.CheckCallPermissions(
                    onSuccess: () => AcceptCall(callRequest),
                    onFail: () => OnPermissionsFailed(callRequest)
                );
            })
        );
    }
    
    private void AcceptCall(CallRequest callRequest)
    {
        // Broadcasting blocks acceptance unless the user is already screen sharing, and the
        // request is then marked dismissed.
        if (IOSBroadcastBridge.CheckIfScreenIsCaptured() && !CallState.IsScreensharing)
        {
            _sm.GotIt_Popup.Open("Broadcasting detected. Can't execute action while broadcasting. Please stop it using iOS Control Center.");
            DismissCall(callRequest);
            return;
        }

        // An active call blocks acceptance. The request is dismissed so the caller is not left
        // waiting.
        if (CallState.IsOnCall)
        {
            string message = "Could not accept call. You are already on a call.";

            _sm.Popup_ErrorMessagePopup.Display(message);
            Debug.LogError(message);

            DismissCall(callRequest);
            return;
        }

        // The call record reuses the request's id, so both share one id. The token is generated
        // with 86400, the number of seconds in a day.
        Call call = new(DateTime.UtcNow, callRequest.CompanyId, callRequest.CallerId, callRequest.CalleeId);
        call.Id = callRequest.Id;
        call.AgoraToken = _sm.AgoraManager.GenerateToken(call.Id, DateTime.UtcNow, 24 * 60 * 60);
        // The call is saved first, then the request is marked accepted. The state switches to the
        // call, with the request's project id, only after both saves succeed.
        _sm.StartCoroutine(call.AddOrUpdateDbWithTask(
            onAddSuccess:() =>
            {
                callRequest.Accepted = true;
                _sm.StartCoroutine(callRequest.AddOrUpdateDbWithTask(
                onAddSuccess:() =>
                {
                    AppManager.SetLoadingScreen(false);
                    _sm.ChangeState(_sm.callState, call.Id, true, callRequest.ProjectId);
                },
                onAddFailure: (error) =>
                {
                    Debug.Log("CALL TEST: ERROR AT THE CALL REQUEST UPDATE");
                    // The local Accepted flag is reverted before dismissing, so the request is
                    // saved as dismissed rather than accepted.
                    callRequest.Accepted = false;
                    DismissCall(callRequest);
                }));
            },
            onAddFailure: (error) =>
            {
                Debug.Log("CALL TEST: ERROR AT THE ADDING AGORA TOKEN TO THE CALL");
                DismissCall(callRequest);
            }));     
    }

    private void DismissCall(CallRequest callRequest)
    {
        // Set locally before saving. The failure callback is empty, so the flag stays true locally
        // even if the save fails.
        callRequest.Dismissed = true;
        _sm.StartCoroutine(callRequest.AddOrUpdateDbWithTask(
            onAddSuccess: () => {
                AppManager.SetLoadingScreen(false);
            },
            onAddFailure: (error) => {
            }
        ));
    }

    /// <summary>
    /// Defaults to null so the join-now path can share it without dismissing anything.
    /// </summary>
    private void OnPermissionsFailed(CallRequest callRequest = null)
    {
        _sm.Popup_ConfirmationPopup_PermissionRequirement.Display(
            dismissButtonCapitalize: false,
            acceptButtonCapitalize: false,
            cancelButtonText: "Cancel",
            confirmButtonText: "Settings",
            promptText: "To join the video call, AxioAR needs access to your camera and microphone.\n\n" +
                "Please enable these permissions in your device settings to continue.",
            onCancelButtonPress: () =>
            {
                if (callRequest != null)
                    DismissCall(callRequest);
            },
            onConfirmButtonPress: () =>
            {
                // Dismissal happens before opening settings, so the request does not stay pending
                // while the user is away.
                if (callRequest != null)
                    DismissCall(callRequest);
                OpenSettingsClicked();
            }
        );
    }

    private void OpenSettingsClicked()
    {
    }

    private void OnButtonMeasureClicked()
    {
        // Switches to the instant AR measurement state.
        _sm.ChangeState(_sm.ARInstantMeasurementState);
    }
}
