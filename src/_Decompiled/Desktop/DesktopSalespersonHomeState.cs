/*
 * Drives the salesperson home screen. On entry it wires UI listeners and fetches the user's
 * company, which starts auto-logout tracking. It then loads every activity whose SalespersonId is
 * the signed-in user and fetches each activity's customer in parallel before rendering the
 * filtered list. Toggles and a calendar picker edit one shared ActivityFilter and re-render from
 * the cached _activities without refetching. A call-request listener keyed on CalleeId raises an
 * accept/dismiss popup; it survives Exit and is torn down only by ResetState, while Exit removes
 * every other listener Enter adds.
 */
using App;
using Cysharp.Threading.Tasks;
using EnhancedUI.EnhancedScroller;
using Firebase.Firestore;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace Desktop {

public class DesktopSalespersonHomeState : State
{
	/// <summary>
	/// Public and kept across Enter/Exit cycles; ResetState is what stops its subscription.
	/// </summary>
	public CallRequest callRequestListener = new CallRequest();

	private DesktopStateMachine _sm;

	private ActivityFilter _activityFilter = new ActivityFilter();

	private List<Activity> _activities = new List<Activity>();

	private List<User> _activityUsers = new List<User>();

	/// <summary>
	/// Anchored x of the calendar picker when it is opened from the end-date toggle; EnableCalendar
	/// chooses between this and the start-date value by _startDateClicked.
	/// </summary>
	private float _endDateCalendarPosition = -32f;

	private float _startDateCalendarPosition = -304f;

	private bool _calendarFirstLaunch = true;

	/// <summary>
	/// Records which date toggle last opened the calendar; OnSelectDate writes FromDate when true
	/// and ToDate when false.
	/// </summary>
	private bool _startDateClicked;

	/// <summary>
	/// Stops Enter from subscribing to call requests again on every visit; only ResetState sets it
	/// back to false.
	/// </summary>
	public bool HasRegisteredForCallRequest;

	public DesktopSalespersonHomeState(DesktopStateMachine stateMachine)
		: base("DesktopSalespersonHomeState", stateMachine)
	{
		_sm = stateMachine;
	}

	public override void Enter()
	{
		base.Enter();
		// Stays up until ShowActivities runs after the activity fetch succeeds or fails.
		AppManager.SetLoadingScreen(enable: true, null, 0f);
		_sm.SideMenu.ShowMenu(true);
		_sm.SideMenu.SelectHomeButton();
		_sm.SideMenu.GetCompanyInfo();
		_sm.FirebaseCloudMessagingManager.UpdateBadge();
		_sm.SalespersonViewsHome_CalendarPicker.gameObject.SetActive(false);
		_sm.SalespersonViewsHome_Canvas.enabled = true;
		// Empties rows left from an earlier visit before fresh data arrives.
		_sm.SalespersonActivityListScroller_Scroller_Controller.SetList(null, null);
		_sm.SalespersonViewsHome_Text_ActivityCount.text = "0";
		_sm.SalespersonViewsHome_GameObject_NoActivities.SetActive(false);
		_sm.SalespersonViewsHome_GameObject_NoFilteredActivities.SetActive(false);
		_sm.SalespersonActivityListScroller_Scroller_Controller.OnTaskCompletionStatusChanged.AddListener(OnTaskCompletionStatusChanged);
		_sm.SalespersonActivityListScroller_Scroller_Controller.OnCallDeletedEvent.AddListener(OnCallDeletedEvent);
		_sm.SalespersonViewsHome_Button_CreateNewActivity.onClick.AddListener(OnButtonCreateNewActivityClicked);
		if (!HasRegisteredForCallRequest)
		{
			HasRegisteredForCallRequest = true;
			callRequestListener.GetAndListenForIndividualUpdates(OnCallRequestFound, OnCallRequestRemoved, new Dictionary<string, string> { 
			{
				"CalleeId",
				_sm.AuthManager.User.Id
			} });
		}
		// Toggles are synced to the filter kept from the previous visit before their listeners are
		// attached, so these assignments do not run OnCompletedToggle and the others.
		_sm.SalespersonViewsHome_Toggle_Completed.isOn = _activityFilter.Completed;
		_sm.SalespersonViewsHome_Toggle_Uncompleted.isOn = _activityFilter.Uncompleted;
		_sm.SalespersonViewsHome_Toggle_Late.isOn = _activityFilter.Late;
		_sm.SalespersonViewsHome_CalendarPicker.GoToToday();
		_sm.SalespersonViewsHome_Toggle_Completed.onValueChanged.AddListener(OnCompletedToggle);
		_sm.SalespersonViewsHome_Toggle_Uncompleted.onValueChanged.AddListener(OnUncompletedToggle);
		_sm.SalespersonViewsHome_Toggle_Late.onValueChanged.AddListener(OnLateToggle);
		_sm.SalespersonViewsHome_Toggle_SelectStartDate.onValueChanged.AddListener(OnStartDateToggle);
		_sm.SalespersonViewsHome_Toggle_SelectEndDate.onValueChanged.AddListener(OnEndDateToggle);
		_sm.SalespersonViewsHome_CalendarPicker.OnCalendarDayClickEvent.AddListener(OnSelectDate);
		_sm.SalespersonViewsHome_Button_ResetStartDate.onClick.AddListener(ResetStartDate);
		_sm.SalespersonViewsHome_Button_ResetEndDate.onClick.AddListener(ResetEndDate);
		// Activities are requested only from inside the company fetch's success callback.
		GetCompany();
	}

	public override void Exit()
	{
		// Passes the same _sm used by WaitAllInParallel in OnGetAllActivitiesSuccess.
		UniTaskUtility.StopRun(_sm);
		base.Exit();
		CloseRelatedPanels();
		_sm.SalespersonViewsHome_Canvas.enabled = false;
		_sm.SalespersonActivityListScroller_Scroller_Controller.OnTaskCompletionStatusChanged.RemoveListener(OnTaskCompletionStatusChanged);
		_sm.SalespersonActivityListScroller_Scroller_Controller.OnCallDeletedEvent.RemoveListener(OnCallDeletedEvent);
		_sm.SalespersonViewsHome_Button_CreateNewActivity.onClick.RemoveListener(OnButtonCreateNewActivityClicked);
		_sm.SalespersonViewsHome_Toggle_Completed.onValueChanged.RemoveListener(OnCompletedToggle);
		_sm.SalespersonViewsHome_Toggle_Uncompleted.onValueChanged.RemoveListener(OnUncompletedToggle);
		_sm.SalespersonViewsHome_Toggle_Late.onValueChanged.RemoveListener(OnLateToggle);
		_sm.SalespersonViewsHome_Toggle_SelectStartDate.onValueChanged.RemoveListener(OnStartDateToggle);
		_sm.SalespersonViewsHome_Toggle_SelectEndDate.onValueChanged.RemoveListener(OnEndDateToggle);
		_sm.SalespersonViewsHome_CalendarPicker.OnCalendarDayClickEvent.RemoveListener(OnSelectDate);
		_sm.SalespersonViewsHome_Button_ResetStartDate.onClick.RemoveListener(ResetStartDate);
		_sm.SalespersonViewsHome_Button_ResetEndDate.onClick.RemoveListener(ResetEndDate);
	}

	public override bool Validate()
	{
		return true;
	}

	/// <summary>
	/// Drops cached activities and users but keeps the current filter.
	/// </summary>
	public override void Clear()
	{
		_activities.Clear();
		_activityUsers.Clear();
	}

	/// <summary>
	/// Separates an empty cache (NoActivities) from a cache the filter empties
	/// (NoFilteredActivities); for example 5 cached activities with none passing gives count "0"
	/// and NoFilteredActivities shown. The count text is not touched in the empty-cache branch.
	/// </summary>
	private void ShowActivities()
	{
		if (_activities.Count < 1)
		{
			_sm.SalespersonViewsHome_GameObject_NoActivities.SetActive(true);
			_sm.SalespersonViewsHome_GameObject_NoFilteredActivities.SetActive(false);
			AppManager.SetLoadingScreen(enable: false, null, 0f);
		}
		else
		{
			List<Activity> activities = _activityFilter.ApplyFilter(_activities, _sm.AuthManager.User);
			_sm.SalespersonViewsHome_Text_ActivityCount.text = activities.Count.ToString();
			_sm.SalespersonViewsHome_GameObject_NoActivities.SetActive(false);
			_sm.SalespersonViewsHome_GameObject_NoFilteredActivities.SetActive(activities.Count == 0);
			// _activityUsers is appended in the order OnUserGot fires, which need not match the
			// order of _activities.
			_sm.SalespersonActivityListScroller_Scroller_Controller.SetList(activities, _activityUsers);
			AppManager.SetLoadingScreen(enable: false, null, 0f);
		}
	}

	/// <summary>
	/// Stops the call-request listener, lets the next Enter subscribe again and replaces the filter
	/// with a default one.
	/// </summary>
	public void ResetState()
	{
		callRequestListener.StopListening();
		HasRegisteredForCallRequest = false;
		ResetFilters();
	}

	private void ResetFilters()
	{
		// Turning the date toggles off runs their handlers when listeners are attached, which
		// hides the calendar.
		_activityFilter = new ActivityFilter();
		_sm.SalespersonViewsHome_Toggle_SelectEndDate.isOn = false;
		_sm.SalespersonViewsHome_Toggle_SelectStartDate.isOn = false;
	}

	private void OnButtonCreateNewActivityClicked()
	{
		// Refetches activities from the panel's callback so a newly created one appears.
		_sm.salespersonCreateActivityPanel.Open(delegate
		{
			UpdateActivities();
		});
		EnableCalendar(enable: false);
	}

	/// <summary>
	/// Replaces the cache and queues one User fetch per activity by CustomerId, so a customer
	/// shared by several activities is fetched once per activity.
	/// </summary>
	private void OnGetAllActivitiesSuccess(List<Activity> activities)
	{
		_activities = activities;
		_activityUsers.Clear();
		foreach (Activity activity in _activities)
		{
			User user = new User(activity.CustomerId);
			UniTaskUtility.AddToList(user.GetWithTask(OnUserGot));
		}
		// ShowActivities runs only after every queued user fetch finishes.
		UniTaskUtility.WaitAllInParallel(_sm, ShowActivities).Forget();
	}

	private void OnUserGot(User user)
	{
		_activityUsers.Add(user);
	}

	/// <summary>
	/// Renders whatever is already cached and removes the loading screen.
	/// </summary>
	private void OnGetAllActivitiesFailure(string error)
	{
		ShowActivities();
	}

	/// <summary>
	/// Completion status is a filter criterion, so the list is re-filtered locally without a fetch.
	/// </summary>
	private void OnTaskCompletionStatusChanged(bool value)
	{
		ShowActivities();
	}

	/// <summary>
	/// A deletion changes the stored set, so the full list is refetched.
	/// </summary>
	private void OnCallDeletedEvent(EnhancedScrollerCellView view)
	{
		UpdateActivities();
	}

	private void OnCallRequestFound(CallRequest callRequest)
	{
		// Requests already handled are ignored, so a request that reappears on the listener does
		// not reopen the popup.
		if (callRequest.Dismissed || callRequest.Accepted)
		{
			return;
		}
		// Accept checks connectivity, then camera and microphone permissions, and only then calls
		// AcceptCall.
		_sm.Popup_ConfirmationPopup_TitleCall.Display(displayCancelButton: false, redTextCancelButton: false, "Dismiss", "Accept", callRequest.CallerFullName, delegate
		{
			DismissCall(callRequest);
		}, delegate
		{
			_sm.AppManager.ExecuteIfOnline(delegate
			{
				_sm.PermissionManager.CheckCallPermissions(delegate
				{
					AcceptCall(callRequest);
				}, delegate
				{
					OnPermissionsFailed(callRequest);
				});
			});
		}, isSpanish: false);
	}

	/// <summary>
	/// Refuses when already on a call or when screen capture is active without screensharing.
	/// Otherwise it writes a Call sharing the request's Id, then marks the request Accepted, and
	/// changes to the call state only after both writes succeed. If the second write fails,
	/// Accepted is reverted before dismissing, so the stored request ends dismissed.
	/// </summary>
	private void AcceptCall(CallRequest callRequest)
	{
		if (DesktopCallState.IsOnCall)
		{
			string text = "Could not accept call. You are already on a call.";
			_sm.Popup_ErrorMessagePopup.Display(text, 3f);
			Debug.LogError(text);
			DismissCall(callRequest);
		}
		else if (IOSBroadcastBridge.CheckIfScreenIsCaptured() && !DesktopCallState.IsScreensharing)
		{
			_sm.GotIt_Popup.Open("Broadcasting detected. Can't execute action while broadcasting. Please stop it using iOS Control Center.", null);
			DismissCall(callRequest);
		}
		else
		{
			AppManager.SetLoadingScreen(enable: true, null, 0f);
			Call call = new Call(DateTime.UtcNow, callRequest.CompanyId, callRequest.CallerId, callRequest.CalleeId);
			call.Id = callRequest.Id;
			// 86400 seconds is one day.
			call.AgoraToken = _sm.AgoraManager.GenerateToken(call.Id, DateTime.UtcNow, 86400u);
			_sm.StartCoroutine(call.AddOrUpdateDbWithTask(delegate
			{
				callRequest.Accepted = true;
				_sm.StartCoroutine(callRequest.AddOrUpdateDbWithTask(delegate
				{
					AppManager.SetLoadingScreen(enable: false, null, 0f);
					_sm.ChangeState(_sm.callState, call.Id, true);
				}, delegate
				{
					Debug.Log("CALL TEST: ERROR AT THE CALL REQUEST UPDATE");
					AppManager.SetLoadingScreen(enable: false, null, 0f);
					_sm.Popup_ErrorMessagePopup.Display("Could not accept call. Please try again.", 3f);
					callRequest.Accepted = false;
					DismissCall(callRequest);
				}));
			}, delegate
			{
				Debug.Log("CALL TEST: ERROR AT THE ADDING AGORA TOKEN TO THE CALL");
				AppManager.SetLoadingScreen(enable: false, null, 0f);
				_sm.Popup_ErrorMessagePopup.Display("Could not accept call. Please try again.", 3f);
				DismissCall(callRequest);
			}));
		}
	}

	/// <summary>
	/// Marks the request dismissed and writes it; both callbacks are empty, so the result of the
	/// write is not reported.
	/// </summary>
	private void DismissCall(CallRequest callRequest)
	{
		callRequest.Dismissed = true;
		_sm.StartCoroutine(callRequest.AddOrUpdateDbWithTask(delegate
		{
		}, delegate
		{
		}));
	}

	private void OnPermissionsFailed(CallRequest callRequest)
	{
		// Both buttons dismiss the request; the second also calls OpenSettingsClicked.
		_sm.Popup_ConfirmationPopup_PermissionRequirement.Display(displayCancelButton: false, redTextCancelButton: false, "Cancel", "Settings", "To join the video call, AxioAR needs access to your camera and microphone.\n\nPlease enable these permissions in your device settings to continue.", delegate
		{
			DismissCall(callRequest);
		}, delegate
		{
			DismissCall(callRequest);
			OpenSettingsClicked();
		}, false);
	}

	private void OpenSettingsClicked()
	{
	}

	private void OnCallRequestRemoved(CallRequest callRequest)
	{
		// Closes the popup for any removed request, whichever request it is showing.
		_sm.Popup_ConfirmationPopup_TitleCall.Close();
	}

	private void GetCompany()
	{
		// The company's AutoLogoutTime is handed to AutoLogoutManager before activities are
		// loaded.
		Company userCompany = new Company(_sm.AuthManager.User.CompanyId);
		_sm.StartCoroutine(userCompany.GetWithTask(delegate(Company company)
		{
			_sm.AutoLogoutManager.StartListening(company.AutoLogoutTime);
			UpdateActivities();
		}));
	}

	private void UpdateActivities()
	{
		Activity activity = new Activity();
		// Queries activities whose "SalespersonId" field equals the signed-in user's Id.
		_sm.StartCoroutine(activity.GetAllWithTask(OnGetAllActivitiesSuccess, OnGetAllActivitiesFailure, _sm.AuthManager.User.Id, "SalespersonId"));
	}

	private void CloseRelatedPanels()
	{
		_sm.salespersonCreateActivityPanel.Close(instant: true);
		_sm.scheduleSuccessPanel.Close();
		_sm.salespersonSchedulePanel.Close();
		EnableCalendar(enable: false);
	}

	/// <summary>
	/// Each filter toggle updates the filter, re-renders and hides the calendar.
	/// </summary>
	private void OnLateToggle(bool isOn)
	{
		_activityFilter.Late = isOn;
		ShowActivities();
		EnableCalendar(enable: false);
	}

	private void OnCompletedToggle(bool isOn)
	{
		_activityFilter.Completed = isOn;
		ShowActivities();
		EnableCalendar(enable: false);
	}

	private void OnUncompletedToggle(bool isOn)
	{
		_activityFilter.Uncompleted = isOn;
		ShowActivities();
		EnableCalendar(enable: false);
	}

	/// <summary>
	/// Start and end toggles are mutually exclusive; the other one is cleared without notify so its
	/// handler does not flip _startDateClicked or hide the calendar just opened.
	/// </summary>
	private void OnStartDateToggle(bool isOn)
	{
		_startDateClicked = true;
		EnableCalendar(isOn);
		if (isOn)
		{
			_sm.SalespersonViewsHome_Toggle_SelectEndDate.SetIsOnWithoutNotify(false);
		}
	}

	private void OnEndDateToggle(bool isOn)
	{
		_startDateClicked = false;
		EnableCalendar(isOn);
		if (isOn)
		{
			_sm.SalespersonViewsHome_Toggle_SelectStartDate.SetIsOnWithoutNotify(false);
		}
	}

	/// <summary>
	/// Moves the picker under the active toggle and preselects that side's saved date, or resets
	/// the selection if none is saved. For example, FromDate set and start toggle on gives x = -304
	/// and the picker displayed at FromDate.
	/// </summary>
	private void EnableCalendar(bool enable)
	{
		_sm.SalespersonViewsHome_CalendarPicker.gameObject.SetActive(enable);
		if (!enable)
		{
			return;
		}
		Vector2 anchoredPosition = _sm.SalespersonViewsHome_CalendarPicker_RectTransform.anchoredPosition;
		anchoredPosition.x = (_startDateClicked ? _startDateCalendarPosition : _endDateCalendarPosition);
		_sm.SalespersonViewsHome_CalendarPicker_RectTransform.anchoredPosition = anchoredPosition;
		bool noSavedDate = true;
		DateTime? dateTime = null;
		if (_startDateClicked)
		{
			if (_activityFilter.FromDate.HasValue)
			{
				_sm.SalespersonViewsHome_CalendarPicker.SelectDateWithoutNotify(_activityFilter.FromDate);
				noSavedDate = false;
				dateTime = _activityFilter.FromDate;
			}
		}
		else if (_activityFilter.ToDate.HasValue)
		{
			_sm.SalespersonViewsHome_CalendarPicker.SelectDateWithoutNotify(_activityFilter.ToDate);
			noSavedDate = false;
			dateTime = _activityFilter.ToDate;
		}
		if (noSavedDate)
		{
			_sm.SalespersonViewsHome_CalendarPicker.ResetSelectedDate();
			_sm.SalespersonViewsHome_CalendarPicker.Display();
		}
		else
		{
			_sm.SalespersonViewsHome_CalendarPicker.Display(dateTime.Value);
		}
	}

	/// <summary>
	/// Labels use month/day/year. Turning the toggle off runs its handler, which hides the
	/// calendar, before the list is re-rendered.
	/// </summary>
	private void OnSelectDate(DateTime dt)
	{
		(_startDateClicked ? _sm.SalespersonViewsHome_Label_SelectedStartDate : _sm.SalespersonViewsHome_Label_SelectedEndDate).text = dt.ToString("MM/dd/yyyy");
		(_startDateClicked ? _sm.SalespersonViewsHome_GameObject_StartDateSelected : _sm.SalespersonViewsHome_GameObject_EndDateSelected).SetActive(true);
		if (_startDateClicked)
		{
			_activityFilter.FromDate = dt;
		}
		else
		{
			_activityFilter.ToDate = dt;
		}
		(_startDateClicked ? _sm.SalespersonViewsHome_Toggle_SelectStartDate : _sm.SalespersonViewsHome_Toggle_SelectEndDate).isOn = false;
		ShowActivities();
	}

	/// <summary>
	/// The calendar is hidden only if it was opened from the start toggle; an open end-date
	/// calendar stays open.
	/// </summary>
	private void ResetStartDate()
	{
		_activityFilter.FromDate = null;
		_sm.SalespersonViewsHome_GameObject_StartDateSelected.SetActive(false);
		if (_startDateClicked)
		{
			_sm.SalespersonViewsHome_Toggle_SelectStartDate.SetIsOnWithoutNotify(false);
			EnableCalendar(enable: false);
		}
		ShowActivities();
	}

	/// <summary>
	/// Mirror of ResetStartDate, hiding the calendar only when it was opened from the end toggle.
	/// </summary>
	private void ResetEndDate()
	{
		_activityFilter.ToDate = null;
		_sm.SalespersonViewsHome_GameObject_EndDateSelected.SetActive(false);
		if (!_startDateClicked)
		{
			EnableCalendar(enable: false);
			_sm.SalespersonViewsHome_Toggle_SelectEndDate.SetIsOnWithoutNotify(false);
		}
		ShowActivities();
	}
}
}
