/*
 * Shows the salespeople in the signed-in user's company. Enter opens the team panel and a loading
 * screen, wires three buttons and requests every user matching the company and the Salesperson
 * type. When the request succeeds, the result is stored and Display fills the members scroller. It
 * also toggles the empty label. Exit disables the canvas and removes the listeners. It leaves the
 * scroller's list as it is.
 */
using App;
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using TMPro;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Aldalix.FiniteStateMachine;
using Aldalix;
using B83.Unity.Attributes;
using static UnityEngine.InputSystem.Controls.AxisControl;
using static UnityEngine.Rendering.DebugUI;

public class SalespersonAdminMembersState : State
{
    private AppStateMachine _sm;

    /// <summary>
    /// Overwritten by the request's result in Enter. Clear does not empty it.
    /// </summary>
    private List<User> salespeople = new();



    public SalespersonAdminMembersState(AppStateMachine stateMachine) : base("SalespersonAdminMembersState", stateMachine)
    {
        _sm = stateMachine;
    }
    public override void Enter()
    {
        base.Enter();
        // Stays on until the success callback turns it off.
        AppManager.SetLoadingScreen(true);
        _sm.SalespersonTeamMembersPanel_Canvas.enabled = true;
        // Each listener added here has a matching RemoveListener in Exit, which keeps handlers
        // from stacking when the state is entered again.
        _sm.SalespersonTeamMembersPanel_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonTeamMembersPanel_Button_AddTeamMember.onClick.AddListener(OnButtonAddTeamMemberClicked);
        _sm.SalespersonTeamMembersPanel_Button_Invitations.onClick.AddListener(OnButtonInvitationsClicked);

        User user = new User();
        // The filter is the current user's CompanyId plus the enum name of Salesperson, sent as a
        // string.
        _sm.StartCoroutine(user.GetAllWithTask<User>((users) =>
        {
            salespeople = users;
            Display();
            AppManager.SetLoadingScreen(false);

        }, (error) =>
        {
            // On a failed request the machine goes back to the previous state.
            _sm.Back();
        }, new() { //From what company, and what user type to filter by
            { "CompanyId", _sm.AuthManager.User.CompanyId },
            { "UserType", Enum.GetName(typeof(User.UserTypes),User.UserTypes.Salesperson) }
        }, staggerRequests: true));
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        base.Exit();

        _sm.SalespersonTeamMembersPanel_Canvas.enabled = false;
        _sm.SalespersonTeamMembersPanel_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonTeamMembersPanel_Button_AddTeamMember.onClick.RemoveListener(OnButtonAddTeamMemberClicked);
        _sm.SalespersonTeamMembersPanel_Button_Invitations.onClick.RemoveListener(OnButtonInvitationsClicked);
    }

    public override bool Validate()
    {
        return true;
    }

    public override void Display()
    {
        base.Display();

        _sm.MembersListScroller_Scroller_Controller.SetList(salespeople);
        // The "none" label is shown when the list is null or empty.
        _sm.SalespersonTeamMembersPanel_Label_None.gameObject.SetActive(salespeople == null || salespeople.Count == 0);
    }

    public override void Clear()
    {
        base.Clear();
    }

    //On__ Functions
    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnButtonAddTeamMemberClicked()
    {

        // Moves to the email invite list with no arguments.
        _sm.ChangeState(_sm.sendInvitesEmailListState);
    }

    private void OnButtonInvitationsClicked()
    {
        // Passes the current user's Id and the Salesperson type to the invitations state, in that
        // order.
        _sm.ChangeState(_sm.salespersonInvitationsState, new object[] { _sm.AuthManager.User.Id, User.UserTypes.Salesperson});
    }

}
