/*
 * Checklist screen for handling a project's quote request. Enter needs a non-empty project id
 * string in parameters[0], resets the label and three toggles, and loads the project under the
 * loading screen. A toggle change marks the screen changed. Navigation through
 * CheckChangesAndProceed first saves the toggles if changed, then moves on whether or not the save
 * worked. Completing the request marks the project's QUOTE_REQUEST activity done if one is found,
 * sets the project to Complete and goes back.
 */
using System.Collections.Generic;
using Aldalix.FiniteStateMachine;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using App;
using System;
using System.Linq;

namespace Desktop {
    public class DesktopProcessQuotingState : State
    {

        DesktopStateMachine sm;

        App.Project _project;

        bool _isChanged;

        public DesktopProcessQuotingState(DesktopStateMachine stateMachine) : base("DesktopProcessQuotingState", stateMachine)
        {
            sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            sm.SideMenu.ShowMenu(true);

            // A project made from the id alone supplies the Id for loading; the loaded instance
            // replaces it in OnGetProjectSuccess.
            _project = new App.Project((string)parameters[0]);

            sm.SalespersonProcessQuoting_Label_ProjectName.text = "";
            // The toggles are reset before their listeners are added below, so these assignments
            // don't mark the screen as changed.
            sm.SalespersonProcessQuoting_Toggle_UploadDocument.isOn = false;
            sm.SalespersonProcessQuoting_Toggle_RequestSignature.isOn = false;
            sm.SalespersonProcessQuoting_Toggle_SendMessage.isOn = false;

            _isChanged = false;

            sm.SalespersonProcessQuoting_Canvas.enabled = true;
            sm.SalespersonProcessQuoting_Button_Back.onClick.AddListener(OnButtonBackClicked);
            sm.SalespersonProcessQuoting_Button_RequestMoreInformation.onClick.AddListener(OnRequestMoreInformation);
            sm.SalespersonProcessQuoting_Button_CompleteRequest.onClick.AddListener(OnCompleteRequestClicked);

            sm.SalespersonProcessQuoting_Button_UploadDocument.onClick.AddListener(GoToFiles);
            sm.SalespersonProcessQuoting_Button_RequestSignature.onClick.AddListener(GoToFiles);
            sm.SalespersonProcessQuoting_Button_SendMessage.onClick.AddListener(GoToGroupChat);

            sm.SalespersonProcessQuoting_Toggle_UploadDocument.onValueChanged.AddListener(ToggleClicked);
            sm.SalespersonProcessQuoting_Toggle_RequestSignature.onValueChanged.AddListener(ToggleClicked);
            sm.SalespersonProcessQuoting_Toggle_SendMessage.onValueChanged.AddListener(ToggleClicked);

            // The loading screen turned on here is turned off in OnGetProjectSuccess.
            AppManager.SetLoadingScreen(true);
            sm.StartCoroutine(_project.GetWithTask<App.Project>(OnGetProjectSuccess, null, false, false, true));
        }

        public override void Exit() {
            base.Exit();
            sm.SalespersonProcessQuoting_Canvas.enabled = false;
            sm.SalespersonProcessQuoting_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            sm.SalespersonProcessQuoting_Button_RequestMoreInformation.onClick.RemoveListener(OnRequestMoreInformation);
            sm.SalespersonProcessQuoting_Button_CompleteRequest.onClick.RemoveListener(OnCompleteRequestClicked);

            sm.SalespersonProcessQuoting_Button_UploadDocument.onClick.RemoveListener(GoToFiles);
            sm.SalespersonProcessQuoting_Button_RequestSignature.onClick.RemoveListener(GoToFiles);
            sm.SalespersonProcessQuoting_Button_SendMessage.onClick.RemoveListener(GoToGroupChat);

            sm.SalespersonProcessQuoting_Toggle_UploadDocument.onValueChanged.RemoveListener(ToggleClicked);
            sm.SalespersonProcessQuoting_Toggle_RequestSignature.onValueChanged.RemoveListener(ToggleClicked);
            sm.SalespersonProcessQuoting_Toggle_SendMessage.onValueChanged.RemoveListener(ToggleClicked);
        }

        public override bool Validate()
        {
            // Rejects a missing parameter, null, a non-string or an empty string; for example, a
            // parameter of 42 fails.
            if (parameters.Length < 1)
            {
                return false;
            }
            else
            {
                if (parameters[0] == null || parameters[0].GetType() != typeof(string) || (string)parameters[0] == "")
                {
                    return false;
                }
            }

            return true;
        }

