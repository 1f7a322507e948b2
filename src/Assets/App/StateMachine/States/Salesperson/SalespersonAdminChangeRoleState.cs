/*
 * Lets an admin change a salesperson's UserRole. Enter loads the user by the id passed in, fills a
 * dropdown with the names of User.UserRoles and selects the current role. The change button writes
 * the chosen role back to the database and returns to the previous state once that succeeds.
 */
using App;
using Cysharp.Threading.Tasks;
using System;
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

public class SalespersonAdminChangeRoleState : State
{
    private AppStateMachine _sm;

    private User salesperson;
    private string salespersonId;


    public SalespersonAdminChangeRoleState(AppStateMachine stateMachine) : base("SalespersonAdminChangeRoleState", stateMachine)
    {
        _sm = stateMachine;
    }
    public override void Enter()
    {
        base.Enter();
        // Validate guarantees a non-null string here, which is the salesperson's user id.
        salespersonId = parameters[0].ToString();

        _sm.SalespersonViewsAdminChangeRole_Canvas.enabled = true;
        _sm.SalespersonViewsAdminChangeRole_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonViewsAdminChangeRole_Button_ChangeUserType.onClick.AddListener(OnButtonChangeUserTypeClicked);




        User userForGet = new User(salespersonId);
        _sm.StartCoroutine(userForGet.GetWithTask<User>((user) =>
        {
            // A failed request only goes back, but a null user also logs an error and shows a
            // popup before going back.
            if (user == null)
            {
                string error = "Could not find salesperson";
                Debug.LogError(error);
                _sm.Popup_ErrorMessagePopup.Display(error, 3);
                _sm.Back();
                return;
            }


            salesperson = user;

            //Add roles to dropdown
            _sm.SalespersonViewsAdminChangeRole_Dropdown_Role.ClearOptions();
            // Enum.GetNames returns names in order of their underlying values. This lets the
            // role's integer value act as the dropdown index below, as long as those values run 0,
            // 1, 2 without gaps.
            foreach (var role in Enum.GetNames(typeof(User.UserRoles)))
            {
                _sm.SalespersonViewsAdminChangeRole_Dropdown_Role.options.Add(new TMP_Dropdown.OptionData { text = role});
            }
            _sm.SalespersonViewsAdminChangeRole_Dropdown_Role.value = (int)salesperson.UserRole;
            // The options list was edited directly, so the caption is refreshed explicitly.
            _sm.SalespersonViewsAdminChangeRole_Dropdown_Role.RefreshShownValue();
            Display();

            AppManager.SetLoadingScreen(false);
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

        _sm.SalespersonViewsAdminChangeRole_Canvas.enabled = false;
        _sm.SalespersonViewsAdminChangeRole_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonViewsAdminChangeRole_Button_ChangeUserType.onClick.RemoveListener(OnButtonChangeUserTypeClicked);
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
        _sm.SalespersonViewsAdminChangeRole_Text_SalespersonName.text = salesperson != null ? salesperson.FullName : "";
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

    private void OnButtonChangeUserTypeClicked()
    {
        // The dropdown index is cast back to the enum, reversing the selection made in Enter, and
        // the local object is updated before the database write.
        salesperson.UserRole = (User.UserRoles)_sm.SalespersonViewsAdminChangeRole_Dropdown_Role.value;
        // Only the UserRole property is sent; on success the loading screen is hidden and the
        // state goes back.
        salesperson.UpdatePropertiesFromDb(new () {
            { "UserRole", salesperson.UserRole }
        },onSuccess: () => {
            AppManager.SetLoadingScreen(false);

            _sm.Back();
        });




    }
}
