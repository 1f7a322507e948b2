/*
 * Specialises the personal-information step for a signed-in user. Enter points the base class's UI
 * fields at this screen's canvas, inputs, phone country dropdown and buttons, hides the side menu,
 * then runs the base Enter. After the base user-info update it moves to the next state, which ends
 * at the home state. Exit also deactivates the shared main back button.
 */
using App;

namespace Desktop
{
    public class DesktopUserPersonalInformationState : DesktopPersonalInformationState
    {
        private DesktopStateMachine _sm;

        public DesktopUserPersonalInformationState(DesktopStateMachine stateMachine) : base("DesktopUserPersonalInformationState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            // Assigned before base.Enter, so the references are set while it runs.
            canvas = _sm.userPersonalInformation_Canvas;
            firstNameInputField = _sm.userPersonalInformation_InputField_Firstname;
            lastNameInputField = _sm.userPersonalInformation_InputField_Lastname;
            phoneInputField = _sm.userPersonalInformation_InputField_Phone;
            phoneCountryCodeDropdown = _sm.userPersonalInformation_Dropdown_Phone;
            backButton = _sm.MainBackButton;
            mainActionButton = _sm.userPersonalInformation_Button_Continue;
            _sm.SideMenu.ShowMenu(false);
            base.Enter();
        }

        public override void Exit()
        {
            base.Exit();
            _sm.MainBackButton.gameObject.SetActive(false);
        }

        public override bool Validate()
        {
            return true;
        }

        protected override void UpdateUserInfo()
        {
            base.UpdateUserInfo();
            GoToNextState();
        }

        protected override void GoToNextState()
        {
            base.GoToNextState();
            _sm.GoToHomeState(false);
        }
    }
}
