/*
 * Drives the customer's profile screen inside the app state machine. Enter wires the screen's
 * buttons, fills the labels from the signed-in user and shows the canvas. It then fetches the
 * user's company and the users matching the account email, and uses them to decide which extra
 * profile controls to show. Exit removes exactly the listeners Enter added and hides the canvas,
 * so the two must stay paired. Button handlers check email verification and an active call before
 * changing state. Profile deactivation goes through a confirmation popup, an archive call and
 * sign-out.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using App;
using System;
using TMPro;
using System.Collections.Generic;

/*
This state is for customers only.
*/
public class CustomerProfileInformation : Aldalix.FiniteStateMachine.State
{
    /// <summary>
    /// Shared state machine that holds every widget, manager and target state this screen touches.
    /// </summary>
    private AppStateMachine _sm;
    /// <summary>
    /// The next four values are anchored y positions and heights used by ShowProfilesOptions. The
    /// show values make room for the login-as panel and the delete-profile button: content grows
    /// from 1930 to 2150 (220 more), and the delete-account button drops from -1500 to -1750 (250
    /// lower).
    /// </summary>
    private float _deleteAccountYPosShow = -1750;
    private float _deleteAccountYPosHide = -1500;
    private float _scrollContentHeightShow = 2150;
    private float _scrollContentHeightHide = 1930;
    /// <summary>
    /// Never assigned, so it keeps the float default 0: hiding the profile options puts the button
    /// panel at y 0, while showing puts it at -180.
    /// </summary>
    private float _buttonPanelYPosHide;
    private float _buttonPanelYPosShow = -180;

    public CustomerProfileInformation(AppStateMachine stateMachine) : base("CustomerProfileInformation", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();
        // The loading screen stays up until the user list arrives; on the success path it is
        // cleared inside the user-list callback.
        AppManager.SetLoadingScreen(true, null, 0);

        _sm.CustomerViewsProfileInformation_Button_Back.onClick.AddListener(OnButtonBackClicked);
        // Starts from the compact layout so controls expanded on an earlier visit don't linger;
        // the user-list callback expands it again when more than one profile is found.
        ShowProfilesOptions(false);
        _sm.CustomerViewsProfileInformation_Button_ChangeInformation.onClick.AddListener(OnChangeInformationClick);
        _sm.CustomerViewsProfileInformation_Button_ChangeEmail.onClick.AddListener(OnChangeEmailClick);
        _sm.CustomerViewsProfileInformation_Button_ChangePhoneNumber.onClick.AddListener(OnChangePhoneNumberClick);
        _sm.CustomerViewsProfileInformation_Button_ChangePassword.onClick.AddListener(OnChangePassword);
        _sm.CustomerViewsProfileInformation_Button_ChangeDeleteAccount.onClick.AddListener(OnDeleteAccountClick);
        _sm.CustomerViewsProfileInformation_Button_ChangeTimezone.onClick.AddListener(OnChangeTimezoneClick);
        _sm.CustomerViewsProfileInformation_Button_ChangeCompany.onClick.AddListener(OnCompanyChangedClick);
        _sm.CustomerViewsProfileInformation_Button_SalespersonSwitch.onClick.AddListener(OnCustomerSwitchClick);
        _sm.CustomerViewsProfileInformation_Button_DeleteProfile.onClick.AddListener(OnDeleteProfileClick);

        // Placeholder until the company fetch succeeds and writes the company name.
        _sm.CustomerViewsProfileInformation_Text_ChangeCompanyLabel.text = "Checking...";
        _sm.CustomerViewsProfileInformation_Text_ChangeInformationLabel.text     = _sm.AuthManager.User.FirstName + " " + _sm.AuthManager.User.LastName; 
        _sm.CustomerViewsProfileInformation_Text_ChangeEmailLabel.text           = _sm.AuthManager.FirebaseUser.Email;
        _sm.CustomerViewsProfileInformation_Text_ChangePhoneLabel.text           = _sm.AuthManager.User.PhoneNumber.ToString();
        _sm.CustomerViewsProfileInformation_Text_ChangeTimeZoneValue.text        = _sm.AuthManager.User.TimeZone.DisplayNameIOS(_sm.AuthManager.User.TimeZoneId);
        // Resets the scroll position each time the screen opens.
        _sm.CustomerViewsProfileInformation_Scrollbar.value = 1;

        _sm.CustomerViewsProfileInformation_Canvas.enabled = true;

        // The user query is started only inside the company success callback, so the two requests
        // run one after the other, not in parallel.
        Company company = new Company(_sm.AuthManager.User.CompanyId);
        _sm.StartCoroutine(company.GetWithTask<Company>(
            (Company company) =>
            {
                _sm.CustomerViewsProfileInformation_Text_ChangeCompanyLabel.text = company.Name;
                User user = new User();
                // Fetches users with path Email and the signed-in user's email as the value; the
                // resulting list decides which profile controls appear.
                _sm.StartCoroutine(user.GetAllWithTask<User>((List<User> users) =>
                {
                    bool hasSalesUser = CheckTypeInUserList(users, User.UserTypes.Salesperson);
                    bool hasCustomerUser = CheckTypeInUserList(users, User.UserTypes.Customer);
                    AppManager.SetLoadingScreen(false);

                    // When both a Salesperson and a Customer are present, the full profile options
                    // are shown. Otherwise, with e.g. two Customer entries, the count check shows
                    // only the delete-profile button. With a single user, nothing extra appears.
                    if (hasSalesUser && hasCustomerUser)
                    {
                        ShowProfilesOptions(true);
                        return;
                    }

                    if (users.Count > 1)
                    {
                        ShowDeleteProfilesButton();
                        return;
                    }
                },
                    (string error) =>
                    {
                        // On a failed user query the state goes back rather than staying on a
                        // half-filled screen.
                        _sm.Back();
                        return;
                    },
                    _Path:"Email",
                    _value: _sm.AuthManager.User.Email
                ));
            }));
    }

