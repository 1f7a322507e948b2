/*
 * Runs the admin screen that chooses whether the home screen's call-to-action shows calls or
 * projects, using two toggles tied to the company's ShowCalls flag. Enter shows the side menu and
 * canvas, fetches the user's company in a coroutine, sets the toggles from ShowCalls and then
 * attaches the handlers. Exit stops the task running on the state machine and detaches everything.
 * Saving writes the Call toggle into ShowCalls and leaves the screen once the write succeeds.
 */
using UnityEngine;
using UnityEngine.UI;
using App;

namespace Desktop
{
    public class DesktopAdminHomeScreenCTAState : global::Aldalix.FiniteStateMachine.State
    {
        private DesktopStateMachine _sm;
        /// <summary>
        /// Holds the company being edited; the fetch callback's parameter has the same name, so the
        /// assignment there uses this.company.
        /// </summary>
        private Company company = new Company();
        private bool _isChangeMade = false;
        public DesktopAdminHomeScreenCTAState(DesktopStateMachine stateMachine) : base("DesktopAdminHomeScreenCTAState", stateMachine)
        {
            _sm = stateMachine;
        }
        #region State machine callbacks
        public override void Enter()
        {
            base.Enter();
            _sm.SideMenu.ShowMenu(true);
            _sm.AdminHomeScreenCTAState_Canvas.enabled = true;
            _isChangeMade = false;
            Company companyCache = new Company(_sm.AuthManager.User.CompanyId);
            _sm.StartCoroutine(companyCache.GetWithTask<Company>(
                delegate (Company company)
                {
                    if (company == null)
                    {
                        string error = "Could not find company";
                        Debug.LogError(error);
                        _sm.Popup_ErrorMessagePopup.Display(error);
                        _sm.Back();
                        return;
                    }
                    this.company = company;
                    // The two toggles are set as opposites of the single flag, before the
                    // listeners are attached, so filling them in does not count as a change.
                    _sm.AdminHomeScreenCTAState_CallToggle.isOn = company.ShowCalls;
                    _sm.AdminHomeScreenCTAState_ProjectToggle.isOn = !company.ShowCalls;

                    _sm.AdminHomeScreenCTAState_BackButton.onClick.AddListener(OnButtonBackClicked);
                    _sm.AdminHomeScreenCTAState_CallToggle.onValueChanged.AddListener(OnToggleSelected);
                    _sm.AdminHomeScreenCTAState_ProjectToggle.onValueChanged.AddListener(OnToggleSelected);
                    _sm.AdminHomeScreenCTAState_SaveButton.onClick.AddListener(OnSaveClick);
                    AppManager.SetLoadingScreen(false);
                },
                delegate (string error)
                {
                    // On a fetch error, the running task is stopped and the state goes back
                    // without a popup.
                    global::Aldalix.UniTaskUtility.StopRun(_sm);
                    _sm.Back();
                })
            ); ;
        }

        public override void Exit()
        {
            // The task is stopped before base.Exit, the same order as on the fetch error path.
            global::Aldalix.UniTaskUtility.StopRun(_sm);
            base.Exit();

            _sm.AdminHomeScreenCTAState_Canvas.enabled = false;

            _sm.AdminHomeScreenCTAState_BackButton.onClick.RemoveListener(OnButtonBackClicked);
            _sm.AdminHomeScreenCTAState_CallToggle.onValueChanged.RemoveListener(OnToggleSelected);
            _sm.AdminHomeScreenCTAState_ProjectToggle.onValueChanged.RemoveListener(OnToggleSelected);
            _sm.AdminHomeScreenCTAState_SaveButton.onClick.RemoveListener(OnSaveClick);
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Clear()
        {
            base.Clear();
            company = null;
        }
        #endregion

        #region Methods
        private void OnButtonBackClicked()
        {
            if (!_isChangeMade)
            {
                _sm.Back();
                return;
            }
            // Here the save choice is OnSaveClick, which goes back by itself after a successful
            // write.
            _sm.Popup_ConfirmationPopup_Title.Display(false, false, "Exit without saving", "Save and exit", "Are you sure you want to leave, you'll loose all the changes you've done so far", _sm.Back, OnSaveClick);
        }
        private void OnToggleSelected(bool isOn)
        {
            _isChangeMade = true;
        }
        private void OnSaveClick()
        {
            // Unlike the other admin states in this document, Save with nothing changed leaves the
            // screen instead of staying.
            if (!_isChangeMade)
            {
                _sm.Back();
                return;
            }
            // Only the Call toggle is read: on means ShowCalls is true, off means projects,
            // whatever the Project toggle shows.
            company.ShowCalls = _sm.AdminHomeScreenCTAState_CallToggle.isOn;
            // A successful write goes straight back; this screen has no save-and-stay path.
            company.AddOrUpdateDb(_sm.Back, OnFailure);
        }

        private void OnFailure(string error)
        {
            string errorMessage = "Could not save changes : " + error;
            Debug.LogError(errorMessage);
            _sm.Popup_ErrorMessagePopup.Display(errorMessage);
            // A failed save also leaves the screen.
            _sm.Back();
        }


        #endregion
    }
}
