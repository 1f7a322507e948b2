/*
 * Shows the signed-in salesperson's customers for their company. Enter opens the canvas and a
 * loading screen, wires the buttons and starts a request for all users matching the company and
 * the Customer user type. When the request succeeds, the result is stored and Display fills the
 * scroller list. Exit unwires the buttons and empties and hides the scroller.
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

public class SalespersonAdminClientsState : SalespersonMainState
{
    private AppStateMachine _sm;

    /// <summary>
    /// Replaced by the request's result in Enter. Display and Clear then act on whatever list that
    /// is.
    /// </summary>
    private List<User> customers = new();



    public SalespersonAdminClientsState(AppStateMachine stateMachine) : base("SalespersonAdminClientsState", stateMachine)
    {
        _sm = stateMachine;
    }
    public override void Enter()
    {
        base.Enter();
        // Stays on until the success callback turns it off.
        AppManager.SetLoadingScreen(true);
        _sm.SalespersonViewsAdminClients_Canvas.enabled = true;
        // Exit removes these same listeners, so entering the state again does not add duplicate
        // handlers.
        _sm.SalespersonViewsAdminClients_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonViewsAdminClients_Button_InviteClients.onClick.AddListener(OnButtonInviteClientsClicked);


        // The scroller's parent object is switched on here and off again in Exit.
        _sm.AdminCustomersListScroller_Scroller_Controller.transform.parent.gameObject.SetActive(true);
        
        User user = new User();
        // The filter sends the user's CompanyId and the enum name of Customer as a string, so only
        // customers of that company come back.
        _sm.StartCoroutine(user.GetAllWithTask<User>((users) =>
        {
            customers = users;


            Display();

            AppManager.SetLoadingScreen(false);
        }, (error) =>
        {
            // On a failed request the machine goes back to the previous state.
            _sm.Back();
        }, new() { //From what company, and what user type to filter by
            { "CompanyId", _sm.AuthManager.User.CompanyId },
            { "UserType", Enum.GetName(typeof(User.UserTypes),User.UserTypes.Customer) }
        }, staggerRequests: true));
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        base.Exit();

        _sm.SalespersonViewsAdminClients_Canvas.enabled = false;
        _sm.SalespersonViewsAdminClients_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonViewsAdminClients_Button_InviteClients.onClick.RemoveListener(OnButtonInviteClientsClicked);



        // The list is set to null before the scroller is hidden, so old rows are not kept.
        _sm.AdminCustomersListScroller_Scroller_Controller.SetList(null);
        _sm.AdminCustomersListScroller_Scroller_Controller.transform.parent.gameObject.SetActive(false);
    }

    public override bool Validate()
    {
        return true;
    }

    public override void Display()
    {
        base.Display();

        _sm.AdminCustomersListScroller_Scroller_Controller.SetList(customers);
        // The "no clients" label appears when the list is null or has no entries.
        _sm.SalespersonViewsAdminClients_Label_NoClients.gameObject.SetActive(customers == null || customers.Count == 0);
    }

    public override void Clear()
    {
        base.Clear();

        customers.Clear();
    }

    //On__ Functions
    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnButtonInviteClientsClicked()
    {
        // Passes this state as the argument, so the invite state receives the state it was opened
        // from.
        _sm.ChangeState(_sm.salespersonInviteClientState, new object[] { this });
    }

}
