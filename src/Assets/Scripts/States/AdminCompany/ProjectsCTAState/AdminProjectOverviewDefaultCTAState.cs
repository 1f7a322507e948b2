/*
 * Loads the signed-in user's company and fills the scroller from it, preselecting the company's
 * stored default project overview CTA. On Next, the chosen value is written onto that loaded
 * company and saved, and on success the state moves to the CTA settings state. Load or save
 * failures log the error, show a popup and leave through Back.
 */
#nullable enable

using UnityEngine;
using Aldalix.FiniteStateMachine;
using App;

public class AdminProjectOverviewDefaultCTAState : State
{
    private AppStateMachine _sm;
    private Company _company = new Company();
    /// <summary>
    /// Holds the current choice, set first from the loaded company and then by the scroller's
    /// select delegate; OnNextButton rereads it from the scroller before saving.
    /// </summary>
    private ProjectCTA _selectedOption;

    public AdminProjectOverviewDefaultCTAState(AppStateMachine stateMachine) : base("AdminProjectOverviewDefaultCTAState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();
        _sm.AdminCompanyProjectDefaultCTA_Canvas.enabled = true;

        // The list is set to null here and is filled with the company only in OnCompanyFound,
        // after the fetch returns.
        _sm.AdminCompanyProjectDefaultCTA_Scroller.SetList(null);
        _sm.AdminCompanyProjectDefaultCTA_Scroller.SetSelectDelegate(OnSelectOption);

        // Each listener added here is removed in Exit, so entering the state again does not attach
        // a second handler to the same button.
        _sm.AdminCompanyProjectDefaultCTA_BackButton.onClick.AddListener(OnButtonBackClicked);
        _sm.AdminCompanyProjectDefaultCTA_NextButton.onClick.AddListener(OnNextButton);

        // A new Company built from the user's CompanyId is used only to run the fetch; the result
        // arrives in OnCompanyFound and replaces _company there.
        Company company = new Company(_sm.AuthManager.User.CompanyId);
        AppManager.SetLoadingScreen(true);
        _sm.StartCoroutine(company.GetWithTask<Company>(OnCompanyFound, OnCompanyFailed));
    }

    public override void Exit()
    {
        base.Exit();
        _sm.AdminCompanyProjectDefaultCTA_Canvas.enabled = false;

        _sm.AdminCompanyProjectDefaultCTA_BackButton.onClick.RemoveListener(OnButtonBackClicked);
        _sm.AdminCompanyProjectDefaultCTA_NextButton.onClick.RemoveListener(OnNextButton);
    }

    public override bool Validate()
    {
        return true;
    }

    public override void Clear()
    {
        base.Clear();
        _company = null;
        _selectedOption = default;
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnNextButton()
    {
        _selectedOption = _sm.AdminCompanyProjectDefaultCTA_Scroller.GetSelectedValue();
        // Any value below 1 counts as no choice, so an option cast to 0 shows the popup and
        // nothing is saved.
        if ((int)_selectedOption < 1)
        {
            _sm.Popup_ErrorMessagePopup.Display("Please, choose default option", 3);
            return;
        }
        // The value is set on the company returned by the fetch, so the save sends that record
        // with only this field changed.
        _company.DefaultProjectOverviewCta = (int)_selectedOption;
        _company.AddOrUpdateDb(GoToNextState, OnFailure);
    }

    private void GoToNextState()
    {
        AppManager.SetLoadingScreen(false);
        _sm.ChangeState(_sm.adminProjectOverviewCTASettings, true, true, false);
    }

    private void OnSelectOption(ProjectCTA option)
    {
        _selectedOption = option;
    }

    // callbacks
    private void OnCompanyFound(Company foundCompany)
    {
        AppManager.SetLoadingScreen(false);
        // A null result goes down the same path as a failed fetch: log, popup, then Back.
        if (foundCompany == null)
        {
            OnCompanyFailed("Could not find company");
            return;
        }
        _company = foundCompany;
        // Seeding from the stored value means that pressing Next without touching the scroller
        // saves the existing default again, provided it is 1 or more.
        _selectedOption = (ProjectCTA)_company.DefaultProjectOverviewCta;
        _sm.AdminCompanyProjectDefaultCTA_Scroller.SetList(foundCompany);
        _sm.AdminCompanyProjectDefaultCTA_Scroller.SelectDefaultValue(_company.DefaultProjectOverviewCta);
    }

    private void OnCompanyFailed(string error)
    {
        Debug.LogError(error);
        _sm.Popup_ErrorMessagePopup.Display(error, 3);
        _sm.Back();
    }

    private void OnFailure(string error)
    {
        // Save errors get a prefix so the popup says what failed, and the state is then left
        // through Back.
        string message = "Could not save changes : " + error;
        Debug.LogError(message);
        _sm.Popup_ErrorMessagePopup.Display(message, 3);
        _sm.Back();
    }
}
