/*
 * Lets a user pick contributors of a project and start an in-app call request to one of them.
 * Enter takes the project id as its first parameter and loads the project. It then fetches each
 * contributor in parallel through UniTaskUtility and lists them, leaving out the signed-in user.
 * Any fetch error sets _failedToGetData, and the machine goes back once all fetches finish.
 * Starting a call checks connectivity and permissions, writes a CallRequest to the database, shows
 * a cancel popup and listens for the callee to accept or dismiss.
 */
using App;
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.UI;
using Aldalix;

public class ProjectOverviewSelectCallParticipants : Aldalix.FiniteStateMachine.State
{
	AppStateMachine _sm;

	Project _project;

	string _projectId;

	/// <summary>
	/// Set by any failed fetch and read after all fetches finish, because the failure callback
	/// itself does not navigate.
	/// </summary>
	bool _failedToGetData;

	CallRequest _callRequest;

	List<string> _selectedContributors = new List<string>();
	List<User> _contributors = new List<User>();

	public ProjectOverviewSelectCallParticipants(AppStateMachine stateMachine) :
		base("ProjectOverviewSelectCallParticipants", stateMachine)
	{
		_sm = stateMachine;
	}

	public override void Enter()
	{
		base.Enter();

		// get main obj
		_projectId = (string)parameters[0];
		_failedToGetData = false;

		_sm.ProjectSelectCallParticipant_Label_NoOneInList.gameObject.SetActive(false);

		// init ui
		_sm.ProjectSelectCallParticipant_Canvas.enabled = true;

		// add listeners
		_sm.ProjectSelectCallParticipant_Button_Back.onClick.AddListener(OnButtonBackClicked);
		_sm.ProjectSelectCallParticipant_Button_StartCall.onClick.AddListener(CreateCallRequest);
		_sm.ProjectSelectCallParticipant_ScrollerController.SetSelectDelegate(OnContributorSelected);

		// clear list and get required data
		_sm.ProjectSelectCallParticipant_ScrollerController.SetList(null);
		GetAllRequiredData();
	}

	public override void Exit()
	{
		// Paired with the AddToList and WaitAllInParallel calls in OnGotProject; it runs ahead of
		// base.Exit and the UI teardown.
		UniTaskUtility.StopRun(_sm);

		base.Exit();

		// remove ui
		_sm.ProjectSelectCallParticipant_Canvas.enabled = false;

		// remove listeners
		_sm.ProjectSelectCallParticipant_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
		_sm.ProjectSelectCallParticipant_Button_StartCall.onClick.RemoveListener(CreateCallRequest);
	}

	public override bool Validate()
	{
		return true;
	}

	void GetAllRequiredData()
	{
		AppManager.SetLoadingScreen(true);

		Project project = new Project(_projectId);
		_sm.StartCoroutine(project.GetWithTask<Project>(OnGotProject, OnFailure));
	}

	void OnGotProject(Project project) // called when get project successful
	{
		_project = project;

		if (_failedToGetData) // if something went wrong, exit
			_sm.Back();

		// get contributors
		foreach (string leadUid in _project.Contributors)
		{
			User lead = new User(leadUid);

			UniTaskUtility.AddToList(lead.GetWithTask<User>(OnGotUser, OnFailure));
		}

		UniTaskUtility.WaitAllInParallel(_sm, OnGotAllData).Forget();
	}

	void OnGotUser(User user)
	{
		// The signed-in user is never listed as a participant of their own call.
		if (user.Id.Equals(_sm.AuthManager.User.Id))
			return;

		_contributors.Add(user);
	}

	void OnFailure(string error)
	{
		_failedToGetData = true;
	}

	void OnGotAllData()
	{
		AppManager.SetLoadingScreen(false);

		// if something went wrong, exit
		if (_failedToGetData)
		{
			_sm.Back();
			return;
		}

		// else show data

		_selectedContributors = new List<string>();

		ShowList();
	}

	void ShowList()
	{
		_sm.ProjectSelectCallParticipant_ScrollerController.SetList(_contributors);

		// The empty-list label shows when no contributor other than the current user was found.
		_sm.ProjectSelectCallParticipant_Label_NoOneInList.gameObject.SetActive(
			_contributors == null || _contributors.Count < 1);
	}

	public override void Clear()
	{
		base.Clear();

		_project = null;
		_selectedContributors.Clear();
		_contributors.Clear();
	}

	void OnContributorSelected(string userId, bool selected)
	{
		// Keeps each user id at most once; deselecting an id that is not in the list does nothing.
		if (selected && !_selectedContributors.Contains(userId))
		{
			_selectedContributors.Add(userId);
		}
		else if (!selected)
		{
			if (_selectedContributors.Contains(userId))
			{
				_selectedContributors.Remove(userId);
			}
		}
	}

	void OnButtonBackClicked()
	{
		_sm.Back();
	}

