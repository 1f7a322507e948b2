/*
 * Signup version of the personal-information screen. Enter binds the inherited canvas, name and
 * phone inputs, country-code dropdown and buttons to this screen's objects on the state machine
 * before calling base.Enter, so the shared base logic runs against them. Most overrides only
 * forward to the base, and Validate always returns true.
 */
using UnityEngine;

namespace App
{
    public class UserPersonalInformationState : PersonalInformationState
        {
            AppStateMachine _sm;

            public UserPersonalInformationState(AppStateMachine stateMachine) : base("UserPersonalInformationState", stateMachine)
            {
                _sm = stateMachine;
            }

            public override void Enter()
            {
                canvas = _sm.userPersonalInformation_Canvas;

                firstNameInputField = _sm.userPersonalInformation_InputField_Firstname;
                lastNameInputField = _sm.userPersonalInformation_InputField_Lastname;
                phoneInputField = _sm.userPersonalInformation_InputField_Phone;
                phoneCountryCodeDropdown = _sm.userPersonalInformation_Dropdown_Phone;
                backButton = _sm.userPersonalInformation_Button_Back;
                mainActionButton = _sm.userPersonalInformation_Button_Continue;

                // Must come after the assignments above so the base works on this screen's
                // objects.
                base.Enter();
            }

            public override void UpdateLogic()
            {
                base.UpdateLogic();
            }

            public override void Exit()
            {
                base.Exit();
            }

            public override bool Validate()
            {
            return true;
            }

        public override void Display()
            {
                base.Display();
            }

            public override void Clear()
            {
                base.Clear();
            }

            protected override bool CanUpdatePersonalInformation()
            {
                return base.CanUpdatePersonalInformation();
            }

            protected override void UpdateUserInfo()
            {
                // GoToNextState is called as soon as the base method returns.
                base.UpdateUserInfo();

                GoToNextState();
            }


        protected override void GoToNextState()
        {
            base.GoToNextState();


            // Runs after the base's own next-state behaviour and sends the user home. SetPassword
            // uses the same call.
            _sm.GoToHomeState(false);
        }
    }
}
