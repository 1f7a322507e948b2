/*
 * Lets a customer edit their first and last name. Enter fills the inputs from the signed-in user
 * and wires listeners so each edit re-runs Display, which enables Save only when both names hold
 * non-blank text. Save sends both names to the database. On success it copies them to the
 * in-memory user and returns to the previous screen.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

namespace App
{
    public class CustomerChangeInformation : Aldalix.FiniteStateMachine.State
    {
        private AppStateMachine _sm; 

        public CustomerChangeInformation(AppStateMachine stateMachine) : base("CustomerChangeInformation", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            _sm.CustomerViewsChangeInformation_Canvas.enabled = true;

            _sm.CustomerViewsChangeInformation_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.CustomerViewsChangeInformation_Button_SaveChanges.onClick.AddListener(OnSaveChangesClicked);
            // Attached before the inputs are filled below, so filling them can already trigger
            // Display through these listeners.
            _sm.CustomerViewsChangeInformation_Input_FirstName.onValueChanged.AddListener(OnFirstNameChanged);
            _sm.CustomerViewsChangeInformation_Input_LastName.onValueChanged.AddListener(OnLastNameChanged);

            _sm.CustomerViewsChangeInformation_Input_FirstName.text = _sm.AuthManager.User.FirstName;
            _sm.CustomerViewsChangeInformation_Input_LastName.text = _sm.AuthManager.User.LastName;

            // Still called directly, which covers the case where the filled text equals what the
            // inputs already held and no change event fires.
            Display();
        }

        public override void UpdateLogic()
        {
            base.UpdateLogic();
        }

        public override void Exit()
        {
            base.Exit();
            _sm.CustomerViewsChangeInformation_Canvas.enabled = false;

            _sm.CustomerViewsChangeInformation_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.CustomerViewsChangeInformation_Button_SaveChanges.onClick.RemoveListener(OnSaveChangesClicked);
            _sm.CustomerViewsChangeInformation_Input_FirstName.onValueChanged.RemoveListener(OnFirstNameChanged);
            _sm.CustomerViewsChangeInformation_Input_LastName.onValueChanged.RemoveListener(OnLastNameChanged);
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Display()
        {
            base.Display();

            // The trim is used only for this check. A first name of three spaces leaves Save
            // disabled, while a name padded with spaces still passes.
            if (_sm.CustomerViewsChangeInformation_Input_FirstName.text.Trim() == "" || _sm.CustomerViewsChangeInformation_Input_LastName.text.Trim() == "")
            {
                _sm.CustomerViewsChangeInformation_Button_SaveChanges.interactable = false;
                return;
            }
            _sm.CustomerViewsChangeInformation_Button_SaveChanges.interactable = true;
        }
        public override void Clear()
        {
            base.Clear();

        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnSaveChangesClicked()
        {
            User user = _sm.AuthManager.User;

            System.Collections.Generic.Dictionary<string, object> updateFromDbFields = new();
            // nameof gives the keys FirstName and LastName. The input text is sent untrimmed.
            updateFromDbFields.Add(nameof(user.FirstName), _sm.CustomerViewsChangeInformation_Input_FirstName.text);
            updateFromDbFields.Add(nameof(user.LastName), _sm.CustomerViewsChangeInformation_Input_LastName.text);

            // Only a success callback is passed, so this state takes no action of its own when the
            // update fails.
            user.UpdatePropertiesFromDb(updateFromDbFields, 
                delegate
                {
                    AppManager.SetLoadingScreen(false);
                    // The inputs are read again when the callback runs. The in-memory user changes
                    // only after the database write has succeeded.
                    _sm.AuthManager.User.FirstName = _sm.CustomerViewsChangeInformation_Input_FirstName.text;
                    _sm.AuthManager.User.LastName = _sm.CustomerViewsChangeInformation_Input_LastName.text;
                    _sm.Back();
                });
        }

        private void OnFirstNameChanged(string value)
        {
            Display();
        }

        private void OnLastNameChanged(string value)
        {
            Display();
        }
    }
}
