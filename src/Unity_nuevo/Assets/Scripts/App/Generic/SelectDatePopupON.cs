/*
 * Shows the calendar popup and reports the outcome through two callbacks. Enter reads the
 * selected-date and cancel delegates from the parameters, enables the canvas, resets and redraws
 * the calendar, and subscribes to day clicks and both back buttons. A day click passes the date to
 * the first callback and a back button calls the second. Either then switches the machine to its
 * off state, and this state's Exit hides the canvas and removes the listeners.
 */
using System;
using UnityEngine.Events;
using Aldalix.FiniteStateMachine;


namespace App
{
    public class SelectDatePopupON : State
    {
        ActivityFilter filter;
        OnSelectDatePopup_SelectedDate onSelectedDate;
        OnSelectDatePopup_Cancel onCancel;

        //Composition
        protected SelectDateStateMachine _sm;



        public SelectDatePopupON(SelectDateStateMachine stateMachine)
            : base("SelectDatePopupON", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            onSelectedDate = (OnSelectDatePopup_SelectedDate)parameters[0];
            onCancel = (OnSelectDatePopup_Cancel)parameters[1];
            _sm.Canvas.enabled = true;
            _sm.CalendarPicker.ResetSelectedDate();
            _sm.CalendarPicker.Display();
            _sm.CalendarPicker.OnCalendarDayClickEvent.AddListener(OnCalendarDayClickEvent);
            _sm.BackButton1.onClick.AddListener(Back);
            _sm.BackButton2.onClick.AddListener(Back);

        }

        public override void UpdateLogic()
        {
            base.UpdateLogic();
        }

        public override void Exit()
        {
            base.Exit();
            _sm.Canvas.enabled = false;
            _sm.CalendarPicker.OnCalendarDayClickEvent.RemoveListener(OnCalendarDayClickEvent);
            _sm.BackButton1.onClick.RemoveListener(Back);
            _sm.BackButton2.onClick.RemoveListener(Back);
        }

        public override bool Validate()
        {
            if (parameters.Length != 2) { return false; }
            // Enter casts both items directly, so the exact delegate types are required.
            if(parameters[0].GetType() != typeof(OnSelectDatePopup_SelectedDate)) { return false; }
            if (parameters[1].GetType() != typeof(OnSelectDatePopup_Cancel)) { return false; }
            return true;
        }


        private void OnCalendarDayClickEvent(DateTime datetime)
        {
            // The callback runs first; a caller may change its own states inside it, and this
            // popup still closes afterwards.
            onSelectedDate.Invoke(datetime);
            _sm.ChangeState(_sm.selectDatePopupOFF);
        }

        private void Back()
        {
            onCancel.Invoke();
            _sm.ChangeState(_sm.selectDatePopupOFF);
        }
    }
}
