/*
 * Adapts the shared schedule-call panel for a salesperson calling a customer. Open points the base
 * panel's fields at the salesperson schedule-call UI held by the state machine. It sets the
 * signed-in user as caller, salesperson and local user and the customer as callee, then calls the
 * base Open with the call. Next it loads the customer and stores it as both customer and remote
 * user, hides the loading screen and moves the calendar to today; if the load fails, it closes.
 * GoToNextState closes the panel and opens the schedule success panel for the call.
 */
namespace Desktop
{
    public class DesktopSalespersonScheduleCallPanel : DesktopScheduleCall
    {
        private DesktopStateMachine _sm;

        public DesktopSalespersonScheduleCallPanel(DesktopStateMachine stateMachine) : base(stateMachine)
        {
            _sm = stateMachine;
        }

        public void Open(App.Call call, string customerId)
        {
            canvas = _sm.SalespersonScheduleCall_Canvas;
            contentRectTransform = _sm.SalespersonScheduleCall_RectTransform_Content;
            button_Back = _sm.SalespersonScheduleCall_Button_Back;
            button_Schedule = _sm.SalespersonScheduleCall_Button_Schedule;
            calendarPicker_Calendar = _sm.SalespersonScheduleCall_CalendarPicker_Calendar;
            toggleGroup_TimeSlots = _sm.SalespersonScheduleCall_ToggleGroup_TimeSlots;
            listViewer_AvailableTimes = _sm.SalespersonScheduleCall_ListViewer_AvailableTimes;
            NoAvailableTimesLabel = _sm.SalespersonScheduleCall_Label_NoAvailabilities;
            this.CheckOnOutsideClick = _sm.SalespersonScheduleCall_OutSideClickChecker;

            companyId = _sm.AuthManager.User.CompanyId;
            callerId = _sm.AuthManager.User.Id;
            calleeId = customerId;

            salesperson = _sm.AuthManager.User;
            salespersonId = _sm.AuthManager.User.Id;
            localUser = _sm.AuthManager.User;

            this.customerId = customerId;
            // All the base fields above are assigned before this call, and the customer is still
            // being loaded when it runs.
            Open(call);

            App.User customerUser = new App.User(customerId);
            _sm.StartCoroutine(customerUser.GetWithTask<App.User>(user =>
            {
                customer = user;
                remoteUser = user;
                App.AppManager.SetLoadingScreen(false);
                calendarPicker_Calendar.GoToToday();
            }, error =>
            {
                Close();
            }));
        }


        protected override void GoToNextState()
        {
            App.AppManager.SetLoadingScreen(false);
            Close();
            _sm.scheduleSuccessPanel.Open(call);
        }
    }
}