    public override void Exit()
    {
        base.Exit();

        // Each RemoveListener mirrors an AddListener in Enter. A handler left out here would be
        // added again on the next Enter and then fire twice per click.
        _sm.CustomerViewsProfileInformation_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.CustomerViewsProfileInformation_Button_ChangeInformation.onClick.RemoveListener(OnChangeInformationClick);
        _sm.CustomerViewsProfileInformation_Button_ChangeEmail.onClick.RemoveListener(OnChangeEmailClick);
        _sm.CustomerViewsProfileInformation_Button_ChangePhoneNumber.onClick.RemoveListener(OnChangePhoneNumberClick);
        _sm.CustomerViewsProfileInformation_Button_ChangePassword.onClick.RemoveListener(OnChangePassword);
        _sm.CustomerViewsProfileInformation_Button_ChangeDeleteAccount.onClick.RemoveListener(OnDeleteAccountClick);
        _sm.CustomerViewsProfileInformation_Button_ChangeTimezone.onClick.RemoveListener(OnChangeTimezoneClick);
        _sm.CustomerViewsProfileInformation_Button_ChangeCompany.onClick.RemoveListener(OnCompanyChangedClick);
        _sm.CustomerViewsProfileInformation_Button_SalespersonSwitch.onClick.RemoveListener(OnCustomerSwitchClick);
        _sm.CustomerViewsProfileInformation_Button_DeleteProfile.onClick.RemoveListener(OnDeleteProfileClick);

        _sm.CustomerViewsProfileInformation_Canvas.enabled = false;
    }

