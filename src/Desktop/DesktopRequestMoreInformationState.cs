/*
 * Implements the state in which a salesperson asks for more information on a project. Enter loads
 * the project named by the first parameter, then its current requester if one is set, and wires
 * the back, send and input handlers that Exit removes. Sending posts two messages: a company-level
 * notice naming the salesperson and the requester, and the typed text into the project's chat. It
 * then looks up the project's quote request activity. If one is found, the activity is marked
 * completed and the project is saved as complete with additional information requested, which
 * leads to the project overview; otherwise, and on any fetch failure, the state machine goes back.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace Desktop
{
    public class DesktopRequestMoreInformationState : State
    {
        private DesktopStateMachine _sm;
        App.Project _project;
        App.User _requester;

        public DesktopRequestMoreInformationState(DesktopStateMachine stateMachine) : base("DesktopRequestMoreInformationState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            // Set current project
            _project = new App.Project((string)parameters[0]);

            _sm.StartCoroutine(_project.GetWithTask<App.Project>(OnGetProjectSuccess, OnGetFailure));

            // Clears any validation error left over from an earlier visit.
            ShowValidateMessage(false);

            // Clear input field text
            _sm.SalespersonRequestMoreInformation_InputField.text = "";

            _sm.SideMenu.ShowMenu(true);
            _sm.SalespersonRequestMoreInformation_Canvas.enabled = true;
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
            // Accepts only a non-empty string as the first parameter, because Enter casts it to a
            // string project id.
            if (parameters.Length < 1)
            {
                return false;
            }

            if (parameters[0] == null || parameters[0].GetType() != typeof(string) || (string)parameters[0] == "")
            {
                return false;
            }

            return true;
        }

        private void OnGetProjectSuccess(App.Project project)
        {
            _project = project;

            _sm.SalespersonRequestMoreInformation_Label_ProjectName.text = _project.Name;

            // With no requester id there is nothing more to load, so the loading screen is hidden
            // here; otherwise OnGetRequester hides it.
            if (!string.IsNullOrWhiteSpace(_project.CurrentRequesterId))
            {
                _requester = new App.User(_project.CurrentRequesterId);
                _sm.StartCoroutine(_requester.GetWithTask<App.User>(OnGetRequester, OnGetFailure));
            }
            else
            {
                App.AppManager.SetLoadingScreen(false);
            }
        }

        private void OnGetRequester(App.User user)
        {
            _requester = user;

            App.AppManager.SetLoadingScreen(false);
        }

        /// <summary>
        /// A failure to load either the project or the requester leaves the state by going back.
        /// </summary>
        private void OnGetFailure(string error)
        {
            _sm.Back();
        }

        public override void Clear()
        {
            // Drops the loaded project and requester so the next Enter starts without stale data.
            _project = null;
            _requester = null;
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnInputFieldValueChanged(string value)
        {
            // The counter shows the current length over 500, so 37 typed characters show 37/500;
            // typing also hides the validation error.
            _sm.SalespersonRequestMoreInformation_Label_Counter.text = string.Format("{0}/500", value.Length);
            ShowValidateMessage(false);
        }

        private void SendRequest()
        {
            // Check if input is empty
            if (string.IsNullOrWhiteSpace(_sm.SalespersonRequestMoreInformation_InputField.text.Trim()))
            {
                // Whitespace-only input counts as empty and only shows the error outline and
                // message.
                ShowValidateMessage(true);
                return;
            }

            // The messages are posted first; saving the project and navigating both depend on
            // callbacks inside CompleteActivity.
            SendTechnicalMessage();
            SendRequestGroupChatMessage();
            CompleteActivity();
        }

        private void ShowValidateMessage(bool show)
        {
            _sm.SalespersonRequestMoreInformation_GameObject_Outline.SetActive(show);
            _sm.SalespersonRequestMoreInformation_GameObject_ErrorMessage.SetActive(show);
        }

        private void SendRequestGroupChatMessage()
        {
            // Text message
            string message = _sm.SalespersonRequestMoreInformation_InputField.text.Trim();
            App.Message textMessage = new App.Message(message, App.MessageCategory.Text, _sm.AuthManager.User, null, _project.Id);

            // Add/Update
            textMessage.AddOrUpdateDb(null, null, null, false, false);
        }

        private void SendTechnicalMessage()
        {
            // Names in the notice are wrapped in <b> tags, and the requester part is added only
            // when a requester was loaded.
            string salespersonInfo = "<b>" + _sm.AuthManager.User.FullNameOrEmail + "</b> requested additional information";
            if (_requester != null)
            {
                salespersonInfo += " from <b>" + _requester.FullNameOrEmail + "</b>";
            }

            // Unlike the chat message, this one is built with the company id instead of the
            // sending user.
            App.Message message = new App.Message(salespersonInfo, App.MessageCategory.Text, _sm.AuthManager.User.CompanyId, _project.Id);
            message.AddOrUpdateDb(null, null, null, false, false);
        }

        private void UpdateProject()
        {
            // Prepare updated data
            _project.Status = App.ProjectStatus.Complete;
            // Status and sub-status together mark the project complete with additional information
            // requested; the save then calls OnRequestSuccess or OnRequestFailure.
            _project.SubStatus = App.ProjectSubStatus.AdditionalInfoRequested;

            // Update
            _project.AddOrUpdateDb(OnRequestSuccess, OnRequestFailure);
        }

        private void CompleteActivity()
        {
            var getData = new App.Activity();

            // Activities are requested filtered by ProjectId, and the first QUOTE_REQUEST for this
            // project is taken from the results.
            _sm.StartCoroutine(getData.GetAllWithTask<App.Activity>(
                activities =>
                {
                    var activity = activities.FirstOrDefault(item => item.Type == App.ActivityTypes.QUOTE_REQUEST && item.ProjectId.Equals(_project.Id));
                    if (activity != null)
                    {
                        activity.IsCompleted = true;
                        // UpdateProject is the success callback, so the project is saved only
                        // after the activity save succeeds.
                        activity.AddOrUpdateDb(UpdateProject, null);
                    }
                    else
                    {
                        // With no matching quote request, the project is left unchanged and the
                        // state goes back.
                        _sm.Back();
                    }
                },
                null,
                new System.Collections.Generic.Dictionary<string, string> { { "ProjectId", _project.Id } }));
        }

        private void OnRequestSuccess()
        {
            _sm.Popup_SuccessMessagePopup.Display("You've successfully requested additional information!");
            // Moves to the project overview for the same project id.
            _sm.ChangeState(_sm.projectOverviewState, true, _project.Id);
            App.AppManager.SetLoadingScreen(false);
        }

        private void OnRequestFailure(string exception)
        {
            _sm.Back();
        }
    }
}
