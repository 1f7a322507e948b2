/*
 * Lists the customers associated with one salesperson, whose id is the state parameter. Enter
 * chains two fetches: the salesperson by id, then all customer users in that salesperson's company
 * linked to that salesperson. It then calls Display and hides the loading screen. A missing
 * salesperson or either failed fetch goes back, and the invite button opens the invite state with
 * this state as its parameter.
 */
using System;
using System.Collections.Generic;
using Aldalix.FiniteStateMachine;
using App;

public class SalespersonTeamMemberAdminClientsState : SalespersonMainState
{
    private AppStateMachine _sm;

    private string salespersonId;
    private User salesperson;
    /// <summary>
    /// Starts as an empty list so Display and Clear work before any fetch returns.
    /// </summary>
    private List<User> customers = new List<User>();

    public SalespersonTeamMemberAdminClientsState(AppStateMachine stateMachine) : base("SalespersonTeamMemberAdminClientsState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        // Validate guarantees a non-null string parameter.
        salespersonId = parameters[0].ToString();

        _sm.SalespersonViewsAdminTeamMemberClients_Canvas.enabled = true;
        _sm.SalespersonViewsAdminTeamMemberClients_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonViewsAdminTeamMemberClients_Button_InviteClients.onClick.AddListener(OnButtonInviteClientsClicked);

        User user = new User(salespersonId);
        // The lambda parameter shadows the field, so the field is set below through this.
        _sm.StartCoroutine(user.GetWithTask<User>(salesperson =>
        {
            // A null result is treated as not found: it shows an error popup, logs the message and
            // goes back.
            if (salesperson == null)
            {
                string errorMessage = "Could not find salesperson";
                _sm.Popup_ErrorMessagePopup.Display(errorMessage);
                UnityEngine.Debug.LogError(errorMessage);
                _sm.Back();
                return;
            }

            this.salesperson = salesperson;

            User user = new User();
            _sm.StartCoroutine(user.GetAllWithTask<User>(
                users =>
                {
                    // Replaces the list with the fetched one; Clear later empties that list in
                    // place.
                    customers = users;

                    Display();
                    AppManager.SetLoadingScreen(false);
                },
                (string error) => {
                    _sm.Back();
                },
                new Dictionary<string, string>()
                {
                    { "CompanyId", salesperson.CompanyId},
                    { "UserType", Enum.GetName(typeof(User.UserTypes), User.UserTypes.Customer)},
                    { "AssociatedUserId", salesperson.Id}
                },
                null,
                true,
                false));
        },
        error =>
        {
            _sm.Back();
        }));
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        base.Exit();

        _sm.SalespersonViewsAdminTeamMemberClients_Canvas.enabled = false;
        _sm.SalespersonViewsAdminTeamMemberClients_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonViewsAdminTeamMemberClients_Button_InviteClients.onClick.RemoveListener(OnButtonInviteClientsClicked);
    }

    public override bool Validate()
    {
        if (parameters.Length == 0 || parameters[0] == null || parameters[0].GetType() != typeof(String))
            return false;

        return true;
    }

    public override void Display()
    {
        base.Display();

        _sm.SalespersonViewsAdminTeamMemberClients_Scroller_Controller.SetList(customers, false);
        // Gives "First Last's clients" once the salesperson is loaded, and an empty title before
        // that.
        _sm.SalespersonViewsAdminTeamMemberClients_Text_Title.text = ((salesperson != null) ? salesperson.FirstName + " " + salesperson.LastName + "'s clients" : "");
    }

    public override void Clear()
    {
        base.Clear();

        salesperson = null;
        customers.Clear();
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }
    
    private void OnButtonInviteClientsClicked()
    {
        // Hands this state to the invite state as its parameter.
        _sm.ChangeState(_sm.salespersonInviteClientState, this);
    }
}
