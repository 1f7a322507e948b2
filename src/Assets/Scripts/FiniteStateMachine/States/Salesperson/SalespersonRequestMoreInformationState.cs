/*
 * Lets a salesperson send a free-text request for more information about a project. Enter takes a
 * project id, loads the project and then, if the project names a current requester, loads that
 * user too, hiding the loading screen after the last fetch; any failed fetch goes back. Sending
 * needs non-blank text. It posts a project message naming who asked and a group chat message with
 * the text, then marks the project's quote-request activity completed. Only after that save does
 * it update the project status, and on success it shows a popup and opens the project overview.
 * Listeners added in Enter are removed in Exit.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using Aldalix.FiniteStateMachine;
using App;
using TMPro;

public class SalespersonRequestMoreInformationState : State
{
    private AppStateMachine _sm;

    /// <summary>
    /// Starts as a stub holding only the id, then is replaced by the loaded project in
    /// OnGetProjectSuccess; Clear nulls it.
    /// </summary>
    private Project _project;
    /// <summary>
    /// Stays null when the project has no current requester id, and SendTechnicalMessage then
    /// leaves out the "from" part.
    /// </summary>
    private User _requester;

    public SalespersonRequestMoreInformationState(AppStateMachine stateMachine) : base("SalespersonRequestMoreInformationState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        // Validate has already required parameters[0] to be a non-empty string, so the cast cannot
        // fail here.
        _project = new Project((string)parameters[0]);

        // The fetch runs as a coroutine, so the form reset below happens before the project
        // arrives.
        _sm.StartCoroutine(_project.GetWithTask<Project>(OnGetProjectSuccess, OnGetFailure));

        // Resets the form so text or an error left from an earlier visit does not show again.
        ShowValidateMessage(false);
        _sm.SalespersonRequestMoreInformation_InputField.text = "";
        _sm.SalespersonRequestMoreInformation_Scrollbar.value = 1f;

        _sm.SalespersonRequestMoreInformation_Canvas.enabled = true;
        // Each AddListener is paired with a RemoveListener in Exit; without that, every re-entry
        // would add another copy and one click would send the request several times.
        _sm.SalespersonRequestMoreInformation_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonRequestMoreInformation_Button_RequestMoreInformation.onClick.AddListener(SendRequest);
        _sm.SalespersonRequestMoreInformation_InputField.onValueChanged.AddListener(OnInputFieldValueChanged);
    }

    public override void Exit()
    {
        base.Exit();

        _sm.SalespersonRequestMoreInformation_Canvas.enabled = false;
        _sm.SalespersonRequestMoreInformation_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonRequestMoreInformation_Button_RequestMoreInformation.onClick.RemoveListener(SendRequest);
        _sm.SalespersonRequestMoreInformation_InputField.onValueChanged.RemoveListener(OnInputFieldValueChanged);
    }

    public override bool Validate()
    {
        // Rejects a missing, null, non-string or empty project id before Enter runs.
        if (parameters.Length < 1)
            return false;

        if (parameters[0] == null || parameters[0].GetType() != typeof(string) || (string)parameters[0] == "")
            return false;

        return true;
    }

    private void OnGetProjectSuccess(Project project)
    {
        _project = project;

        _sm.SalespersonRequestMoreInformation_Label_ProjectName.text = _project.Name;

        // Exactly one branch ends the loading screen, so it stays up until the requester fetch is
        // done when one is needed.
        if (!String.IsNullOrWhiteSpace(_project.CurrentRequesterId))
        {
            _requester = new User(_project.CurrentRequesterId);
            _sm.StartCoroutine(_requester.GetWithTask<User>(OnGetRequester, OnGetFailure));
        }
        else
        {
            AppManager.SetLoadingScreen(false);
        }
    }

    private void OnGetRequester(User user)
    {
        _requester = user;

        AppManager.SetLoadingScreen(false);
    }

    /// <summary>
    /// Shared by the project and requester fetches, so either failure returns to the previous
    /// state.
    /// </summary>
    private void OnGetFailure(string error)
    {
        _sm.Back();
    }

    public override void Clear()
    {
        _project = null;
        _requester = null;
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnInputFieldValueChanged(string value)
    {
        ShowValidateMessage(false);
    }

    private void SendRequest()
    {
        // Whitespace-only input shows the outline and error message and sends nothing; typing
        // again hides them through OnInputFieldValueChanged.
        if (String.IsNullOrWhiteSpace(_sm.SalespersonRequestMoreInformation_InputField.text.Trim()))
        {
            ShowValidateMessage(true);
            return;
        }

        // Both messages are saved with null callbacks, so they are not awaited before
        // CompleteActivity starts.
        SendTechnicalMessage();
        SendRequestGroupChatMessage();

        CompleteActivity();
    }

    private void ShowValidateMessage(bool show)
    {
        _sm.SalespersonRequestMoreInformation_GameObject_Outline.SetActive(show);
        _sm.SalespersonRequestMoreInformation_GameObject_ErrorMessage.SetActive(show);
    }

    private void SendRequestPrivateChatMessage()
    {
        Message message = new Message(_sm.SalespersonRequestMoreInformation_InputField.text, _sm.AuthManager.User.Id, _project.CurrentRequesterId, MessageCategory.Text, null,
            _sm.AuthManager.User.FirstName, _sm.AuthManager.User.LastName, _sm.AuthManager.User.CompanyId);
        message.AddOrUpdateDb(null, null, null, false, false);
    }

    private void SendRequestGroupChatMessage()
    {
        // Uses the trimmed text and ties the message to the project id.
        Message message = new Message(_sm.SalespersonRequestMoreInformation_InputField.text.Trim(), MessageCategory.Text, _sm.AuthManager.User, null, _project.Id);

        message.AddOrUpdateDb(null, null, null, false, false);
    }

    private void SendTechnicalMessage()
    {
        // For a user shown as X and a requester shown as Y, the content reads "<b>X</b> requested
        // additional information from <b>Y</b>".
        string content = "<b>" + _sm.AuthManager.User.FullNameOrEmail + "</b> requested additional information";
        if (_requester != null)
            content += " from <b>" + _requester.FullNameOrEmail + "</b>";

        Message message = new Message(content, MessageCategory.Text, _sm.AuthManager.User.CompanyId, _project.Id);
        message.AddOrUpdateDb(null, null, null, false, false);
    }

    private void UpdateProject()
    {
        // Runs only as the success callback of the activity save in CompleteActivity.
        _project.Status = ProjectStatus.Complete;
        _project.SubStatus = ProjectSubStatus.AdditionalInfoRequested;
        _project.AddOrUpdateDb(OnRequestSuccess, OnRequestFailure);
    }

    private void CompleteActivity()
    {
        Activity activity = new Activity();
        // Passes a ProjectId entry in the dictionary and a null error callback.
        _sm.StartCoroutine(activity.GetAllWithTask<Activity>((activities) =>
        {
            // Takes the first quote-request activity for this project. If there is none, the state
            // goes back and the project status is left unchanged.
            Activity requestMoreInfoActivity = activities.FirstOrDefault(item => item.Type == ActivityTypes.QUOTE_REQUEST && item.ProjectId.Equals(_project.Id));
            if (requestMoreInfoActivity != null)
            {
                requestMoreInfoActivity.IsCompleted = true;
                requestMoreInfoActivity.AddOrUpdateDb(UpdateProject);
            }
            else
            {
                _sm.Back();
            }
        }, null, new System.Collections.Generic.Dictionary<string, string>() { { "ProjectId", _project.Id} }, null));
    }

    private void OnRequestSuccess()
    {
        _sm.Popup_SuccessMessagePopup.Display("You've successfully requested additional information!");
        // Passes the project id so the overview state can show this project.
        _sm.ChangeState(_sm.salespersonProjectOverviewNewState, true, _project.Id);
        AppManager.SetLoadingScreen(false);
    }

    private void OnRequestFailure(string exception)
    {
        _sm.Back();
    }
}
