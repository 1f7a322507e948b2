/*
 * Shows when a call is scheduled, in the user's local time, with a button that goes to the
 * salesperson home state. The Call arrives as the only state parameter, and Validate requires
 * exactly one non-null Call. Enter fills the text, and Exit hides the canvas and removes the
 * button listener.
 */
using UnityEngine;
using System;
using System.Globalization;
using UnityEngine.UI;
using Aldalix.FiniteStateMachine;
using App;

public class SalespersonScheduleToHomeState : State
{
    private AppStateMachine _sm;

    private DateTime dt;
    private Call call;

    public SalespersonScheduleToHomeState(AppStateMachine stateMachine) : base("SalespersonScheduleToHomeState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        call = parameters.Length == 1 ? (Call)parameters[0] : null;

        _sm.SalespersonScheduleToHome_Canvas.enabled = true;
        _sm.SalespersonScheduleToHome_Button.onClick.AddListener(OnButtonGoHomeClick);

        // Converts the stored schedule time to local time for the signed-in user before any part
        // is formatted.
        dt = call.ScheduledDateTime.ToLocalTime(_sm.AuthManager.User);

        // InvariantCulture keeps the month and AM/PM in English on every device. For a Tuesday, 5
        // March at 14:30 this reads "Your call is scheduled for Tuesday, 5 of March. Be here at
        // 02:30 PM."
        _sm.SalespersonScheduleToHome_Text.text = String.Format("Your call is scheduled for {0}, {1} of {2}. Be here at {3}.",
                dt.DayOfWeek,
                dt.Day,
                dt.ToString("MMMM", CultureInfo.InvariantCulture),
                dt.ToString("hh:mm tt", CultureInfo.InvariantCulture)
            );
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        base.Exit();

        _sm.SalespersonScheduleToHome_Canvas.enabled = false;
        _sm.SalespersonScheduleToHome_Button.onClick.RemoveListener(OnButtonGoHomeClick);
    }

    public override bool Validate()
    {
        // The exact type comparison means a subclass of Call is rejected.
        if (parameters.Length == 1 && parameters[0] != null && parameters[0].GetType() == typeof(Call))
            return true;

        return false;
    }

    public override void Display()
    {
        base.Display();
    }

    public override void Clear()
    {
        base.Clear();

        call = null;
    }

    private void OnButtonGoHomeClick()
    {
        _sm.ChangeState(_sm.salespersonHomeState);
    }
}
