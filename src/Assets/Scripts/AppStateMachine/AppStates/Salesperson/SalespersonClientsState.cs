using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SalespersonClientsState : SalespersonMainState
{
    private App.AppStateMachine _sm;
    private List<App.User> _customers = new List<App.User>();
    private readonly bool[] _appliedFilters = new bool[] { true, false };

    public SalespersonClientsState(App.AppStateMachine stateMachine) : base("SalespersonClientsState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        App.AppManager.SetLoadingScreen(true);

        _sm.SalespersonViewsClients_Canvas.enabled = true;
        _sm.SalespersonViewsMain_Canvas_ClientsSelected.enabled = true;
        _sm.SalespersonViewsClients_Canvas_FilterPanel.enabled = false;

        _sm.SalespersonViewsClients_Button_InviteClients.onClick.AddListener(OnButtonInviteClientsClicked);
        _sm.SalespersonViewsClients_Button_Invitations.onClick.AddListener(OnButtonInvitationsClicked);

        _sm.CustomersListScroller_Scroller_Controller.transform.parent.gameObject.SetActive(true);

        _sm.SalespersonViewsClients_Button_FilterCancel.onClick.AddListener(OnButtonFilterCancelClicked);
        _sm.SalespersonViewsClients_Button_Apply.onClick.AddListener(OnButtonApplyClicked);
        _sm.SalespersonViewsClients_Button_ResetAll.onClick.AddListener(OnButtonResetAllClicked);
        _sm.SalespersonViewsClients_Button_Filters.onClick.AddListener(OnButtonFiltersClicked);
        _sm.SalespersonViewsClients_Toggle_ActiveClients.onValueChanged.AddListener(OnToggleValueChanged);
        _sm.SalespersonViewsClients_Toggle_ArchivedClients.onValueChanged.AddListener(OnToggleValueChanged);

        UpdateCustomerList();
    }

    public override void Exit()
    {
        Aldalix.UniTaskUtility.StopRun(_sm);

        base.Exit();

        _sm.SalespersonViewsClients_Canvas.enabled = false;
        _sm.SalespersonViewsMain_Canvas_ClientsSelected.enabled = false;
        _sm.SalespersonViewsClients_Canvas_FilterPanel.enabled = false;

        _sm.SalespersonViewsClients_Button_InviteClients.onClick.RemoveListener(OnButtonInviteClientsClicked);
        _sm.SalespersonViewsClients_Button_Invitations.onClick.RemoveListener(OnButtonInvitationsClicked);

        _sm.CustomersListScroller_Scroller_Controller.SetList(null, false);
        _sm.CustomersListScroller_Scroller_Controller.transform.parent.gameObject.SetActive(false);

        _sm.SalespersonViewsClients_Button_FilterCancel.onClick.RemoveListener(OnButtonFilterCancelClicked);
        _sm.SalespersonViewsClients_Button_Apply.onClick.RemoveListener(OnButtonApplyClicked);
        _sm.SalespersonViewsClients_Button_ResetAll.onClick.RemoveListener(OnButtonResetAllClicked);
        _sm.SalespersonViewsClients_Button_Filters.onClick.RemoveListener(OnButtonFiltersClicked);
        _sm.SalespersonViewsClients_Toggle_ActiveClients.onValueChanged.RemoveListener(OnToggleValueChanged);
        _sm.SalespersonViewsClients_Toggle_ArchivedClients.onValueChanged.RemoveListener(OnToggleValueChanged);
    }

    public override bool Validate()
    {
        return true;
    }

    public override void Display()
    {
        base.Display();

        _sm.CustomersListScroller_Scroller_Controller.SetList(_customers, false);
        _sm.SalespersonViewsClients_Label_None.gameObject.SetActive(_customers == null || _customers.Count == 0);
    }

    public override void Clear()
    {
        base.Clear();

        _customers.Clear();
    }

    private void UpdateCustomerList()
    {
        var user = new App.User();
        _sm.StartCoroutine(user.GetAllWithTask<App.User>(
            customers =>
            {
                _customers = GetFilteredList(customers);
                Display();
                App.AppManager.SetLoadingScreen(false);
            },
            error =>
            {
                Aldalix.UniTaskUtility.StopRun(_sm);
                _sm.Back();
            },
            new Dictionary<string, string>()
            {
                { "CompanyId", _sm.AuthManager.User.CompanyId },
                { "UserType", System.Enum.GetName(typeof(App.User.UserTypes), App.User.UserTypes.Customer) },
                { "AssociatedUserId", _sm.AuthManager.User.Id }
            },
            null
        ));
    }

    private List<App.User> GetFilteredList(List<App.User> userList)
    {
        if (_sm.SalespersonViewsClients_Toggle_ActiveClients.isOn && _sm.SalespersonViewsClients_Toggle_ArchivedClients.isOn)
            return userList;

        if (!_sm.SalespersonViewsClients_Toggle_ActiveClients.isOn)
            return GetArchivedList(userList, true);

        return GetArchivedList(userList, false);
    }

    private List<App.User> GetArchivedList(List<App.User> userList, bool isArchived)
    {
        var filteredList = new List<App.User>();

        foreach (var user in userList)
        {
            if (user.IsArchived == isArchived)
                filteredList.Add(user);
        }

        return filteredList;
    }

    private void OnButtonInviteClientsClicked()
    {
        _sm.ChangeState(_sm.salespersonInviteClientState, this);
    }

    private void OnButtonInvitationsClicked()
    {
        _sm.ChangeState(_sm.salespersonInvitationsState, _sm.AuthManager.User.Id, App.User.UserTypes.Customer);
    }

    private void OnButtonFiltersClicked()
    {
        _sm.SalespersonViewsClients_Canvas_FilterPanel.enabled = true;
        _sm.SalespersonViewsMain_BottomButtonsPanel.SetActive(false);
        _sm.SalespersonViewsClients_Canvas.enabled = false;
        _sm.SalespersonViewsMain_Canvas_ClientsSelected.enabled = false;
    }

    private void OnToggleValueChanged(bool isOn)
    {
        _sm.SalespersonViewsClients_Button_Apply.interactable = _sm.SalespersonViewsClients_Toggle_ActiveClients.isOn || _sm.SalespersonViewsClients_Toggle_ArchivedClients.isOn;

    }

    private void OnButtonApplyClicked()
    {
        UpdateCustomerList();
        _sm.SalespersonViewsClients_Canvas_FilterPanel.enabled = false;
        _sm.SalespersonViewsClients_Canvas.enabled = true;
        _sm.SalespersonViewsMain_Canvas_ClientsSelected.enabled = true;
        _sm.SalespersonViewsMain_BottomButtonsPanel.SetActive(true);

        _appliedFilters[0] = _sm.SalespersonViewsClients_Toggle_ActiveClients.isOn;
        _appliedFilters[1] = _sm.SalespersonViewsClients_Toggle_ArchivedClients.isOn;
    }


    private void OnButtonResetAllClicked()
    {
        _sm.SalespersonViewsClients_Toggle_ArchivedClients.SetIsOnWithoutNotify(false);
        _sm.SalespersonViewsClients_Toggle_ActiveClients.isOn = true;

        OnButtonApplyClicked();
    }

    private void OnButtonFilterCancelClicked()
    {
        CancelChangesInToggles();
        _sm.SalespersonViewsClients_Canvas_FilterPanel.enabled = false;
        _sm.SalespersonViewsClients_Canvas.enabled = true;
        _sm.SalespersonViewsMain_Canvas_ClientsSelected.enabled = true;
        _sm.SalespersonViewsMain_BottomButtonsPanel.SetActive(true);
    }

    private void CancelChangesInToggles()
    {
        _sm.SalespersonViewsClients_Toggle_ActiveClients.SetIsOnWithoutNotify(_appliedFilters[0]);
        _sm.SalespersonViewsClients_Toggle_ArchivedClients.isOn = _appliedFilters[1];
    }
}