        void OnGetProjectSuccess(App.Project project)
        {

            _project = project;

            sm.SalespersonProcessQuoting_Label_ProjectName.text = _project.Name;
            // Listeners are already attached here, so any toggle whose value changes fires
            // ToggleClicked and sets _isChanged.
            sm.SalespersonProcessQuoting_Toggle_UploadDocument.isOn = _project.ProjectRequest_IsDocumentUploaded;
            sm.SalespersonProcessQuoting_Toggle_RequestSignature.isOn = _project.ProjectRequest_IsSignatureRequested;
            sm.SalespersonProcessQuoting_Toggle_SendMessage.isOn = _project.ProjectRequest_IsMessageSent;

            AppManager.SetLoadingScreen(false);

        }

        public override void Clear()
        {
            // Only the project is dropped; _isChanged is reset by the next Enter.
            _project = null;
        }

        void OnButtonBackClicked()
        {
            // Two actions are given: one saves any toggle changes and goes back, the other runs
            // the same completion path as Complete Request.
            sm.Popup_ConfirmationPopup_TitleSubtitle.Display(true, false, "Exit", "Finish Now", "Finish this request?", "If you exit now, your progress will be saved, but the request won't be submitted. The client can still cancel until you finish.", 
            () => {
                // Back
                CheckChangesAndProceed(() => {
                    sm.Back();
                });
            },
            CompeteRelatedActivity);
        }

        void GoToFiles()
        {
            CheckChangesAndProceed(() =>
            {
                // The files tab is passed as the second parameter so the overview opens on that
                // tab.
                sm.ChangeState(sm.projectOverviewState, _project.Id, ProjectOverViewState.ProjectOverviewTabs.FILES);
            });
        }

        void GoToGroupChat()
        {
            CheckChangesAndProceed(() =>
            {
                sm.ChangeState(sm.projectGroupChatState, _project.Id);
            });
        }

        void OnRequestMoreInformation()
        {
            CheckChangesAndProceed(() =>
            {
                sm.ChangeState(sm.salespersonRequestMoreInformationState, _project.Id);
            });
        }

        void ToggleClicked(bool isOn) {
            // The new value is ignored; any change, even flipping a toggle back, counts as
            // changed.
            _isChanged = true;
        }

        void CheckChangesAndProceed(System.Action onCheck) {
            if (!_isChanged) {
                onCheck();
                return;
            }

            // The toggle values are copied into the project only when something changed; otherwise
            // navigation happens without a save.
            _project.ProjectRequest_IsDocumentUploaded = sm.SalespersonProcessQuoting_Toggle_UploadDocument.isOn;
            _project.ProjectRequest_IsSignatureRequested = sm.SalespersonProcessQuoting_Toggle_RequestSignature.isOn;
            _project.ProjectRequest_IsMessageSent = sm.SalespersonProcessQuoting_Toggle_SendMessage.isOn;

            // Both outcomes call onCheck, so navigation goes ahead even when the save fails, and
            // the change is not retried.
            _project.AddOrUpdateDb(() => {
                //Success
                onCheck();
            }, (error) => {
                // Fail
                onCheck();
            });
        }

        void OnCompleteRequestClicked() {
            // No first action is given, so cancelling just closes the popup.
            sm.Popup_ConfirmationPopup_TitleSubtitle.Display(true, false, "Cancel", "Confirm", "Complete request", "Are you sure you’ve completed all the tasks in your checklist?", null, CompeteRelatedActivity);
        }

        void CompeteRelatedActivity() {
            // An empty Activity is used only to run the query, filtered by ProjectId equal to this
            // project's Id.
            Activity activity = new Activity();
            sm.StartCoroutine(activity.GetAllWithTask<Activity>((List<Activity> activities) =>
            {
                // Only the first QUOTE_REQUEST activity found is marked completed; any others are
                // left as they are.
                Activity quoteRequestActivity = activities.FirstOrDefault(item => item.Type == ActivityTypes.QUOTE_REQUEST);

                if (quoteRequestActivity != null)
                {
                    quoteRequestActivity.IsCompleted = true;
                    quoteRequestActivity.AddOrUpdateDb(MarkProjectCompleted);
                }
                else
                {
                    MarkProjectCompleted();
                }
            },
            (string error) =>
            {
                // A failed activity fetch still completes the project.
                MarkProjectCompleted();
            },
            new Dictionary<string, string>() { { "ProjectId", _project.Id } }));
        }

        void MarkProjectCompleted() {
            _project.Status = ProjectStatus.Complete;
            _project.SubStatus = ProjectSubStatus.None;
            _project.CurrentRequesterId = "";
            // On success the state goes back; on failure only the loading screen is hidden and the
            // user stays here.
            _project.AddOrUpdateDb(sm.Back, OnProjectUpdateFail);
        }

        void OnProjectUpdateFail(string error) {
            AppManager.SetLoadingScreen(false);
        }
    }
}
