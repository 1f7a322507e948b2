/*
 * Lets an admin change which salesperson a customer is assigned to. Enter takes the customer id
 * and loads that customer. It then loads every user in the customer's company whose UserType is
 * Salesperson and lists them in a dropdown, with the current assignee preselected. The salespeople
 * field keeps that list in dropdown order, so Save can turn the dropdown index back into a user id
 * and send it through UpdateAssociatedUser. Pressing Back, a failed request or a successful save
 * returns to the previous state.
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

public class SalespersonAdminChangeAssignedTeamMemberState : State
{
    private AppStateMachine _sm;


    private string customerId;
    private User customer;
    private List<User> salespeople = new();


    public SalespersonAdminChangeAssignedTeamMemberState(AppStateMachine stateMachine) : base("SalespersonAdminChangeAssignedTeamMemberState", stateMachine)
    {
        _sm = stateMachine;
    }
    public override void Enter()
    {
        base.Enter();
        // Validate has already ensured parameters[0] is a non-null string, so this holds the
        // customer's id.
        customerId = parameters[0].ToString();

        _sm.SalespersonViewsAdminChangeAssignedTeamMember_Canvas.enabled = true;
        _sm.SalespersonViewsAdminChangeAssignedTeamMember_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonViewsAdminChangeAssignedTeamMember_Button_SaveChanges.onClick.AddListener(OnButtonSaveChangesClicked);



        User customerForGet = new User(customerId);
        // The salespeople query starts only inside this callback because its CompanyId filter
        // needs the loaded customer.
        _sm.StartCoroutine(customerForGet.GetWithTask<User>((user) =>
        {
            // A missing customer shows a popup and stops here, so no salespeople are loaded and
            // the dropdown keeps whatever options it already had.
            if (user == null)
            {
                string error = "Could not find user";
                Debug.LogError(error);
                _sm.Popup_ErrorMessagePopup.Display(error, 3);
                return;
            }


            customer = user;

            User userForGetAll = new User();
            _sm.StartCoroutine(userForGetAll.GetAllWithTask<User>((salespeople) =>
            {
                // The lambda parameter shadows the field, so this. is needed to keep the list for
                // the save handler and for Clear.
                this.salespeople = salespeople;

                AddSalespeopleToDropdown(salespeople,customer);


                Display();

                AppManager.SetLoadingScreen(false);
            }, (error) =>
            {
                _sm.Back();
            }, new() { //From what company, and what user type to filter by
                        { "CompanyId", customer.CompanyId },
                        { "UserType", Enum.GetName(typeof(User.UserTypes),User.UserTypes.Salesperson) }
            }, staggerRequests: true));

        }, (error) =>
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

        _sm.SalespersonViewsAdminChangeAssignedTeamMember_Canvas.enabled = false;
        // Removing the same handlers that Enter added stops repeated visits from stacking
        // duplicate click listeners.
        _sm.SalespersonViewsAdminChangeAssignedTeamMember_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonViewsAdminChangeAssignedTeamMember_Button_SaveChanges.onClick.RemoveListener(OnButtonSaveChangesClicked);
    }

    public override bool Validate()
    {
        if (parameters.Length == 0 || parameters[0] == null || parameters[0].GetType() != typeof(string))
            return false;

        return true;
    }

    public override void Display()
    {
        base.Display();
        _sm.SalespersonViewsAdminChangeAssignedTeamMember_Text_CustomerName.text = customer != null ? customer.FullNameOrEmail : "";
    }

    public override void Clear()
    {
        base.Clear();

        customer = null;
        salespeople.Clear();
    }

    //On__ Functions
    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnButtonSaveChangesClicked()
    {
        // Options are added in the same order as the salespeople list, so the dropdown index is
        // also the list index; picking the third entry reads salespeople[2].Id.
        string selectedSalespersonId = salespeople[_sm.SalespersonViewsAdminChangeAssignedTeamMember_Dropdown_TeamMembers.value].Id;

        _sm.FirebaseFunctionsManager.UpdateAssociatedUser(customer.Id, selectedSalespersonId,
            OnCustomerUpdatedSalespersonIdSuccess,
            OnCustomerUpdatedSalespersonIdFailure);
    }

    private void OnCustomerUpdatedSalespersonIdSuccess()
    {
        AppManager.SetLoadingScreen(false);

        _sm.Back();
    }

    private void OnCustomerUpdatedSalespersonIdFailure(string error)
    {
        AppManager.SetLoadingScreen(false);
        _sm.Popup_ErrorMessagePopup.Display(error);
    }

    //Helper functions

    private void AddSalespeopleToDropdown(List<User> salespeople, User customer)
    {
        // Options are cleared first so that revisiting the screen does not append a second copy of
        // the names.
        _sm.SalespersonViewsAdminChangeAssignedTeamMember_Dropdown_TeamMembers.ClearOptions();

        salespeople.ForEach(user =>
        {
            _sm.SalespersonViewsAdminChangeAssignedTeamMember_Dropdown_TeamMembers.options.Add(new TMP_Dropdown.OptionData { text = user.FullNameOrEmail });
        });

        // The loop does not stop at a match, so if several ids equal AssociatedUserId the last one
        // is selected; with ids [a, b, c] and AssociatedUserId b, value becomes 1.
        for(int i = 0; i < salespeople.Count; i++)
        {
            if(salespeople[i].Id == customer.AssociatedUserId)
            {
                _sm.SalespersonViewsAdminChangeAssignedTeamMember_Dropdown_TeamMembers.value = i;
            }
        }


        // Options were added straight to the options list, so the shown caption is refreshed by
        // hand.
        _sm.SalespersonViewsAdminChangeAssignedTeamMember_Dropdown_TeamMembers.RefreshShownValue();




    }

}
