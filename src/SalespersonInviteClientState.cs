/*
 * Screen where a salesperson invites a new customer by email, name and phone. Enter clears the
 * form, disables the send button, wires the field listeners and loads the user's company. Display
 * enables sending once the email field holds non-whitespace text. Sending checks that the email is
 * valid and not the current user's AssociatedUserId. It then looks for customers of that company
 * with the same email and creates and stores an Invitation only when none is found.
 */
using System.Collections.Generic;
using App;
using UnityEngine;
using UnityEngine.UI; // Needed to acces the UI Elements
using Aldalix.FiniteStateMachine;

public class SalespersonInviteClientState : State
{
    private AppStateMachine _sm;

    string emailBody;
    string subjectMessage;

    /// <summary>
    /// Optional state taken from the first parameter; Clear sets it back to null.
    /// </summary>
    State goBackToState;

    /// <summary>
    /// Replaced by the fetched company in Enter; its Id scopes the duplicate check and the
    /// invitation.
    /// </summary>
    Company company = new Company();
    User customer = new User();


    public SalespersonInviteClientState(AppStateMachine stateMachine) : base("SalespersonInviteClientState", stateMachine)
    {
        _sm = stateMachine;
    }
    public override void Enter()
    {
        base.Enter();

        // A null or missing first parameter leaves goBackToState as it was.
        if (parameters.Length != 0 && parameters[0] != null)
        {
            goBackToState = (State)parameters[0];
        }

        _sm.salespersonViewsInviteNewClients_Canvas.enabled = true;

        _sm.salespersonViewsInviteNewClients_Button_SendInvites.onClick.AddListener(OnButtonSendInviteClicked);
        _sm.salespersonViewsInviteNewClients_Button_Back.onClick.AddListener(OnButtonBackClicked);

        _sm.salespersonViewsInviteNewClients_InputField_Email.onValueChanged.AddListener(OnInputChanged);
        _sm.salespersonViewsInviteNewClients_InputField_Firstname.onValueChanged.AddListener(OnInputChanged);
        _sm.salespersonViewsInviteNewClients_InputField_Lastname.onValueChanged.AddListener(OnInputChanged);
        _sm.salespersonViewsInviteNewClients_InputField_Phone.onValueChanged.AddListener(OnPhoneInputChanged);

        _sm.salespersonViewsInviteNewClients_InputField_Email.text = "";
        _sm.salespersonViewsInviteNewClients_InputField_Firstname.text = "";
        _sm.salespersonViewsInviteNewClients_InputField_Lastname.text = "";
        _sm.salespersonViewsInviteNewClients_InputField_Phone.text = "";
        _sm.salespersonViewsInviteNewClients_Dropdown_Phone.value = 0;
        _sm.salespersonViewsInviteNewClients_Button_SendInvites.interactable = false;

        // The company is looked up by the signed-in user's CompanyId.
        Company userCompany = new Company(_sm.AuthManager.User.CompanyId);
        _sm.StartCoroutine(userCompany.GetWithTask<Company>(
            (Company company) =>
            {
                AppManager.SetLoadingScreen(false);
                // A null result shows an error for 3 and leaves the state through Back.
                if (company == null)
                {
                    string error =  "Could not find the associated company";
                    _sm.Popup_ErrorMessagePopup.Display(error, 3);
                    Debug.LogError(error);
                    _sm.Back();
                }
                this.company = company;
            },
            (string error) =>
            {
                _sm.Back();
            }));
    }
    public override void Exit()
    {
        base.Exit();

        _sm.salespersonViewsInviteNewClients_Canvas.enabled = false;
        _sm.salespersonViewsInviteNewClients_Button_SendInvites.onClick.RemoveListener(OnButtonSendInviteClicked);
        _sm.salespersonViewsInviteNewClients_Button_Back.onClick.RemoveListener(OnButtonBackClicked);

        _sm.salespersonViewsInviteNewClients_InputField_Email.onValueChanged.RemoveListener(OnInputChanged);
        _sm.salespersonViewsInviteNewClients_InputField_Firstname.onValueChanged.RemoveListener(OnInputChanged);
        _sm.salespersonViewsInviteNewClients_InputField_Lastname.onValueChanged.RemoveListener(OnInputChanged);
        _sm.salespersonViewsInviteNewClients_InputField_Phone.onValueChanged.RemoveListener(OnPhoneInputChanged);
    }
    public override bool Validate()
    {
        return true;
    }
    public override void Display()
    {
        base.Display();

        // Only the email field controls the send button; the name and phone fields may stay empty.
        if (_sm.salespersonViewsInviteNewClients_InputField_Email.text.Trim() == "")
        {
            _sm.salespersonViewsInviteNewClients_Button_SendInvites.interactable = false;
            return;
        }

        _sm.salespersonViewsInviteNewClients_Button_SendInvites.interactable = true;
    }

