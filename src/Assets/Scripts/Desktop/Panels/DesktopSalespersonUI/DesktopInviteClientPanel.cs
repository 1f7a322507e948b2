/*
 * Runs the invite-a-client form, whose widgets are held by the state machine. Open resets the
 * fields, wires the listeners and loads the signed-in user's company. Sending validates the email
 * and queries the company for a customer with that email. Only when none is found does it store an
 * Invitation for a regular customer. _isOpened keeps Close from removing listeners when the form
 * is not open.
 */
using System;
using App;
using Aldalix;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace Desktop
{
    public class DesktopInviteClientPanel
    {
        private DesktopStateMachine _sm;
        private string emailBody, subjectMessage;
        /// <summary>
        /// Set by the company fetch in Open and read by both the duplicate check and the
        /// invitation, so sending relies on that fetch having finished.
        /// </summary>
        private Company company;

        /// <summary>
        /// Makes Close do nothing when the form is not open, for example when the company fetch
        /// fails after Back was already pressed.
        /// </summary>
        private bool _isOpened;

        public DesktopInviteClientPanel(DesktopStateMachine stateMachine)
        {
            _sm = stateMachine;
        }
        
        public void Open()
        {
            _isOpened = true;
            _sm.salespersonViewsInviteNewClients_Canvas.enabled = true;

            _sm.salespersonViewsInviteNewClients_Button_SendInvites.onClick.AddListener(OnButtonSendInviteClicked);
            _sm.salespersonViewsInviteNewClients_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.salespersonViewsInviteNewClients_InputField_Email.onValueChanged.AddListener(OnInputChanged);
            _sm.salespersonViewsInviteNewClients_InputField_Phone.onValueChanged.AddListener(OnPhoneInputChanged);
            _sm.salespersonViewsInviteNewClients_OutSideClickChecker.AddListener(OnButtonBackClicked);
            
            _sm.salespersonViewsInviteNewClients_InputField_Email.text = "";
            _sm.salespersonViewsInviteNewClients_InputField_Firstname.text = "";
            _sm.salespersonViewsInviteNewClients_InputField_Lastname.text = "";
            _sm.salespersonViewsInviteNewClients_InputField_Phone.text = "";
            // Index 0 is selected on every open. CreateInvitation turns the chosen index into a
            // country through Country.GetSupportedCountryByIndex.
            _sm.salespersonViewsInviteNewClients_Dropdown_Phone.value = 0;

            ShowWarningMessage(false);
            
            var companyTask = new Company(_sm.AuthManager.User.CompanyId);
            _sm.StartCoroutine(companyTask.GetWithTask<Company>
            (
                (Company company) =>
                {
                    AppManager.SetLoadingScreen(false);

                    if (company == null)
                    {
                        string missingCompanyError = "Could not find the associated company";
                        _sm.Popup_ErrorMessagePopup.Display(missingCompanyError, 3f);
                        Debug.LogError(missingCompanyError);
                        Close();
                    }

                    this.company = company;
                }, OnError: (string error) =>
                {
                    Close();
                }, Silent: true
            ));
        }

        public void Close()
        {
            if (_isOpened == false) return;
            _sm.salespersonViewsInviteNewClients_Canvas.enabled = false;

            _sm.salespersonViewsInviteNewClients_Button_SendInvites.onClick.RemoveListener(OnButtonSendInviteClicked);
            _sm.salespersonViewsInviteNewClients_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.salespersonViewsInviteNewClients_OutSideClickChecker.RemoveListener(OnButtonBackClicked, false);
            _sm.salespersonViewsInviteNewClients_InputField_Email.onValueChanged.RemoveListener(OnInputChanged);
            _sm.salespersonViewsInviteNewClients_InputField_Phone.onValueChanged.RemoveListener(OnPhoneInputChanged);
            _isOpened = false;
        }

        private void OnButtonBackClicked()
        {
            Close();
        }

        private void OnPhoneInputChanged(string value)
        {
            // Each edit of the phone field is passed, together with the field, to
            // AppManager.SanitizedPhoneNumberInputField.
            AppManager.SanitizedPhoneNumberInputField(value, _sm.salespersonViewsInviteNewClients_InputField_Phone);
        }

        private void OnInputChanged(string value)
        {
            // Any edit of the email hides the warning text and the email outline again.
            ShowWarningMessage(false);
        }

        private void OnButtonSendInviteClicked()
        {
            if (string.IsNullOrWhiteSpace(_sm.salespersonViewsInviteNewClients_InputField_Email.text))
            {
                ShowWarningMessage(true, "Please, fill the email to proceed");
                return;
            }

            CheckIfSuchUserExistedAlready();
        }

        /// <summary>
        /// Switches the email outline and the warning text together. Hiding also clears the text,
        /// since message defaults to empty.
        /// </summary>
        private void ShowWarningMessage(bool show, string message = "")
        {
            _sm.salespersonViewsInviteNewClients_Outline_Email.enabled = show;

            _sm.salespersonViewsInviteNewClients_Text_Warning.gameObject.SetActive(show);
            _sm.salespersonViewsInviteNewClients_Text_Warning.text = message;
        }

        private void CheckIfSuchUserExistedAlready()
        {
            // The email is trimmed and lowercased before validation and the query, so extra spaces
            // or capitals do not make a known address look unused. CreateInvitation normalizes it
            // the same way.
            string targetEmail = _sm.salespersonViewsInviteNewClients_InputField_Email.text.Trim().ToLowerInvariant();

            if (!EmailUtility.IsEmailValid(targetEmail))
            {
                ShowWarningMessage(true, $"Warning: Email is invalid: {targetEmail}");
                return;
            }

            // The typed email is compared with the signed-in user's AssociatedUserId, and the
            // invite is refused with a warning when they are equal.
            if (targetEmail.Equals(_sm.AuthManager.User.AssociatedUserId))
            {
                ShowWarningMessage(true, $"Warning: You cannot invite company's Admin as a customer");
                return;
            }
            
            var task = new User();
            // Asks for customers of this company with exactly this email, silently, with up to 3
            // retries. Any match blocks the invite in CheckFinish.
            _sm.StartCoroutine(task.GetAllWithTask<User>
            (
                OnFinish: CheckFinish, 
                OnError: CheckFailed, 
                queryValues: new()
                {
                    { nameof(User.UserType), User.UserTypes.Customer.ToString() }, { nameof(User.CompanyId), company.Id },
                    { nameof(User.Email), targetEmail }
                }, 
                Silent: true, ExtendedLife: false, maxRetryCount: 3
            ));
            
        }

        private void CheckFinish(System.Collections.Generic.List<User> users)
        {
            // A null result counts as no match, because users?.Count > 0 is false for null, so the
            // invitation is still created.
            if (users?.Count > 0)
            {
                ShowWarningMessage(true, "Warning: This customer is already part of your company. You cannot invite him/her again");
                AppManager.SetLoadingScreen(false);
            }
            else CreateInvitation();
        }

        private void CheckFailed(string error)
        {
            AppManager.SetLoadingScreen(false);
        }

        private void CreateInvitation()
        {
            // Uses the same trimmed, lowercased email as the duplicate check. The phone number
            // pairs the typed text with the country at the dropdown's index.
            Invitation invitation = new Invitation(_sm.AuthManager.User.Id, company.Id,
                _sm.salespersonViewsInviteNewClients_InputField_Email.text.Trim().ToLowerInvariant(), _sm.salespersonViewsInviteNewClients_InputField_Firstname.text, 
                _sm.salespersonViewsInviteNewClients_InputField_Lastname.text, new PhoneNumber(_sm.salespersonViewsInviteNewClients_InputField_Phone.text, 
                Country.GetSupportedCountryByIndex(_sm.salespersonViewsInviteNewClients_Dropdown_Phone.value)), User.UserTypes.Customer, User.UserRoles.Regular);
            invitation.AddOrUpdateDb(() =>
            {
                AppManager.SetLoadingScreen(false);
                _sm.Popup_SuccessMessagePopup.Display("A new client has been successfully invited", 3f);
                Close();
            }, null, null, true);
        }
    }
}
