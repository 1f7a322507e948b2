/*
 * Sets up the shared schedule-a-call screen for a salesperson booking a call with a customer.
 * Enter points the base state's UI fields at the salesperson screen objects, uses the logged-in
 * user as caller and the second parameter as the customer, runs base.Enter, then loads the
 * customer record. GoToNextState moves to the salesperson home transition and passes the call
 * along.
 */
using UnityEngine;
using UnityEngine.UI;
using Aldalix.FiniteStateMachine;
using App;

public class SalespersonScheduleState : ScheduleCallState
{
    private AppStateMachine _sm;

    public SalespersonScheduleState(AppStateMachine stateMachine) : base("SalespersonScheduleState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        // The base state's UI fields are taken from the state machine's salesperson screen
        // references, all before base.Enter() is called.
        canvas = _sm.SalespersonScheduleCall_Canvas;
        contentScrollRect = _sm.SalespersonScheduleCall_ScrollRect_Content;
        contentRectTransform = _sm.SalespersonScheduleCall_RectTransform_Content;
        button_Back = _sm.SalespersonScheduleCall_Button_Back;
        button_Schedule = _sm.SalespersonScheduleCall_Button_Schedule;
        calendarPicker_Calendar = _sm.SalespersonScheduleCall_CalendarPicker_Calendar;
        toggleGroup_TimeSlots = _sm.SalespersonScheduleCall_ToggleGroup_TimeSlots;
        listViewer_AvailableTimes = _sm.SalespersonScheduleCall_ListViewer_AvailableTimes;
        NoAvailableTimesLabel = _sm.SalespersonScheduleCall_Label_NoAvailabilities;

        contentHeightBase = 1422f;
        companyId = _sm.AuthManager.User.CompanyId;

        // The logged-in user is caller, salesperson and local user at once, while parameters[1]
        // serves as both callee id and customer id.
        callerId = _sm.AuthManager.User.Id;
        calleeId = parameters[1].ToString();

        salesperson = _sm.AuthManager.User;
        salespersonId = _sm.AuthManager.User.Id;
        localUser = _sm.AuthManager.User;

        customerId = parameters[1].ToString();

        base.Enter();

        User customer = new User(customerId);
        // Only a successful fetch sets customer and remoteUser, hides the loading screen and moves
        // the calendar to today; a failed fetch leaves the screen through Back.
        _sm.StartCoroutine(customer.GetWithTask<User>(user =>
        {
            this.customer = user;
            remoteUser = user;

            AppManager.SetLoadingScreen(false);
            calendarPicker_Calendar.GoToToday();
        },
        error =>
        {
            _sm.Back();
        }));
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
        // Exactly two parameters are required, since Enter reads index 1 as the customer id.
        if (parameters.Length != 2)
            return false;

        if (parameters[0] != null && parameters[0].GetType() == typeof(Call))
            return true;

        if (parameters[1] != null && parameters[1].GetType() == typeof(string))
            return true;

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

    protected override void GoToNextState()
    {
        AppManager.SetLoadingScreen(false);
        _sm.ChangeState(_sm.salespersonScheduleToHomeState, call);
    }
}
