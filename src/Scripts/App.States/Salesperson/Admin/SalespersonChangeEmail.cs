/*
 * Email change screen for a salesperson. Enter points the inherited canvas, email field, buttons
 * and scrollbar at the salesperson controls before the shared base logic runs, and Validate
 * accepts every entry.
 */
using App;
using Aldalix.FiniteStateMachine;

public class SalespersonChangeEmail : ChangeEmailState
{
    AppStateMachine _sm;

    public SalespersonChangeEmail(AppStateMachine stateMachine) : base("SalespersonChangeEmail", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        canvas = _sm.SalespersonViewsChangeEmail_Canvas;
        emailInputField = _sm.SalespersonViewsChangeEmail_Input_Email;
        backButton = _sm.SalespersonViewsChangeEmail_Button_Back;
        mainActionButton = _sm.SalespersonViewsChangeEmail_Button_SaveChanges;
        Scrollbar = _sm.SalespersonViewsChangeEmail_Scrollbar;

        base.Enter();
    }

    public override bool Validate()
    {
        return true;
    }
}
