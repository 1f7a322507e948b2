/*
 * Customer version of the call-scheduling screen. Before the inherited ScheduleCallState logic
 * runs, Enter points the base-class fields at this screen's canvas, buttons, calendar, time-slot
 * toggles and availability list. It then fills the caller, callee and customer identities from the
 * signed-in user and fetches the associated salesperson, after which the calendar jumps to today.
 * Once a call is scheduled, GoToNextState passes that call to the confirmation state.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace App
{
    public class CustomerScheduleState : ScheduleCallState
    {
        private AppStateMachine _sm;

        public CustomerScheduleState(AppStateMachine stateMachine) : base("CustomerScheduleState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            // These widget references are assigned before base.Enter() is called, so they are
            // already in place when the inherited entry logic runs.
            canvas = _sm.CustomerViewsScheduleCall_Canvas;
            contentScrollRect = _sm.CustomerViewsScheduleCall_ScrollRect_Content;
            contentRectTransform = _sm.CustomerViewsScheduleCall_RectTransform_Content;
            button_Back = _sm.CustomerViewsScheduleCall_Button_Back;
            button_Schedule = _sm.CustomerViewsScheduleCall_Button_Schedule;
            calendarPicker_Calendar = _sm.CustomerViewsScheduleCall_CalendarPicker_Calendar;
            toggleGroup_TimeSlots = _sm.CustomerViewsScheduleCall_ToggleGroup_TimeSlots;
            listViewer_AvailableTimes = _sm.CustomerViewsScheduleCall_ListViewer_AvailableTimes;
            NoAvailableTimesLabel = _sm.CustomerViewsScheduleCall_Label_NoAvailabilities;

            contentHeightBase = 1422;

            // The signed-in customer is both caller and customer, and the user's AssociatedUserId
            // is both callee and salesperson.
            companyId = _sm.AuthManager.User.CompanyId;
            callerId = _sm.AuthManager.User.Id;
            calleeId = _sm.AuthManager.User.AssociatedUserId; // always the salesperson
            customerId = _sm.AuthManager.User.Id;
            customer = _sm.AuthManager.User;
            localUser = _sm.AuthManager.User;
            salespersonId = _sm.AuthManager.User.AssociatedUserId;

            base.Enter();
            
            // When AssociatedUserId is null, no fetch starts, so neither the loading screen nor
            // the calendar is touched here.
            if (salespersonId != null)
            {
                User user = new User(salespersonId);
                _sm.StartCoroutine(user.GetWithTask<User>(
                (User user) => {
                    salesperson = user;
                    remoteUser = user; // since customer
                    AppManager.SetLoadingScreen(false);
                    calendarPicker_Calendar.GoToToday();
                },
                (string error) =>
                {
                    // If the salesperson cannot be loaded, the state machine leaves this screen.
                    _sm.Back();
                }));
            }
        }

        public override void Exit()
        {
            base.Exit();
        }

        public override void UpdateLogic()
        {
            base.UpdateLogic();
        }

        public override bool Validate()
        {
            return base.Validate();
        }

        public override void Display()
        {
            base.Display();
        }

        public override void Clear()
        {
            base.Clear();
        }

        protected override void GoToNextState()
        {
            AppManager.SetLoadingScreen(false);
            // The scheduled call is the only parameter, which is what
            // CustomerScheduleToHomeState.Validate requires.
            _sm.ChangeState(_sm.customerScheduleToHomeState, call);
        }
    }
}
