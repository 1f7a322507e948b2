/*
 * Runs the salesperson's profile screen as a state of the app state machine: Enter wires the
 * buttons and avatar picker, fills the labels from the signed-in user, and starts a chain of
 * loads. The chain fetches the company by the user's CompanyId, then the user records matching the
 * user's email, then CheckProfiles picks which profile controls to show and queues the avatar
 * download. When the queued work finishes, OnLoadAll clears the loading screen and redraws. Most
 * button handlers check call state and, for account-level actions, email verification before
 * changing state. Avatar edits go to storage first and then to the user's database record.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Cysharp.Threading.Tasks;
using Firebase.Auth;
using TimeZoneConverter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Aldalix;
using Aldalix.FiniteStateMachine;

public class SalespersonProfileInformation : State
{
    /// <summary>
    /// Owning state machine; every UI reference, manager and target state is reached through it.
    /// </summary>
    App.AppStateMachine _sm;

    public State previousState;

    //Icon Settings
    App.AvatarIcon avatarBeforeEdit = null;
    /// <summary>
    /// Starts as an empty Company so it is never null, and is replaced by the fetched company in
    /// Enter's callback.
    /// </summary>
    App.Company company = new App.Company();

    /// <summary>
    /// Each layout constant comes as a show/hide pair used by ShowProfilesOptions. Showing the
    /// profile options moves the delete-account panel 250 units lower (-2000 to -2250) and grows
    /// the scroll content by the same 250 (2850 to 3100), so the added login panel fits without
    /// overlap.
    /// </summary>
    float _deleteAccountYPosShow = -2250f;
    float _deleteAccountYPosHide = -2000f;

    float _scrollContentHeightShow = 3100f;
    float _scrollContentHeightHide = 2850f;
    
    /// <summary>
    /// The button panel moves 200 units (-400 to -600) when the profile options are shown.
    /// </summary>
    float _buttonPanelYPosShow = -600f;
    float _buttonPanelYPosHide = -400f;

    public SalespersonProfileInformation(App.AppStateMachine stateMachine) : base(nameof(SalespersonProfileInformation), stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();
        // The loading screen stays on until OnLoadAll, after the company, profiles and avatar have
        // been processed.
        App.AppManager.SetLoadingScreen(true);

        // Profile options start hidden and are only revealed once CheckProfiles has seen the
        // user's other records.
        ShowProfilesOptions(false);

        // Every listener added here is removed in Exit; without that, re-entering the state would
        // stack duplicate handlers on each button.
        _sm.SalespersonViewsProfileInformation_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonViewsProfileInformation_Button_ChangeInformation.onClick.AddListener(OnChangeInformationClick);
        _sm.SalespersonViewsProfileInformation_Button_ChangeEmail.onClick.AddListener(OnChangeEmailClick);
        _sm.SalespersonViewsProfileInformation_Button_ChangePhoneNumber.onClick.AddListener(OnChangePhoneNumberClick);
        _sm.SalespersonViewsProfileInformation_Button_ChangePassword.onClick.AddListener(OnChangePassword);
        _sm.SalespersonViewsProfileInformation_Button_ChangeDeleteAccount.onClick.AddListener(OnDeleteAccountClick);
        _sm.SalespersonViewsProfileInformation_Button_ChangeAvailability.onClick.AddListener(OnChangeAvailabilityClick);
        _sm.SalespersonViewsProfileInformation_Button_ChangeTimezone.onClick.AddListener(OnChangeTimezoneClick);
        _sm.SalespersonViewsProfileInformation_ChangeCompany_Button.onClick.AddListener(OnCompanyChangedClick);
        _sm.SalespersonViewsProfileInformation_CustomerSwitch_Button.onClick.AddListener(OnCustomerSwitchClick);
        _sm.SalespersonViewsProfileInformation_DeleteProfile_Button.onClick.AddListener(OnDeleteProfileClick);
        _sm.SalespersonViewsProfileInformation_Button_TitleInfo.onClick.AddListener(OnTitleClick);

        // Placeholder until the company fetch callback writes the real name.
        _sm.SalespersonViewsProfileInformation_Text_CompanyName.text = "Checking...";
        _sm.SalespersonViewsProfileInformation_Text_ChangeInformationLabel.text = _sm.AuthManager.User.FullName;
        _sm.SalespersonViewsProfileInformation_Text_ChangeEmailLabel.text = _sm.AuthManager.FirebaseUser.Email;
        _sm.SalespersonViewsProfileInformation_Text_ChangePhoneLabel.text = _sm.AuthManager.User.PhoneNumber.ToString();
        // A user with no active schedule gets an empty availability label.
        _sm.SalespersonViewsProfileInformation_Text_ChangeAvailabilityLabel.text = _sm.AuthManager.User.ActiveSchedule == null ? "" : _sm.AuthManager.User.ActiveSchedule.Description;
        
        _sm.SalespersonViewsProfileInformation_FilePicker_Avatar.OnFileChanged.AddListener(OnIconChanged);
        _sm.SalespersonViewsProfileInformation_FilePicker_Avatar.OnFileEdit.AddListener(OnIconEdit);

        _sm.SalespersonViewsProfileInformation_Text_ChangeTimeZoneValue.text = App.TimeZoneInfoExtensions.DisplayNameIOS(_sm.AuthManager.User.TimeZone, _sm.AuthManager.User.TimeZoneId);
        _sm.SalespersonViewsProfileInformation_Scrollbar.value = 1f;
        _sm.SalespersonViewsProfileInformation_Canvas.enabled = true;
        _sm.SalespersonViewsProfileInformation_Text_TitleInfoLabel.text = _sm.AuthManager.User.JobTitleOrDefault;

        // This local only issues the fetch; the callback stores the result in the field and then
        // starts GetProfiles, so profile checks always run after the company is known.
        App.Company company = new App.Company(_sm.AuthManager.User.CompanyId);
        
        _sm.StartCoroutine(company.GetWithTask<App.Company>
        (
            (App.Company company) =>
            {
                this.company = company;
                _sm.SalespersonViewsProfileInformation_Text_CompanyName.text = company.Name;
                _sm.StartCoroutine(GetProfiles());
    
            },
            null, false, false, true
        ));
        
        // Draws the avatar from whatever the user already holds; OnLoadAll calls Display again
        // after the download fills in the file bytes.
        Display();
    }
    
    /// <summary>
    /// Loads every user record for the signed-in user's email, passing the email with the field
    /// name "Email". On success the records go to CheckProfiles; on error the state machine goes
    /// back.
    /// </summary>
    IEnumerator GetProfiles()
    {
        // Waits one frame before the query starts.
        yield return null;
        
        App.User user = new App.User();

        _sm.StartCoroutine(user.GetAllWithTask<App.User>
        (
            (List<App.User> users) =>
            {
                _sm.StartCoroutine(CheckProfiles(users));
            },
            (string error) =>
            {
                _sm.Back();
            },
            _sm.AuthManager.User.Email, "Email"
        ));
    }
    
    /// <summary>
    /// Decides the profile controls from the records found. Both a Salesperson and a Customer
    /// record show the full profile options. Otherwise, more than one record shows only the
    /// delete-profile button. For example, two Salesperson records give Count 2 and only that
    /// button; a single record shows neither.
    /// </summary>
    IEnumerator CheckProfiles(List<App.User> users)
    {
        yield return null;
        // Queues the avatar download here, so the loading screen ends only after the profile
        // lookup has finished.
        GetIcons();
        
        bool haveSalesperson = CheckTypeInUserList(users, App.User.UserTypes.Salesperson);
        bool haveCustomer = CheckTypeInUserList(users, App.User.UserTypes.Customer);

        if (haveSalesperson && haveCustomer)
        {
            ShowProfilesOptions(true);
        }
        else if (users.Count > 1)
        {
            ShowDeleteProfilesButton();
        }
    }

    public override void Exit()
    {
        // StopRun is called before base.Exit, and the listeners are detached after it.
        _sm.StopRun();
        
        base.Exit();
        
        _sm.SalespersonViewsProfileInformation_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonViewsProfileInformation_Button_ChangeInformation.onClick.RemoveListener(OnChangeInformationClick);
        _sm.SalespersonViewsProfileInformation_Button_ChangeEmail.onClick.RemoveListener(OnChangeEmailClick);
        _sm.SalespersonViewsProfileInformation_Button_ChangePhoneNumber.onClick.RemoveListener(OnChangePhoneNumberClick);
        _sm.SalespersonViewsProfileInformation_Button_ChangePassword.onClick.RemoveListener(OnChangePassword);
        _sm.SalespersonViewsProfileInformation_Button_ChangeDeleteAccount.onClick.RemoveListener(OnDeleteAccountClick);
        _sm.SalespersonViewsProfileInformation_Button_ChangeAvailability.onClick.RemoveListener(OnChangeAvailabilityClick);
        _sm.SalespersonViewsProfileInformation_Button_ChangeTimezone.onClick.RemoveListener(OnChangeTimezoneClick);
        _sm.SalespersonViewsProfileInformation_Button_TitleInfo.onClick.RemoveListener(OnTitleClick);
        _sm.SalespersonViewsProfileInformation_ChangeCompany_Button.onClick.RemoveListener(OnCompanyChangedClick);
        _sm.SalespersonViewsProfileInformation_CustomerSwitch_Button.onClick.RemoveListener(OnCustomerSwitchClick);
        _sm.SalespersonViewsProfileInformation_DeleteProfile_Button.onClick.RemoveListener(OnDeleteProfileClick);

        _sm.SalespersonViewsProfileInformation_FilePicker_Avatar.OnFileChanged.RemoveListener(OnIconChanged);
        _sm.SalespersonViewsProfileInformation_FilePicker_Avatar.OnFileEdit.RemoveListener(OnIconEdit);

        // Hiding the canvas is the last step, after every handler has been detached.
        _sm.SalespersonViewsProfileInformation_Canvas.enabled = false;
    }

    public override void Display()
    {
        base.Display();
        SetIcons();
    }
    
    void OnButtonBackClicked()
    {
        _sm.Back();
    }
    
    void OnChangeInformationClick()
    {
        // While a call is active the screen refuses to navigate away and shows an error popup
        // instead.
        if (App.CallState.IsOnCall)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call");
            return;
        }
            
        _sm.ChangeState(_sm.salespersonChangeInformation); 
    }
    
    void OnTitleClick()
    {
        if (App.CallState.IsOnCall)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call");
            return;
        }
            
        _sm.ChangeState(_sm.salespersonChangeTitle); 
    }
    
    void OnChangeEmailClick()
    {
        // Email, password, account deletion and profile deletion first require a verified Firebase
        // email and then check for an active call. Phone, availability and timezone changes do
        // neither check.
        if (!_sm.AuthManager.FirebaseUser.IsEmailVerified)
        {
            _sm.Popup_ErrorMessagePopup.Display("This option becomes available after email verification. Please check your inbox.");
            return;
        }
        
        if (App.CallState.IsOnCall)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call");
            return;
        }
            
        _sm.ChangeState(_sm.salespersonChangeEmail);
    }
        
    void OnChangePhoneNumberClick()
    {
        _sm.ChangeState(_sm.salespersonChangePhoneNumber);
    }
    
    void OnChangeAvailabilityClick()
    {
        _sm.ChangeState(_sm.salespersonAvailabilityState); 
    }
    
    void OnChangeTimezoneClick()
    {
        _sm.ChangeState(_sm.salespersonChangeTimezone); 
    }
    
    void OnChangePassword()
    {
        if (!_sm.AuthManager.FirebaseUser.IsEmailVerified)
        {
            _sm.Popup_ErrorMessagePopup.Display("This option becomes available after email verification. Please check your inbox.");
            return;
        }
        
        if (App.CallState.IsOnCall)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call");
            return;
        }
            
        _sm.ChangeState(_sm.salespersonChangePassword); 
    }
    
    void OnDeleteAccountClick() 
    { 
        if (!_sm.AuthManager.FirebaseUser.IsEmailVerified)
        {
            _sm.Popup_ErrorMessagePopup.Display("This option becomes available after email verification. Please check your inbox.");
            return;
        }
        
        if (App.CallState.IsOnCall)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call");
            return;
        }
        
        _sm.ChangeState(_sm.salespersonDeleteAccountConfirmationState);
    }

    void OnCompanyChangedClick()
    {
        if (App.CallState.IsOnCall)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call");
            return;
        }
            
        // Both company buttons open the same select-company state; the boolean argument is false
        // here and true for the customer switch.
        _sm.ChangeState(_sm.selectCompanyState, new object[] { false });
    }

    void OnCustomerSwitchClick()
    {
        if (App.CallState.IsOnCall)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call");
            return;
        }
            
        _sm.ChangeState(_sm.selectCompanyState, new object[] { true });
    }

    void OnDeleteProfileClick()
    {
        if (!_sm.AuthManager.FirebaseUser.IsEmailVerified)
        {
            _sm.Popup_ErrorMessagePopup.Display("This option becomes available after email verification. Please check your inbox.");
            return;
        }
        
        if (App.CallState.IsOnCall)
        {
            _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call");
            return;
        }
        
        // Asks for confirmation before archiving; only Proceed runs DeleteUserProfile, since no
        // cancel callback is passed.
        _sm.Popup_ConfirmationPopup_TitleSubtitle.Display(false, false, "Proceed", "Cancel", 
            "You are trying to deactivate your current profile", 
            "Please, note that your other profiles will still be active", 
            DeleteUserProfile,null,true);
    }

    void DeleteUserProfile()
    {
        // An Admin archives the whole company's data by CompanyId, while any other role archives
        // only its own user record by Id. Both paths share the same callbacks.
        if (_sm.AuthManager.User.UserRole == App.User.UserRoles.Admin)
        {
            _sm.FirebaseFunctionsManager.ArchiveCompanyData(_sm.AuthManager.User.CompanyId, 
                OnUserArchived, OnUserArchivedFailed, true);
        }
        else
        {
            _sm.FirebaseFunctionsManager.ArchiveUserData(_sm.AuthManager.User.Id, 
                OnUserArchived, OnUserArchivedFailed, true);
        }
    }

    void OnUserArchived()
    {
        App.AppManager.SetLoadingScreen(false);

        // Sign-out runs only after the user dismisses the popup, and it happens before the move to
        // the home state.
        _sm.GotIt_Popup.Open("Your profile has been deactivated", () =>
        {
            _sm.AuthManager.SignOut();
            _sm.ChangeState(_sm.homeState);
        });
    }

    void OnUserArchivedFailed(string error)
    {
        App.AppManager.SetLoadingScreen(false);
        _sm.Popup_ErrorMessagePopup.Display(error);
    }
    
    void OnIconChanged(string fileName, byte[] file)
    {
        // A new picked file becomes the user's avatar, is uploaded, and then the database record
        // is updated. A null name or file only clears the avatar in memory, without any storage or
        // database call.
        if (file != null && fileName != null)
        {
            _sm.AuthManager.User.AvatarIcon = new App.AvatarIcon(fileName, _sm.AuthManager.User.CompanyId, file);
            UpdateUserAvatar(UpdateUserAvatarInDb);
        }
        else _sm.AuthManager.User.AvatarIcon = null;
    }

    void OnIconEdit()
    {
        // Offers Cancel/Edit plus one extra "Delete" button. Edit reopens the file picker, and the
        // extra buttons report their index to OnIconButtonClicked.
        _sm.Popup_ConfirmationPopup_Buttons.Display(true, false, "Cancel", "Edit", new List<string>() { "Delete" }, 
            null, OnIconEditConfirm,OnIconButtonClicked,true);
    }

    void OnIconEditConfirm()
    {
        _sm.SalespersonViewsProfileInformation_FilePicker_Avatar.UploadFile();
    }
    
    void OnIconButtonClicked(int buttonID)
    {

        // Index 0 is the only extra button, "Delete". It clears the picker and the in-memory
        // avatar, then writes the null avatar straight to the database.
        if (buttonID == 0) {
            _sm.SalespersonViewsProfileInformation_FilePicker_Avatar.DeleteUploadedFile();
            _sm.AuthManager.User.AvatarIcon = null;
            UpdateUserAvatarInDb();
        }
    }
    
    void GetIcons()
    {
        //Get user avatar
        if (_sm.AuthManager.User.AvatarIcon != null)
        {
            // The snapshot is taken only when an avatar exists, so avatarBeforeEdit stays null for
            // users without one.
            avatarBeforeEdit = _sm.AuthManager.User.AvatarIcon.DeepCopy();
            UniTaskUtility.AddToList(_sm.StorageManager.Download(_sm.AuthManager.User.AvatarIcon.GetFirebaseStoragePath(), 
                _sm.AuthManager.User.AvatarIcon.GetLocalStoragePath(),
                _sm.AuthManager.User.AvatarIcon.FileDisplayName, DownloadIconSuccess));
        }
        
        // OnLoadAll is scheduled through WaitAllInParallel whether or not a download was queued,
        // so the loading screen is cleared in both cases.
        _sm.WaitAllInParallel(OnLoadAll).Forget();
    }
    
    void DownloadLogoSuccess(string filePath)
    {
        try
        {
            // A missing file or a failed read falls back to the default icon encoded as PNG, so
            // the company icon always ends up with bytes.
            if (File.Exists(filePath))
            {
                company.Icon.File = File.ReadAllBytes(filePath);
            }
            else company.Icon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
        }
        catch (System.Exception)
        {
            company.Icon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
        }
    }
    
    void OnLoadAll()
    {
        App.AppManager.SetLoadingScreen(false);
        Display();
    }
    
    void DownloadIconSuccess(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                // The downloaded file replaces the avatar bytes. As in the logo handler, a missing
                // file or a read error leaves the default icon in place, and a read error is also
                // logged.
                _sm.AuthManager.User.AvatarIcon.File = File.ReadAllBytes(filePath);
            }
            else _sm.AuthManager.User.AvatarIcon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
        }
        catch (System.Exception e)
        {
            Debug.LogError("Failed to read avatar file: " + e.Message);
            _sm.AuthManager.User.AvatarIcon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
        }
    }
    
    void SetIcons()
    {
        // The null-conditional chain passes nulls to the picker when there is no user or avatar,
        // instead of throwing.
        _sm.SalespersonViewsProfileInformation_FilePicker_Avatar.SetData(_sm.AuthManager?.User?.AvatarIcon?.FileName, _sm.AuthManager?.User?.AvatarIcon?.File);
    }

    void ShowProfilesOptions(bool show)
    {
        //Profiles management
        _sm.SalespersonViewsProfileInformation_LoginPanel.SetActive(show);
        _sm.SalespersonViewsProfileInformation_DeleteProfile_Button.gameObject.SetActive(show);

        //Delete account panel
        float newYPosDeleteAccountPanel = show ? _deleteAccountYPosShow : _deleteAccountYPosHide;
        // Unity returns RectTransform vectors by value, so each one is copied, changed on one
        // axis, and assigned back; changing the copy alone would not move the UI.
        Vector2 anchoredPosition = _sm.SalespersonViewsProfileInformation_DeleteAccount_Rect.anchoredPosition;
        anchoredPosition.y = newYPosDeleteAccountPanel;
        _sm.SalespersonViewsProfileInformation_DeleteAccount_Rect.anchoredPosition = anchoredPosition;
        
        //Scroll view resizing
        float newHeight = show ? _scrollContentHeightShow : _scrollContentHeightHide;
        Vector2 sizeDelta = _sm.SalespersonViewsProfileInformation_ScrollContent_Rect.sizeDelta;
        sizeDelta.y = newHeight;
        _sm.SalespersonViewsProfileInformation_ScrollContent_Rect.sizeDelta = sizeDelta;

        // Button panel resizing
        float newYPosButtonPanel = show ? _buttonPanelYPosShow : _buttonPanelYPosHide;
        Vector2 buttonPanelPosition = _sm.SalespersonViewsProfileInformation_ButtonPanel_Rect.anchoredPosition;
        buttonPanelPosition.y = newYPosButtonPanel;
        _sm.SalespersonViewsProfileInformation_ButtonPanel_Rect.anchoredPosition = buttonPanelPosition;
    }

    void ShowDeleteProfilesButton()
    {
        // Shows only the delete-profile button and moves the delete-account panel to its lower
        // position, without the login panel, scroll resize or button-panel move.
        _sm.SalespersonViewsProfileInformation_DeleteProfile_Button.gameObject.SetActive(true);
        Vector2 anchoredPosition = _sm.SalespersonViewsProfileInformation_DeleteAccount_Rect.anchoredPosition;
        anchoredPosition.y = _deleteAccountYPosShow;
        _sm.SalespersonViewsProfileInformation_DeleteAccount_Rect.anchoredPosition = anchoredPosition;
    }

    /// <summary>
    /// Covers three cases. A current avatar is uploaded and then OnCompleted runs. With no avatar
    /// but an earlier one, the old stored file is deleted before OnCompleted. With neither,
    /// OnCompleted runs at once.
    /// </summary>
    void UpdateUserAvatar(System.Action OnCompleted)
    {
        if (_sm.AuthManager.User.AvatarIcon != null)
        {
            UploadIcon(() => { OnCompleted(); });
        }
        else if (avatarBeforeEdit != null)
        {
            DeleteIconInStorage(OnCompleted, avatarBeforeEdit);
        }
        else OnCompleted();
    }
    
    void UploadIcon(System.Action UploadSuccess, System.Action<string> UploadFailure = null)
    {
        // The upload coroutine runs on the storage manager, so its lifetime is tied to that object
        // rather than to this state.
        _sm.StorageManager.StartCoroutine(_sm.StorageManager.Upload(_sm.AuthManager.User.AvatarIcon.File, _sm.AuthManager.User.AvatarIcon.GetFirebaseStoragePath(),
            _sm.AuthManager.User.AvatarIcon.FileDisplayName, UploadSuccess, UploadFailure));
    }
    
    void DeleteIconInStorage(System.Action OnCompleted = null, App.AvatarIcon icon = null) 
    {
        // Without an explicit icon, the user's current avatar path is deleted; OnCompleted is
        // passed as the last argument of the delete call.
        if (icon == null) icon = _sm.AuthManager.User.AvatarIcon;
        _sm.StorageManager.StartCoroutine(_sm.StorageManager.Delete(icon.GetFirebaseStoragePath(), null, null, OnCompleted));
    }
        
    void UpdateUserAvatarInDb()
    {
        // Only the AvatarIcon property is written; a null value records that the avatar was
        // removed.
        _sm.AuthManager.User.UpdatePropertiesFromDb(new Dictionary<string, object>()
            {
                { "AvatarIcon", _sm.AuthManager.User.AvatarIcon }
            },OnDataBaseUpdateSuccess);
    }
    
    void OnDataBaseUpdateSuccess()
    {
        // Ends the loading screen only when the database update succeeds; no failure callback is
        // passed here.
        App.AppManager.SetLoadingScreen(false);
    }

    /// <summary>
    /// Linear scan that returns true on the first record whose UserType matches, and false for an
    /// empty list.
    /// </summary>
    bool CheckTypeInUserList(List<App.User> users, App.User.UserTypes userType)
    {
        foreach (var user in users)
        {
            if (user.UserType == userType)
                return true;
        }
        return false;
    }

}