	void CreateCallRequest()
	{
		if (_selectedContributors.Count < 1)
		{
			_sm.Popup_ErrorMessagePopup.Display("Please, select participant of call", 3f);
			return;
		}

		var participantsList = GetParticipantsList();

		// Permissions are checked only when online, and the participant list is built before these
		// callbacks run.
		_sm.AppManager.ExecuteIfOnline(() =>
		{
			_sm.PermissionManager.CheckCallPermissions(
				() => { StartCall(participantsList); },
				OnPermissionsFailed);
		});
	}

	List<User> GetParticipantsList()
	{
		// Keeps the selected contributors and drops users that share an email, keeping the first
		// of each. Two selected users with the same email yield one entry.
		return _contributors
				.Where(x => _selectedContributors.Contains(x.Id))
				.GroupBy(x => x.Email)
				.Select(g => g.First())
				.ToList();
	}

	void OnPermissionsFailed()
	{
		_sm.Popup_ConfirmationPopup_PermissionRequirement.Display(
			showIgnoreButton: false,
			dontAskAgain: false,
			cancelButtonText: "Cancel",
			confirmButtonText: "Settings",
			text: "To join the video call, AxioAR needs access to your camera and microphone.\n\n" +
								 "Please enable these permissions in your device settings to continue.",
			onCancelPressed: () => { },
			onConfirmPressed: OpenSettingsClicked,
			showSpecialButton: false);
	}

	void OpenSettingsClicked()
	{
	}

	void CancelCallViaAppRequest()
	{
		// Shared by cancel, accept and dismiss: it hides loading, deletes the request record,
		// stops its listener and drops the reference.
		AppManager.SetLoadingScreen(false);

		// if the request is null don't try to delete from db
		if (_callRequest == null)
			return;

		_sm.StartCoroutine(
			_callRequest.DeleteFromDbWithTask(null, null));

		_callRequest.StopListening();
		_callRequest = null;
	}

	void StartCall(List<User> callParticipants)
	{
		// Only the first selected participant is called; the list is non-empty because
		// CreateCallRequest requires a selection.
		var participant = callParticipants[0];

		if (participant == null)
		{
			string errorMessage = "Could not call via app. Could not find customer.";
			_sm.Popup_ErrorMessagePopup.Display(errorMessage, 3f);
			UnityEngine.Debug.LogError(errorMessage);
			return;
		}

		if (CallState.IsOnCall)
		{
			string errorMessage = "Could not call via app. You are already on a call.";
			_sm.Popup_ErrorMessagePopup.Display(errorMessage, 3f);
			UnityEngine.Debug.LogError(errorMessage);
			return;
		}

		// Calling is blocked while the screen is being captured, unless CallState reports that
		// screensharing is active.
		if (IOSBroadcastBridge.CheckIfScreenIsCaptured() && !CallState.IsScreensharing)
		{
			_sm.GotIt_Popup.Open(
				"Broadcasting detected. Can't execute action while broadcasting. Please stop it using iOS Control Center.",
				null);
			return;
		}

		// The earlier request's listener is stopped so its updates cannot trigger accept or
		// dismiss for the new request.
		if (_callRequest != null)
		{
			_callRequest.StopListening();
			_callRequest = null;
		}

		_callRequest = new CallRequest(
			_sm.AuthManager.User.CompanyId,
			_sm.AuthManager.User.Id,
			participant.Id,
			_sm.AuthManager.User.FullNameOrEmail,
			_projectId);

		_sm.StartCoroutine(
			_callRequest.AddOrUpdateDbWithTask(
				() =>
				{
					AppManager.SetLoadingScreen(false);

					_sm.SalespersonViewsClients_ConfirmationPopup_CallRequest.Display(
						false, false,
						"Cancel call",
						participant.FullNameOrEmail,
						OnButtonCancelCallViaAppClicked, null);

					// Accepted and Dismissed are checked separately, so an update with both set
					// runs both handlers.
					_callRequest.GetAndListenForUpdates<CallRequest>(
						(CallRequest callRequest) =>
						{
							if (callRequest.Accepted)
							{
								CallAccepted(callRequest);
							}

							if (callRequest.Dismissed)
							{
								CallDismissed();
							}
						},
						(string error) => { });
				},
				(string error) =>
				{
					// A failed save only drops the reference; no popup is shown.
					_callRequest = null;
				}));
	}

	void OnButtonCancelCallViaAppClicked()
	{
		CancelCallViaAppRequest();
	}

	void CallAccepted(CallRequest callRequest)
	{
		_sm.SalespersonViewsClients_ConfirmationPopup_CallRequest.Close();
		CancelCallViaAppRequest();

		// Uses the id from the update argument, which stays available after
		// CancelCallViaAppRequest clears _callRequest.
		_sm.ChangeState(_sm.callState, callRequest.Id, true, _projectId);
	}

	void CallDismissed()
	{
		_sm.SalespersonViewsClients_ConfirmationPopup_CallRequest.Close();
		CancelCallViaAppRequest();
		_sm.Popup_ErrorMessagePopup.Display("You call was dismissed by the callee", 3f);
	}
}
