/*
 * Runs the salesperson home screen. On entry it shows the loading screen, resets the list UI and
 * wires button and scroller listeners, then fetches the signed-in salesperson's activities and
 * each activity's customer user before rendering them through the current filter. Exit removes
 * exactly the listeners Enter adds, so the two must be changed together. A static call-request
 * subscription is made once per process and raises an accept/dismiss popup. Accepting writes a
 * call record, then marks the request accepted, and only then switches to the call state.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class SalespersonHomeState : SalespersonMainState
{
    /// <summary>
    /// Static, and never unsubscribed in Exit, so its callbacks stay wired after this state is left
    /// and are shared by every instance.
    /// </summary>
    public static readonly App.CallRequest CallRequestListener = new App.CallRequest();
    /// <summary>
    /// Guards the registration so it happens only on the first Enter in the process; the CalleeId
    /// filter therefore uses the user id seen at that first Enter.
    /// </summary>
    public static bool HasRegisteredForCallRequest;

    private App.AppStateMachine _sm;
    /// <summary>
    /// Starts as a default filter and is replaced by an Enter parameter or by an applied filter; it
    /// is kept across re-entries of the same instance.
    /// </summary>
    private App.ActivityFilter _activityFilter = new App.ActivityFilter();
    private List<App.Activity> _activities = new List<App.Activity>();
    /// <summary>
    /// Gets one entry per successful user fetch, so it can hold fewer entries than there are
    /// activities.
    /// </summary>
    private List<App.User> _activityUsers = new List<App.User>();

    public SalespersonHomeState(App.AppStateMachine stateMachine) : base("SalespersonHomeState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        // Only ShowActivities turns the loading screen off, so every path after UpdateActivities
        // has to reach it.
        App.AppManager.SetLoadingScreen(true);

        // A missing or null first parameter keeps the previous filter; any other type makes the
        // cast throw.
        if (parameters.Length >= 1 && parameters[0] != null)
        {
            _activityFilter = (App.ActivityFilter)parameters[0];
        }

        _sm.FirebaseCloudMessagingManager.UpdateBadge();

        _sm.SalespersonViewsHome_Canvas.enabled = true;
        _sm.SalespersonViewsMain_Canvas_HomeSelected.enabled = true;

        // Empties the scroller so rows from an earlier visit are not shown while the new fetch
        // runs.
        _sm.SalespersonActivityListScroller_Scroller_Controller.SetList(null, null);

        _sm.SalespersonViewsHome_Text_ActivityCount.text = "0";
        _sm.SalespersonViewsHome_GameObject_NoActivities.SetActive(true);
        // The toggle listener is attached only afterwards, so setting isOn below does not hide the
        // panel; it is hidden here directly.
        _sm.SalespersonViewsHome_Panel_DotMenuPanel.SetActive(false);
        _sm.SalespersonViewsHome_Toggle_DotMenuToggle.isOn = false;

        // Added on every Enter; without the matching removals in Exit, handlers would pile up and
        // fire once per visit.
        _sm.SalespersonActivityListScroller_Scroller_Controller.OnTaskCompletionStatusChanged.AddListener(OnTaskCompletionStatusChanged);
        _sm.SalespersonActivityListScroller_Scroller_Controller.OnCallDeletedEvent.AddListener(OnCallDeletedEvent);

        _sm.SalespersonViewsHome_Button_CreateNewActivity.onClick.AddListener(OnButtonCreateNewActivityClicked);
        _sm.SalespersonViewsHome_Button_FilterActivities.onClick.AddListener(OnButtonFilterActivitiesClicked);
        _sm.SalespersonViewsHome_Button_Measure.onClick.AddListener(OnButtonMeasureClicked);
        _sm.SalespersonViewsHome_Button_Settings.onClick.AddListener(OnSettingsClicked);
        _sm.SalespersonViewsHome_Toggle_DotMenuToggle.onValueChanged.AddListener(OnDotMenuClicked);

        if(!HasRegisteredForCallRequest)
        {
            HasRegisteredForCallRequest = true;
            CallRequestListener.GetAndListenForIndividualUpdates<App.CallRequest>(
                OnCallRequestFound,
                OnCallRequestRemoved,
                new Dictionary<string, string>()
                {
                { "CalleeId", _sm.AuthManager.User.Id }
                }
            );
        }
        // Fetches asynchronously; the screen stays in its reset state until ShowActivities runs.
        UpdateActivities();
    }

    public override void Exit()
    {
        base.Exit();

        _sm.SalespersonViewsHome_Canvas.enabled = false;
        _sm.SalespersonViewsMain_Canvas_HomeSelected.enabled = false;

        _sm.SalespersonActivityListScroller_Scroller_Controller.OnTaskCompletionStatusChanged.RemoveListener(OnTaskCompletionStatusChanged);
        _sm.SalespersonActivityListScroller_Scroller_Controller.OnCallDeletedEvent.RemoveListener(OnCallDeletedEvent);

        _sm.SalespersonViewsHome_Button_CreateNewActivity.onClick.RemoveListener(OnButtonCreateNewActivityClicked);
        _sm.SalespersonViewsHome_Button_FilterActivities.onClick.RemoveListener(OnButtonFilterActivitiesClicked);
        _sm.SalespersonViewsHome_Button_Measure.onClick.RemoveListener(OnButtonMeasureClicked);
        _sm.SalespersonViewsHome_Button_Settings.onClick.RemoveListener(OnSettingsClicked);
        _sm.SalespersonViewsHome_Toggle_DotMenuToggle.onValueChanged.RemoveListener(OnDotMenuClicked);
    }

    public override bool Validate()
    {
        return true;
    }

    public override void Clear()
    {
        _activities.Clear();
    }

    public override void Display()
    {
        base.Display();

        // If push permission is not granted, the notification popup opens each time this state is
        // displayed.
        _sm.PermissionManager.CheckPushNotificationsPermissions(CheckNotificationsGranted);
    }
    private void CheckNotificationsGranted(bool granted)
    {
        if (granted)
            return;
        _sm.NotificationPopup.Open();
    }

    private void OnButtonFilterActivitiesClicked()
    {
        CloseDotMenuPanel();
        // Hands the current filter to the filter state machine; the casts select the delegate
        // types it expects for the apply and cancel callbacks.
        App.FilterActivitiesStateMachine.Instance.ChangeState(App.FilterActivitiesStateMachine.Instance.salespersonFilterActivitiesStateON, _activityFilter, (App.FilterActivities_OnFilterApplied)OnFilterActivitiesApplied, (App.FilterActivities_OnCancel)OnFilterActivitiesCancel);
    }

    private void OnButtonMeasureClicked()
    {
        _sm.ChangeState(_sm.ARInstantMeasurementState);
    }

    private void OnSettingsClicked()
    {
        // Admin users go to the admin settings state and every other role goes to the user
        // settings state.
        _sm.ChangeState(_sm.AuthManager.User.UserRole == App.User.UserRoles.Admin ? _sm.salespersonAdminSettingsState : _sm.salespersonUserSettingsState);
    }

    private void OnFilterActivitiesApplied(App.ActivityFilter filter)
    {
        _activityFilter = filter;
        // Re-filters the cached list without fetching again.
        ShowActivities();
    }

    /// <summary>
    /// Empty on purpose: cancelling keeps the current filter and list.
    /// </summary>
    private void OnFilterActivitiesCancel()
    {
    }

    private void OnButtonCreateNewActivityClicked()
    {
        _sm.ChangeState(_sm.salespersonCreateActivityState);
    }

    private void OnDotMenuClicked(bool isOn)
    {
        _sm.SalespersonViewsHome_Panel_DotMenuPanel.SetActive(isOn);
    }

    private void UpdateActivities()
    {
        var activity = new App.Activity();

        // Requests the activities whose SalespersonId field equals the signed-in user's id.
        _sm.StartCoroutine(activity.GetAllWithTask<App.Activity>(
            OnGetAllActivitiesSuccess,
            OnGetAllActivitiesFailure,
            _sm.AuthManager.User.Id,
            "SalespersonId",
            false
        ));
    }

    private void OnGetAllActivitiesSuccess(List<App.Activity> activities)
    {
        _activities = activities;
        // Cleared so that users from an earlier fetch are not duplicated.
        _activityUsers.Clear();

        foreach (var a in _activities)
        {
            var user = new App.User(a.CustomerId);
            // Queues one user fetch per activity, so a customer who appears on several activities
            // is fetched and added once for each.
            Aldalix.UniTaskUtility.AddToList(user.GetWithTask<App.User>(OnUserGot, null, false, false, true));
        }
        // ShowActivities runs only after all the queued user fetches have finished.
        Aldalix.UniTaskUtility.WaitAllInParallel(_sm, ShowActivities).Forget();
    }

    private void OnUserGot(App.User user)
    {
        _activityUsers.Add(user);
    }

    private void OnGetAllActivitiesFailure(string error)
    {
        // Renders whatever list is already held (empty, or the previous fetch) so the loading
        // screen still clears.
        ShowActivities();
    }

    private void OnTaskCompletionStatusChanged(bool value)
    {
        // A changed completion status can change which activities the filter keeps, so the list is
        // filtered again.
        ShowActivities();
    }
    void OnCallDeletedEvent(EnhancedUI.EnhancedScroller.EnhancedScrollerCellView view)
    {
        // A deletion changes the stored data, so the list is fetched again rather than filtered.
        UpdateActivities();
    }

    private void ShowActivities()
    {
        // With nothing fetched, the count text and the list stay as Enter reset them.
        if (_activities.Count < 1)
        {
            _sm.SalespersonViewsHome_GameObject_NoActivities.SetActive(true);
            App.AppManager.SetLoadingScreen(false);
            return;
        }

        // For example, with 5 activities of which the filter keeps 2, the count shows "2" and the
        // empty indicator hides; if it keeps 0, it shows "0" with the indicator.
        var activities = _activityFilter.ApplyFilter(_activities, _sm.AuthManager.User);

        _sm.SalespersonViewsHome_Text_ActivityCount.text = activities.Count.ToString();
        _sm.SalespersonViewsHome_GameObject_NoActivities.SetActive(activities.Count == 0);

        _sm.SalespersonActivityListScroller_Scroller_Controller.SetList(activities, _activityUsers);
        App.AppManager.SetLoadingScreen(false);
    }

    private void OnCallRequestFound(App.CallRequest callRequest)
    {
        // Skips requests already handled, including updates that arrive after DismissCall or
        // AcceptCall have written the request back.
        if (callRequest.Dismissed || callRequest.Accepted)
        {
            return;
        }

        // The second callback goes ahead only when online and after camera and microphone
        // permission checks pass.
        _sm.Popup_ConfirmationPopup_TitleCall.Display(false, false, "Dismiss", "Accept", callRequest.CallerFullName,
            () => DismissCall(callRequest),
            () =>
            {
                _sm.AppManager.ExecuteIfOnline(() =>
                {
                    _sm.PermissionManager.CheckCallPermissions(() => AcceptCall(callRequest), () => OnPermissionsFailed(callRequest));
                });
            }
        );
    }

    private void AcceptCall(App.CallRequest callRequest)
    {
        // Only one call at a time: the new request is dismissed so the caller is not left waiting.
        if (App.CallState.IsOnCall)
        {
            string errorMessage = "Could not accept call. You are already on a call.";
            _sm.Popup_ErrorMessagePopup.Display(errorMessage);
            Debug.LogError(errorMessage);
            DismissCall(callRequest);
            return;
        }

        // An active screen capture that is not this app's own screen share blocks accepting, and
        // the request is dismissed.
        if (App.IOSBroadcastBridge.CheckIfScreenIsCaptured() && !App.CallState.IsScreensharing)
        {
            _sm.GotIt_Popup.Open("Broadcasting detected. Can't execute action while broadcasting. Please stop it using iOS Control Center.", null);
            DismissCall(callRequest);
            return;
        }

        App.AppManager.SetLoadingScreen(true);
        App.Call call = new(System.DateTime.UtcNow, callRequest.CompanyId, callRequest.CallerId, callRequest.CalleeId);
        // The call record reuses the request id, so the token and the call state refer to the same
        // id.
        call.Id = callRequest.Id;
        call.AgoraToken = _sm.AgoraManager.GenerateToken(call.Id, System.DateTime.UtcNow);

        // The call record is written first and the request is marked accepted second; the call
        // state is entered only if both writes succeed.
        _sm.StartCoroutine(call.AddOrUpdateDbWithTask(
            () =>
            {
                callRequest.Accepted = true;
                _sm.StartCoroutine(callRequest.AddOrUpdateDbWithTask(() =>
                {
                    App.AppManager.SetLoadingScreen(false);
                    _sm.ChangeState(_sm.callState, call.Id, true, callRequest.ProjectId);
                }, error =>
                {
                    App.AppManager.SetLoadingScreen(false);
                    Debug.Log("CALL TEST: ERROR AT THE CALL REQUEST UPDATE");
                    // Reset locally so the dismissal is written without an accepted flag.
                    callRequest.Accepted = false;
                    DismissCall(callRequest);
                }
                ));
            }, error =>
            {
                App.AppManager.SetLoadingScreen(false);
                Debug.Log("CALL TEST: ERROR AT THE ADDING AGORA TOKEN TO THE CALL");
                DismissCall(callRequest);
            }
        ));
    }

    private void DismissCall(App.CallRequest callRequest)
    {
        // Both result handlers are empty, so a failed write leaves the stored request as it was
        // while the local object stays marked dismissed.
        callRequest.Dismissed = true;
        _sm.StartCoroutine(callRequest.AddOrUpdateDbWithTask(() =>
        {
        }, error => {
        } ));
    }

    private void OnPermissionsFailed(App.CallRequest callRequest)
    {
        // Either choice dismisses the request, because the call cannot proceed without these
        // permissions.
        _sm.Popup_ConfirmationPopup_PermissionRequirement.Display(false, false, "Cancel", "Settings", "To join the video call, AxioAR needs access to your camera and microphone.\n\nPlease enable these permissions in your device settings to continue.",
            () => DismissCall(callRequest),
            () =>
            {
                DismissCall(callRequest);
                OpenSettingsClicked();
            }
        );
    }

    private void OpenSettingsClicked()
    {
    }

    private void OnCallRequestRemoved(App.CallRequest callRequest)
    {
        // Closes the popup when any request is removed, whichever request it is showing.
        _sm.Popup_ConfirmationPopup_TitleCall.Close();
    }

    private void CloseDotMenuPanel()
    {
        // When the toggle was on, this fires onValueChanged, and OnDotMenuClicked then hides the
        // panel.
        _sm.SalespersonViewsHome_Toggle_DotMenuToggle.isOn = false;
    }

}