    /*
    PRIVATE METHODS
    */
    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnChangeInformationClick()
    {
        // Editing personal information is blocked during an active call; the popup explains why
        // and the state does not change.
        if (CallState.IsOnCall)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call", 3);
            return;
        }
        _sm.ChangeState(_sm.customerChangeInformation);
    }

    private void OnChangeEmailClick()
    {
        // Changing email requires a verified email; the phone number and timezone handlers have no
        // such check.
        if (!_sm.AuthManager.FirebaseUser.IsEmailVerified)
        {
            _sm.Popup_ErrorMessagePopup.Display("This option becomes available after email verification. Please check your inbox.", 3);
            return;
        }
        _sm.ChangeState(_sm.customerChangeEmail);
    }

    private void OnChangePhoneNumberClick()
    {
        _sm.ChangeState(_sm.customerChangePhoneNumber);
    }

    private void OnChangeTimezoneClick()
    {
        _sm.ChangeState(_sm.customerChangeTimezone);
    }

    private void OnChangePassword()
    {
        // Verification is checked before the call state, so an unverified user sees the
        // verification message even while on a call.
        if (!_sm.AuthManager.FirebaseUser.IsEmailVerified)
        {
            _sm.Popup_ErrorMessagePopup.Display("This option becomes available after email verification. Please check your inbox.", 3);
            return;
        }
        if (CallState.IsOnCall)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call", 3);
            return;
        }
        _sm.ChangeState(_sm.customerChangePassword);
    }

    private void OnCompanyChangedClick()
    {
        if (CallState.IsOnCall)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call", 3);
            return;
        }
        // Goes to the same target state as the salesperson switch; the single bool parameter, true
        // here and false there, is the only thing that tells the two apart.
        _sm.ChangeState(_sm.selectCompanyState, new object[] { true });
        return;
    }

    private void OnCustomerSwitchClick()
    {
        if (CallState.IsOnCall)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call", 3);
            return;
        }
        _sm.ChangeState(_sm.selectCompanyState, new object[] { false });
        return;
    }

    private void OnDeleteAccountClick()
    {
        if (!_sm.AuthManager.FirebaseUser.IsEmailVerified)
        {
            _sm.Popup_ErrorMessagePopup.Display("This option becomes available after email verification. Please check your inbox.", 3);
            return;
        }
        if (CallState.IsOnCall)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call", 3);
            return;
        }
        // Deleting the account only moves to a confirmation state; nothing is removed here.
        _sm.ChangeState(_sm.customerDeleteAccountConfirmationState);
    }

    private void OnDeleteProfileClick()
    {
        if (!_sm.AuthManager.FirebaseUser.IsEmailVerified)
        {
            _sm.Popup_ErrorMessagePopup.Display("This option becomes available after email verification. Please check your inbox.", 3);
            return;
        }
        if (CallState.IsOnCall)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call", 3);
            return;
        }
        // DeleteUserProfile is the only callback handed to this popup, passed as
        // _onCancelButtonPress; _onProceedButtonPress is null and _isCancelable is false.
        _sm.Popup_ConfirmationPopup_TitleSubtitle.Display(
                _isCancelable: false, false,
                _leftLabel: "Proceed",
                _rightLabel: "Cancel",
                _title: "You are trying to deactivate your current profile",
                _subtitle: "Please, note that your other profiles will still be active",
                _onCancelButtonPress: DeleteUserProfile,
                _onProceedButtonPress: null
            );
    }

    /// <summary>
    /// Switches the layout between compact and expanded. It activates or hides the login-as panel
    /// and the delete-profile button, then rewrites only the y component of the delete-account
    /// button position, the scroll content height and the button panel position, leaving x
    /// untouched.
    /// </summary>
    private void ShowProfilesOptions(bool show)
    {
        _sm.CustomerViewsProfileInformation_GameObject_LoginAsPanel.SetActive(show);
        _sm.CustomerViewsProfileInformation_Button_DeleteProfile.gameObject.SetActive(show);

        float yPosition = show ? _deleteAccountYPosShow :_deleteAccountYPosHide;
        // anchoredPosition is a struct returned by a property, so it is copied, edited and
        // assigned back; assigning .y on the property directly would not compile.
        Vector2 currentPosition = _sm.CustomerViewsProfileInformation_Rect_DeleteAccountButton.anchoredPosition;
        currentPosition.y = yPosition;
        _sm.CustomerViewsProfileInformation_Rect_DeleteAccountButton.anchoredPosition = currentPosition;

        float contentHeight = show ? _scrollContentHeightShow :_scrollContentHeightHide;
        Vector2 currentSizeDelta = _sm.CustomerViewsProfileInformation_Rect_ScrollContent.sizeDelta;
        currentSizeDelta.y = contentHeight;
        _sm.CustomerViewsProfileInformation_Rect_ScrollContent.sizeDelta = currentSizeDelta;

        float buttonPanelHeight = show ? _buttonPanelYPosShow :_buttonPanelYPosHide;
        Vector2 currentButonPanelPosition = _sm.CustomerViewsProfileInformation_Rect_ButtonPanel.anchoredPosition;
        currentButonPanelPosition.y = buttonPanelHeight;
        _sm.CustomerViewsProfileInformation_Rect_ButtonPanel.anchoredPosition = currentButonPanelPosition;
    }

    /// <summary>
    /// Partial expansion for several profiles of one kind: it shows the delete-profile button and
    /// moves the delete-account button to its show position. The scroll height, the button panel
    /// and the login-as panel stay as ShowProfilesOptions(false) left them.
    /// </summary>
    private void ShowDeleteProfilesButton()
    {
        _sm.CustomerViewsProfileInformation_Button_DeleteProfile.gameObject.SetActive(true);
        Vector2 currentPosition = _sm.CustomerViewsProfileInformation_Rect_DeleteAccountButton.anchoredPosition;
        currentPosition.y = _deleteAccountYPosShow;
        _sm.CustomerViewsProfileInformation_Rect_DeleteAccountButton.anchoredPosition = currentPosition;
    }

    /// <summary>
    /// Shows the loading screen, then asks the functions manager to archive the current user's data
    /// by Id with _isAssociatedUser set; the success and failure callbacks below both clear the
    /// loading screen.
    /// </summary>
    private void DeleteUserProfile()
    {
        AppManager.SetLoadingScreen(true);
        _sm.FirebaseFunctionsManager.ArchiveUserData(
                    _sm.AuthManager.User.Id,
                    OnUserArchived,
                    OnUserArchivedFailed,
                    _isAssociatedUser: true);
    }

    private void OnUserArchived()
    {
        AppManager.SetLoadingScreen(false);
        // Sign-out and the return to the home state happen only after the user dismisses this
        // popup.
        _sm.GotIt_Popup.Open(
            "Your profile has been deactivated",
            () =>
            {
                _sm.AuthManager.SignOut();
                _sm.ChangeState(_sm.homeState);
            }
        );
    }

    /// <summary>
    /// Keeps the user on this screen and shows the error text from the archive call.
    /// </summary>
    private void OnUserArchivedFailed(string error)
    {
        AppManager.SetLoadingScreen(false);
        _sm.Popup_ErrorMessagePopup.Display(error, 3);
    }

    /// <summary>
    /// Linear scan that returns on the first matching UserType; an empty list returns false.
    /// </summary>
    private bool CheckTypeInUserList(List<User> users, User.UserTypes userType)
    {
        foreach (User user in users)
        {
            if (user.UserType == userType)
            {
                return true;
            }
        }

        return false;
    }
}
