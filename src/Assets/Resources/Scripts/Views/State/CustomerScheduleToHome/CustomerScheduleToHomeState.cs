/*
 * Confirmation screen at the end of the customer's scheduling flow. It takes the scheduled Call
 * passed in, shows that call's date and time in the user's local time, and sends the user home
 * when the button is pressed.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace App
{

    /// <summary>
    /// Represents an CustomerScheduleToHomeState to manage user actions and system behaviors at third screen of customer's schedule flow.
    /// </summary>
    public class CustomerScheduleToHomeState : State
    {
        AppStateMachine _sm;
        DateTime dt;
        Call call;

        public CustomerScheduleToHomeState(AppStateMachine stateMachine) : base("CustomerScheduleToHomeState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            // Validate already requires exactly one Call parameter.
            call = parameters.Length == 1 ? (Call)parameters[0] : null;

            // Show UI
            _sm.CustomerViewsScheduleToHome_Canvas.enabled = true;
            _sm.CustomerViewsScheduleToHome_Button.onClick.AddListener(OnButtonGoHomeClick);

            // The text is built with the invariant culture, so month names and AM/PM appear in
            // English whatever the device settings are. For example, a local time of 14:05 shows
            // as "02:05 PM".
            dt = call.ScheduledDateTime.ToLocalTime(_sm.AuthManager.User);
            _sm.CustomerViewsScheduleToHome_Text.text = 
                $"Your call is scheduled for {dt.DayOfWeek}, {dt.Day} of {dt.ToString("MMMM", CultureInfo.InvariantCulture)}. Be here at {dt.ToString("hh:mm tt", CultureInfo.InvariantCulture)}.";
        }

        public override void UpdateLogic()
        {
            base.UpdateLogic();
        }

        public override void Exit()
        {
            base.Exit();

            // Hide UI
            _sm.CustomerViewsScheduleToHome_Canvas.enabled = false;
            _sm.CustomerViewsScheduleToHome_Button.onClick.RemoveListener(OnButtonGoHomeClick);
        }

        public override bool Validate()
        {
            // The type test uses GetType, so it needs exactly Call; a subclass instance fails
            // validation.
            if (parameters.Length == 1 && parameters[0] != null && parameters[0].GetType() == typeof(Call))
            {
                return true;
            }
            return false;
        }

        public override void Display()
        {
            base.Display();
        }

        public override void Clear()
        {
            base.Clear();
            // The stored call is dropped so that a later entry cannot show stale data.
            call = null;
        }

        private void OnButtonGoHomeClick()
        {
            // The home state is entered with no parameters.
            _sm.ChangeState(_sm.customerHomeState);
        }
    }
}
