/*
 * Fills in the salesperson admin's personal details and company name on the registration screen.
 * It saves the name onto the company record tied to the user, then moves on to sending invites.
 * Enter points the inherited control fields at this screen before the base logic runs. Checks run
 * the company test first and then the base checks. Saving runs the base update, then fetches and
 * renames the company, and the save callback leads to GoToNextState.
 */
using App;
using TMPro;
using Aldalix.FiniteStateMachine;

public class SalespersonAdminPersonalInformationState : PersonalInformationState
{
    private AppStateMachine _sm;

    protected TMP_InputField companyInputField;

    public SalespersonAdminPersonalInformationState(AppStateMachine stateMachine) : base("SalespersonAdminPersonalInformationState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        // These fields are assigned before base.Enter, so whatever base.Enter does with them acts
        // on the salesperson registration controls.
        canvas = _sm.SalespersonRegisterInformation_Canvas;
        firstNameInputField = _sm.SalespersonRegisterInformation_InputField_Firstname;
        lastNameInputField = _sm.SalespersonRegisterInformation_InputField_Lastname;
        phoneInputField = _sm.SalespersonRegisterInformation_InputField_Phone;
        phoneCountryCodeDropdown = _sm.SalespersonRegisterInformation_Dropdown_CountryCode;
        backButton = _sm.SalespersonRegisterInformation_Button_Back;
        mainActionButton = _sm.SalespersonRegisterInformation_Button_Continue;

        base.Enter();

        // The company field is handled here, after base.Enter, and is emptied on each entry.
        companyInputField = _sm.SalespersonRegisterInformation_InputField_CompanyName;
        companyInputField.text = "";
    }

    public override bool Validate()
    {
        return true;
    }

    protected override bool CanUpdatePersonalInformation()
    {
        // Whitespace-only input counts as empty: "  " trims to "" and is rejected before any base
        // check runs.
        if (companyInputField.text.Trim().Equals(""))
        {
            _sm.Popup_ErrorMessagePopup.Display("Fill in your profile information");
            return false;

        }

        return base.CanUpdatePersonalInformation();
    }

    protected override void UpdateUserInfo()
    {
        base.UpdateUserInfo();

        // The company is loaded by the user's CompanyId, renamed to the field's text and saved;
        // GoToNextState runs only from the save callback.
        Company company = new Company(_sm.AuthManager.User.CompanyId);
        _sm.StartCoroutine(company.GetWithTask<Company>((company) =>
        {
            AppManager.SetLoadingScreen(false);

            company.Name = companyInputField.text;
            company.AddOrUpdateDb(GoToNextState);
        }));
    }

    protected override void GoToNextState()
    {
        // The base step runs first, then the switch to the invite-sending state.
        base.GoToNextState();

        _sm.ChangeState(_sm.sendInvitesState);
    }
}
