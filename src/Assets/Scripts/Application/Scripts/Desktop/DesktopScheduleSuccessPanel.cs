/*
 * Shows the confirmation panel after a call is scheduled, with its time given in the signed-in
 * user's local time. Open shows the canvas, wires the OK button and outside clicks to Close, and
 * builds the message text. Close hides the canvas, removes the same handlers and forgets the call.
 */
using System;
using System.Globalization;
using UnityEngine.Events;
using App;
using UnityEngine;

namespace Desktop
{
    public class DesktopScheduleSuccessPanel
    {
        private DesktopStateMachine _sm;
        private DateTime dt;
        private bool _isOpen;
        private Call call;

        public DesktopScheduleSuccessPanel(DesktopStateMachine stateMachine)
        {
            _sm = stateMachine;
        }

        public void Open(Call call)
        {
            _isOpen = true;
            
            this.call = call;
            
            _sm.SalespersonScheduleToHome_Canvas.enabled = true;
            _sm.SalespersonScheduleToHome_Button.onClick.AddListener(OnButtonOkClick);
            
            // Set text.
            dt = call.ScheduledDateTime.ToLocalTime(_sm.AuthManager.User);
            // Uses the invariant culture, so month names and the 12-hour "hh:mm tt" time, such as
            // 02:30 PM, stay in English whatever the machine locale.
            _sm.SalespersonScheduleToHome_Text.text =
                $"Your call is scheduled for {dt.DayOfWeek}, {dt.Day} of {dt.ToString("MMMM", CultureInfo.InvariantCulture)}. Be here at {dt.ToString("hh:mm tt", CultureInfo.InvariantCulture)}.";

            _sm.SalespersonScheduleToHome_OutSideClickChecker.AddListener(OnButtonOkClick);
        }

        public void Close()
        {
            // Makes repeated closes, such as an OK click and an outside click, a no-op.
            if (!_isOpen)
                return;
            
            _sm.SalespersonScheduleToHome_Canvas.enabled = false;
            _sm.SalespersonScheduleToHome_Button.onClick.RemoveListener(OnButtonOkClick);
            
            _sm.SalespersonScheduleToHome_OutSideClickChecker.RemoveListener(OnButtonOkClick, false);
            
            call = null;
            
            _isOpen = false;
        }
        
        private void OnButtonOkClick()
        {
            Close();
        }
    }
}