    public override void Clear()
    {
        base.Clear();
        goBackToState = null;
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnPhoneInputChanged(string value)
    {
        // The new phone text goes through AppManager.SanitizedPhoneNumberInputField along with the
        // field, and the button state is refreshed afterwards.
        AppManager.SanitizedPhoneNumberInputField(value, _sm.salespersonViewsInviteNewClients_InputField_Phone);
        Display();
    }

    private void OnInputChanged(string value)
    {
        Display();
    }

    private void OnButtonSendInviteClicked()
    {
        CheckIfSuchUserExistedAlready();
    }

    private void CheckIfSuchUserExistedAlready()
    {
        // The email is trimmed and lowercased, so the duplicate query and the stored invitation
        // both use the same form.
        string email = _sm.salespersonViewsInviteNewClients_InputField_Email.text.Trim().ToLowerInvariant();

        if (!EmailUtility.IsEmailValid(email))
        {
            _sm.GotIt_Popup.Open("Warning:\nEmail is invalid: " + email, null);
            return;
        }

        // When the email equals the signed-in user's AssociatedUserId, a warning opens and no
        // query is made.
        if (email.Equals(_sm.AuthManager.User.AssociatedUserId))
        {
            _sm.GotIt_Popup.Open("Warning:\nYou cannot invite company's Admin as a customer", null);
            return;
        }

        User user = new User();
        // The query matches the customer type, this company's Id and the exact normalized email.
        _sm.StartCoroutine(user.GetAllWithTask<User>(
            CheckFinish,
            CheckFailed,
            new Dictionary<string, string>()
                {
                    { "UserType", User.UserTypes.Customer.ToString() },
                    { "CompanyId", company.Id },
                    { "Email" , email }
                }
        ));
    }

    void CheckFinish(List<User> users)
    {
        // With the null-conditional count, a null list compares false and goes on to create the
        // invitation, just as an empty one does.
        if (users?.Count > 0)
        {
            _sm.GotIt_Popup.Open("Warning:\nThis customer is already part of your company. You cannot invite him/her again", null);
            AppManager.SetLoadingScreen(false);
            return;
        }

        
        CreateInvitation();
    }

    void CheckFailed(string error)
    {
        AppManager.SetLoadingScreen(false);
    }

    private void CreateInvitation()
    {
        // The invitation carries the inviter Id, the company Id, the normalized email, the names
        // as typed, a phone number whose country comes from the dropdown index, the Customer type
        // and the Regular role.
        Invitation invitation = new Invitation(
            _sm.AuthManager.User.Id,
            this.company.Id,
            _sm.salespersonViewsInviteNewClients_InputField_Email.text.Trim().ToLowerInvariant(),
            _sm.salespersonViewsInviteNewClients_InputField_Firstname.text,
            _sm.salespersonViewsInviteNewClients_InputField_Lastname.text,
            new PhoneNumber(_sm.salespersonViewsInviteNewClients_InputField_Phone.text, Country.GetSupportedCountryByIndex(_sm.salespersonViewsInviteNewClients_Dropdown_Phone.value)),
            User.UserTypes.Customer,
            User.UserRoles.Regular);

        // Only a success callback is passed; on success it hides the loading screen, shows a
        // confirmation for 3 and goes back.
        invitation.AddOrUpdateDb(
           onAddedSuccess: () =>
           {
               AppManager.SetLoadingScreen(false);
               _sm.Popup_SuccessMessagePopup.Display("A new client has been successfully invited", 3);
               GoToNextState();
           },
           null, null, true);
    }

    /// <summary>
    /// Leaves through Back, the same route as the back button.
    /// </summary>
    private void GoToNextState()
    {
        _sm.Back();
    }

}
