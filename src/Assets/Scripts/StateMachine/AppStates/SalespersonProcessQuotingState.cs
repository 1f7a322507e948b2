/*
 * Drives the salesperson's quote-processing screen for one project: Enter takes a project id,
 * shows the canvas, wires the buttons and checklist toggles, and loads the project so the toggles
 * show its saved flags. Toggle edits only set a dirty flag; the navigation actions go through
 * CheckChangesAndProceed, which writes the toggle states into the project and saves it before
 * leaving. Completing the request, from the Complete button or the back popup, first marks the
 * project's quote-request activity done, then sets the project to Complete and returns to the
 * previous state. Exit removes every listener Enter added, so each visit starts with exactly one
 * set.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Aldalix.FiniteStateMachine;
using System.Collections.Generic;
using System.Linq;
using static App.ConfirmationPopup;
using BoldSign.Api.Models.Response;
using BoldSign.Api.Models;

namespace App
{

    public class SalespersonProcessQuotingState : State
    {
        AppStateMachine _sm;
        Project _project;
        /// <summary>
        /// Set by any toggle value change; it tells CheckChangesAndProceed whether the checklist
        /// must be saved before leaving.
        /// </summary>
        bool _isChanged;

        public SalespersonProcessQuotingState(AppStateMachine stateMachine) : base(
            "SalespersonProcessQuotingState",  // state name
            stateMachine                       // State Machine
        )
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            // Validate has already ensured parameters[0] is a non-empty string; this object
            // carries only the id used for the fetch and is replaced by the loaded project in
            // OnGetProjectSuccess.
            _project = new Project((string)parameters[0]);

            _sm.SalespersonProcessQuoting_Label_ProjectName.text = "";
            // The toggles are reset before their listeners are added below, so these resets do not
            // mark the screen as changed.
            _sm.SalespersonProcessQuoting_Toggle_UploadDocument.isOn = false;
            _sm.SalespersonProcessQuoting_Toggle_RequestSignature.isOn = false;
            _sm.SalespersonProcessQuoting_Toggle_SendMessage.isOn = false;
            _isChanged = false;

            _sm.SalespersonProcessQuoting_Canvas.enabled = true;

            _sm.SalespersonProcessQuoting_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonProcessQuoting_Button_UploadDocument.onClick.AddListener(GoToFiles);
            _sm.SalespersonProcessQuoting_Button_RequestSignature.onClick.AddListener(GoToFiles);
            _sm.SalespersonProcessQuoting_Button_RequestMoreInformation.onClick.AddListener(OnRequestMoreInformation);
            _sm.SalespersonProcessQuoting_Button_SendMessage.onClick.AddListener(GoToGroupChat);
            _sm.SalespersonProcessQuoting_Button_CompleteRequest.onClick.AddListener(OnCompleteRequestClicked);            
            _sm.SalespersonProcessQuoting_Toggle_UploadDocument.onValueChanged.AddListener(ToggleClicked);
            _sm.SalespersonProcessQuoting_Toggle_RequestSignature.onValueChanged.AddListener(ToggleClicked);
            _sm.SalespersonProcessQuoting_Toggle_SendMessage.onValueChanged.AddListener(ToggleClicked);

            // The loading screen stays up until OnGetProjectSuccess hides it.
            AppManager.SetLoadingScreen(true);        
            _sm.StartCoroutine(_project.GetWithTask<Project>(OnGetProjectSuccess, null));
        }

        public override void Exit()
        {
            base.Exit();

            _sm.SalespersonProcessQuoting_Canvas.enabled = false;

            _sm.SalespersonProcessQuoting_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonProcessQuoting_Button_UploadDocument.onClick.RemoveListener(GoToFiles);
            _sm.SalespersonProcessQuoting_Button_RequestSignature.onClick.RemoveListener(GoToFiles);
            _sm.SalespersonProcessQuoting_Button_RequestMoreInformation.onClick.RemoveListener(OnRequestMoreInformation);
            _sm.SalespersonProcessQuoting_Button_SendMessage.onClick.RemoveListener(GoToGroupChat);
            _sm.SalespersonProcessQuoting_Button_CompleteRequest.onClick.RemoveListener(OnCompleteRequestClicked);            
            _sm.SalespersonProcessQuoting_Toggle_UploadDocument.onValueChanged.RemoveListener(ToggleClicked);
            _sm.SalespersonProcessQuoting_Toggle_RequestSignature.onValueChanged.RemoveListener(ToggleClicked);
            _sm.SalespersonProcessQuoting_Toggle_SendMessage.onValueChanged.RemoveListener(ToggleClicked);
        }

        public override bool Validate()
        { 
            // Enter casts parameters[0] to string and uses it as the project id, so anything other
            // than a non-empty string is rejected here.
            if (parameters.Length < 1) return false;
            if (parameters[0] == null || parameters[0].GetType() != typeof (string) || (string)parameters[0] == "") return false;          
            return true;
        }

        void OnGetProjectSuccess(Project project)
        {
            _project = project;
            _sm.SalespersonProcessQuoting_Label_ProjectName.text = _project.Name;
            _sm.SalespersonProcessQuoting_Toggle_UploadDocument.isOn = _project.ProjectRequest_IsDocumentUploaded;
            _sm.SalespersonProcessQuoting_Toggle_RequestSignature.isOn = _project.ProjectRequest_IsSignatureRequested;
            _sm.SalespersonProcessQuoting_Toggle_SendMessage.isOn = _project.ProjectRequest_IsMessageSent;
            AppManager.SetLoadingScreen(false);              
        }

        public override void Clear()
        {
            _project = null;
        }

        void OnButtonBackClicked()
        {
            // The first callback saves any checklist changes and then returns to the previous
            // state; the second runs the same completion chain that the Complete request popup
            // passes in its second slot.
            _sm.Popup_ConfirmationPopup_TitleSubtitle.Display(true, false, "Exit", "Finish Now", "Finish this request?", "If you exit now, your progress will be saved, but the request won't be submitted. The client can still cancel until you finish.", 
            () => { 
                CheckChangesAndProceed(() => {
                    _sm.Back(); 
                });
            }, 
            CompeteRelatedActivity);
        }

        void OnRequestMoreInformation()
        {
            CheckChangesAndProceed(()=>{
                _sm.ChangeState(_sm.salespersonRequestMoreInformationState, new object[] {_project.Id});
            });
        }

        void GoToFiles()
        {
            CheckChangesAndProceed(()=>{
                _sm.ChangeState(_sm.projectFilesState, new object[] {_project.Id});
            });
        }

        void GoToGroupChat()
        {
            CheckChangesAndProceed(()=>{
                _sm.ChangeState(_sm.projectGroupChatState, new object[] {_project.Id});
            });
        }

        void ToggleClicked(bool isOn)
        {
            _isChanged = true;
        }

        /// <summary>
        /// Runs onCheck straight away when nothing changed; otherwise it copies the three toggle
        /// states onto the project and saves it, calling onCheck whether the save succeeds or
        /// fails, so a failed save does not block navigation.
        /// </summary>
        void CheckChangesAndProceed(System.Action onCheck)
        {
            if (!_isChanged){
                onCheck();
                return;
            }
            _project.ProjectRequest_IsDocumentUploaded = _sm.SalespersonProcessQuoting_Toggle_UploadDocument.isOn;
            _project.ProjectRequest_IsSignatureRequested = _sm.SalespersonProcessQuoting_Toggle_RequestSignature.isOn;
            _project.ProjectRequest_IsMessageSent = _sm.SalespersonProcessQuoting_Toggle_SendMessage.isOn;  
            _project.AddOrUpdateDb(onSuccess: ()=>{
                onCheck();
            }, onFailure: (string error)=>{             
                onCheck();
            });         
        }

        void OnCompleteRequestClicked()
        {   
            _sm.Popup_ConfirmationPopup_TitleSubtitle.Display(true, false, "Cancel", "Confirm", "Complete request", "Are you sure you’ve completed all the tasks in your checklist?", null, 
                CompeteRelatedActivity);
        }

        void CompeteRelatedActivity()
        {
            var activity = new Activity();
            // Fetches the activities filtered by this project's id; only the first one of type
            // QUOTE_REQUEST is marked completed, and the project is marked complete after that
            // activity save succeeds.
            _sm.StartCoroutine(activity.GetAllWithTask<Activity>((activities)=>{
                var item = activities.FirstOrDefault(item=>item.Type==ActivityTypes.QUOTE_REQUEST);
                if (item != null){
                    item.IsCompleted = true;
                    item.AddOrUpdateDb(onSuccess: MarkProjectCompleted);
                    return;
                }
                // With no quote-request activity, and likewise when the fetch fails below, the
                // project is completed directly.
                MarkProjectCompleted();
            }, (string error)=>{                
                MarkProjectCompleted();
            }, new Dictionary<string, string> { { "ProjectId", _project.Id } }));
        }

        void MarkProjectCompleted()
        {
            // Completion also clears the sub-status and the current requester id, then saves; on
            // success the machine goes back, and on failure OnProjectUpdateFail only hides the
            // loading screen and this screen stays open.
            _project.Status = ProjectStatus.Complete;
            _project.SubStatus = ProjectSubStatus.None;        
            _project.CurrentRequesterId = "";
            _project.AddOrUpdateDb(onSuccess: _sm.Back, onFailure: OnProjectUpdateFail);
        }

        void OnProjectUpdateFail(string error)
        {
            AppManager.SetLoadingScreen(false);                              
        }
    }

}
