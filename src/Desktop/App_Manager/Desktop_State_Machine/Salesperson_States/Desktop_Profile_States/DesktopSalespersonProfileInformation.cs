/*
 * Shows the signed-in salesperson's profile as one state of the desktop state machine and routes
 * every edit action from that screen. Enter registers the button and avatar-picker listeners,
 * fills the labels from AuthManager.User and then starts a chain of loads: the company first, then
 * the salesperson profiles that share the user's email, then the avatar download, and finally
 * OnLoadAll hides the loading screen and redraws. Exit removes exactly the listeners Enter added
 * and hides the canvas. Email, password, account and profile actions require a verified email and
 * no active call, and email, password and account changes also require reauthentication; a failed
 * reauthentication signs the user out. Avatar edits upload the file or delete the old one in
 * storage, then write the AvatarIcon property to the user record.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Aldalix;
using Aldalix.FiniteStateMachine;
using System.IO;
using System;
using App;
using Cysharp.Threading.Tasks;
using System.Collections; 

namespace Desktop
{
    public class DesktopSalespersonProfileInformation : State
    {
        /// <summary>
        /// Owning state machine; it holds every UI reference, manager and target state this screen
        /// uses.
        /// </summary>
        private DesktopStateMachine _sm;
        /// <summary>
        /// Copy of the avatar as it was loaded, taken through DeepCopy in GetIcons;
        /// UpdateUserAvatar uses it to find the old storage file when the avatar has been cleared.
        /// </summary>
        private AvatarIcon _avatarBeforeEdit;
        /// <summary>
        /// Starts as an empty Company so the field is not null before the fetch in Enter replaces
        /// it with the loaded company.
        /// </summary>
        private Company _company = new Company();

        /// <summary>
        /// Anchored Y positions for the delete-account row: -767 leaves room for the
        /// archive-profile button when it is visible, and -699 closes that 68-unit gap when it is
        /// hidden.
        /// </summary>
        const float DeleteAccountYPosShow = -767f;
        const float DeleteAccountYPosHide = -699f;

        public DesktopSalespersonProfileInformation(DesktopStateMachine stateMachine) : base("DesktopSalespersonProfileInformation", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();


            // The loading screen raised here is turned off by OnLoadAll once the avatar downloads
            // queued in GetIcons have finished.
            AppManager.SetLoadingScreen(true);

            // Every listener added here is removed in Exit; UnityEvent.AddListener does not skip
            // duplicates, so without that removal each re-entry would add another copy and one
            // click would run the handler several times.
            _sm.SalespersonViewsProfileInformation_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsProfileInformation_Button_ChangeInformation.onClick.AddListener(OnChangeInformationClick);
            _sm.SalespersonViewsProfileInformation_Button_ChangeEmail.onClick.AddListener(OnChangeEmailClick);
            _sm.SalespersonViewsProfileInformation_Button_ChangePhoneNumber.onClick.AddListener(OnChangePhoneNumberClick);
            _sm.SalespersonViewsProfileInformation_Button_ChangePassword.onClick.AddListener(OnChangePassword);
            _sm.SalespersonViewsProfileInformation_Button_ArchiveAccount.onClick.AddListener(OnDeleteAccountClick);
            _sm.SalespersonViewsProfileInformation_Button_ChangeAvailability.onClick.AddListener(OnChangeAvailabilityClick);
            _sm.SalespersonViewsProfileInformation_Button_ChangeTimezone.onClick.AddListener(OnChangeTimezoneClick);
            _sm.SalespersonViewsProfileInformation_ChangeCompany_Button.onClick.AddListener(OnCompanyChangedClick);
            _sm.SalespersonViewsProfileInformation_ArchiveProfile_Button.onClick.AddListener(OnDeleteProfileClick);  
            _sm.SalespersonViewsProfileInformation_Button_TitleInfo.onClick.AddListener(OnTitleClick);  


            // Placeholder text; the company fetch callback below replaces it with the real company
            // name.
            _sm.SalespersonViewsProfileInformation_Text_CompanyName.text = "Checking...";
            _sm.SalespersonViewsProfileInformation_Text_ChangeInformationLabel.text = _sm.AuthManager.User.FullName;
            _sm.SalespersonViewsProfileInformation_Text_ChangeEmailLabel.text = _sm.AuthManager.FirebaseUser.Email;
            _sm.SalespersonViewsProfileInformation_Text_ChangePhoneLabel.text = _sm.AuthManager.User.PhoneNumber.ToString();
            // A user with no active schedule gets an empty availability label instead of a null
            // dereference.
            _sm.SalespersonViewsProfileInformation_Text_ChangeAvailabilityLabel.text = (_sm.AuthManager.User.ActiveSchedule == null) ? "" : _sm.AuthManager.User.ActiveSchedule.Description;
            _sm.SalespersonViewsProfileInformation_FilePicker_Avatar.OnFileChanged.AddListener(OnIconChanged);
            _sm.SalespersonViewsProfileInformation_FilePicker_Avatar.OnFileEdit.AddListener(OnIconEdit);
            _sm.SalespersonViewsProfileInformation_FilePicker_Avatar.OnFileDeleted.AddListener(OnIconDeleted);

            _sm.SalespersonViewsProfileInformation_Text_ChangeTimeZoneValue.text = _sm.AuthManager.User.TimeZone.DisplayNameIOS(_sm.AuthManager.User.TimeZoneId);
            _sm.SalespersonViewsProfileInformation_Text_TitleInfoLabel.text = _sm.AuthManager.User.JobTitleOrDefault;

            // Starts hidden; CheckProfiles shows it only after the profile lookup returns more
            // than one match.
            ShowDeleteProfilesButton(false);

            _sm.SalespersonViewsProfileInformation_Canvas.enabled = true;
            _sm.SideMenu.ShowMenu();

            // Loads run in sequence: the company callback starts GetProfiles, GetProfiles starts
            // CheckProfiles, and CheckProfiles starts the avatar download. Because of this order,
            // the avatar is fetched only after the company and the profile list have loaded.
            Company newCompany = new Company(_sm.AuthManager.User.CompanyId);
            _sm.StartCoroutine(newCompany.GetWithTask(
                (company) =>
                {
                    _company = company;
                    _sm.SalespersonViewsProfileInformation_Text_CompanyName.text = company.Name;

                    _sm.StartCoroutine(GetProfiles());
                }));

            // Draws the avatar picker straight away from whatever avatar data is already in
            // memory; OnLoadAll calls Display again after the download replaces the file bytes.
            Display();
        }

        /// <summary>
        /// Waits one frame, then queries users whose UserType is Salesperson and whose Email
        /// matches the signed-in user. For example, one email registered with two salesperson
        /// profiles returns a list of two, and CheckProfiles then shows the archive-profile button.
        /// </summary>
        IEnumerator GetProfiles()
        {
            yield return null;

            User profiles = new User();
            _sm.StartCoroutine(profiles.GetAllWithTask((users) =>
                                                        {
                                                            _sm.StartCoroutine(CheckProfiles(users));
                                                        },
                                                       (error) =>
                                                        {
                                                            // If the lookup fails, the screen is left through
                                                            // the machine's back navigation rather than shown
                                                            // half-loaded.
                                                            _sm.Back();
                                                            
                                                        },
                                                       new Dictionary<string, string> { { nameof(User.UserType), User.UserTypes.Salesperson.ToString() },
                                                                                        { nameof(User.Email), _sm.AuthManager.User.Email } },
                                                                                        hideLoadingScreen: true, showBackendErrors: false));
        }

        /// <summary>
        /// Waits one frame and starts the avatar download whatever the count is; only a count of
        /// two or more shows the archive-profile button, so a single profile keeps it hidden.
        /// </summary>
        IEnumerator CheckProfiles(List<User> users)
        {
            yield return null;
            GetIcons();

            if(users.Count > 1)
            {
                ShowDeleteProfilesButton(true);
            } 
        }

        /// <summary>
        /// Undoes Enter: it removes the same listeners, including the three avatar-picker events,
        /// and hides the canvas.
        /// </summary>
        public override void Exit()
        {
            UniTaskUtility.StopRun(_sm);
            base.Exit();

            _sm.SalespersonViewsProfileInformation_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsProfileInformation_Button_ChangeInformation.onClick.RemoveListener(OnChangeInformationClick);
            _sm.SalespersonViewsProfileInformation_Button_ChangeEmail.onClick.RemoveListener(OnChangeEmailClick);
            _sm.SalespersonViewsProfileInformation_Button_ChangePhoneNumber.onClick.RemoveListener(OnChangePhoneNumberClick);
            _sm.SalespersonViewsProfileInformation_Button_ChangePassword.onClick.RemoveListener(OnChangePassword);
            _sm.SalespersonViewsProfileInformation_Button_ArchiveAccount.onClick.RemoveListener(OnDeleteAccountClick);
            _sm.SalespersonViewsProfileInformation_Button_ChangeAvailability.onClick.RemoveListener(OnChangeAvailabilityClick);
            _sm.SalespersonViewsProfileInformation_Button_ChangeTimezone.onClick.RemoveListener(OnChangeTimezoneClick);
            _sm.SalespersonViewsProfileInformation_ChangeCompany_Button.onClick.RemoveListener(OnCompanyChangedClick);
            _sm.SalespersonViewsProfileInformation_ArchiveProfile_Button.onClick.RemoveListener(OnDeleteProfileClick);
            _sm.SalespersonViewsProfileInformation_FilePicker_Avatar.OnFileChanged.RemoveListener(OnIconChanged);
            _sm.SalespersonViewsProfileInformation_FilePicker_Avatar.OnFileEdit.RemoveListener(OnIconEdit);
            _sm.SalespersonViewsProfileInformation_FilePicker_Avatar.OnFileDeleted.RemoveListener(OnIconDeleted);
            _sm.SalespersonViewsProfileInformation_Button_TitleInfo.onClick.RemoveListener(OnTitleClick);  

            _sm.SalespersonViewsProfileInformation_Canvas.enabled = false;
        }

        /// <summary>
        /// Redraws the avatar picker from the current AvatarIcon on every call, so calling it again
        /// after a download or an edit picks up the new bytes.
        /// </summary>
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
            // Shared guard pattern: while a call is active, a three-second error popup is shown
            // and the action stops.
            if (DesktopCallState.IsOnCall)
            {
                _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call", 3f);
                return;
            }

            // OnNameUpdate is passed as the completion callback so the name label is refreshed
            // from AuthManager.User after the panel saves.
            _sm.ChangeUserInformationPanel.Open(OnNameUpdate);
        }

        void OnNameUpdate()
        {
            _sm.SalespersonViewsProfileInformation_Text_ChangeInformationLabel.text = _sm.AuthManager.User.FullName;
        }

        void OnTitleClick()
        {
            if (DesktopCallState.IsOnCall)
            {
                _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call", 3f);
                return;
            }

            // OnTitleUpdate refreshes the label through JobTitleOrDefault, the same source Enter
            // uses.
            _sm.ChangeUserTitlePanel.Open(OnTitleUpdate);
        }

        void OnTitleUpdate()
        {
            _sm.SalespersonViewsProfileInformation_Text_TitleInfoLabel.text = _sm.AuthManager.User.JobTitleOrDefault;
        }
        void OnChangeEmailClick()
        {
            // The verification check runs before the call check, so an unverified user on a call
            // sees the verification message.
            if (!_sm.AuthManager.FirebaseUser.IsEmailVerified)
            {
                _sm.Popup_ErrorMessagePopup.Display("This option becomes available after email verification. Please check your inbox.", 3f);
                return;
            }

            if (DesktopCallState.IsOnCall)
            {
                _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call", 3f);
                return;
            }

            // The email panel opens only from the reauthentication success callback.
            ShowReauthenticatePanel(() =>
            {
                _sm.ChangeEmailPanel.Open();
            });
        }

        void OnChangePhoneNumberClick()
        {
            // Unlike the other edit actions, this one has no verification or call guard;
            // UpdatePhoneNumber refreshes the label after the panel finishes.
            _sm.ChangePhoneNumberPanel.Open(UpdatePhoneNumber);
        }

        void UpdatePhoneNumber()
        {
            _sm.SalespersonViewsProfileInformation_Text_ChangePhoneLabel.text = _sm.AuthManager.User.PhoneNumber.ToString();
        }

        void OnChangeAvailabilityClick()
        {
            // Leaving through ChangeState runs this state's Exit, which unregisters the listeners.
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
                _sm.Popup_ErrorMessagePopup.Display("This option becomes available after email verification. Please check your inbox.", 3f);
                return;
            }

            if (DesktopCallState.IsOnCall)
            {
                _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call", 3f);
                return;
            }

            // The password panel opens only after a successful reauthentication.
            ShowReauthenticatePanel(() =>
            {
                _sm.ChangeUserPasswordPanel.Open();
            });
        }

        void OnDeleteAccountClick()
        {
            if (!_sm.AuthManager.FirebaseUser.IsEmailVerified)
            {
                _sm.Popup_ErrorMessagePopup.Display("This option becomes available after email verification. Please check your inbox.", 3f);
                return;
            }

            if (DesktopCallState.IsOnCall)
            {
                _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call", 3f);
                return;
            }

            ShowReauthenticatePanel(() =>
            {
                // Reaching the delete-account confirmation state requires a verified email, no
                // active call and a successful reauthentication.
                _sm.ChangeState(_sm.salespersonDeleteAccountConfirmationState);
            });
        }

        void OnCompanyChangedClick()
        {
            if (DesktopCallState.IsOnCall)
            {
                _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call", 3f);
                return;
            }

            // Passes a single boolean argument, false, to the company selection state.
            _sm.ChangeState(_sm.selectCompanyState, new object[] { false });
        }

        void OnDeleteProfileClick()
        {
            if (!_sm.AuthManager.FirebaseUser.IsEmailVerified)
            {
                _sm.Popup_ErrorMessagePopup.Display("This option becomes available after email verification. Please check your inbox.", 3f);
                return;
            }

            if (DesktopCallState.IsOnCall)
            {
                _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call", 3f);
                return;
            }

            // DeleteUserProfile is passed as the popup's action callback, so deactivation starts
            // only from the popup.
            _sm.Popup_ConfirmationPopup_TitleSubtitle.Display(false, false, "Proceed", "Cancel", "You are trying to deactivate your current profile", "Please, note that your other profiles will still be active", DeleteUserProfile);
        }

        void DeleteUserProfile()
        {
            // Only admin users can delete their brand when you delete theirs.
            // Salespersons when deleted should not delete the brand.

            if (DesktopCallState.IsOnCall)
            {
                // The call check is repeated because a call may have started while the
                // confirmation popup was open.
                _sm.Popup_ErrorMessagePopup.Display("Can't execute action while call", 3f);
                return;
            }


            // An admin archives the whole company by CompanyId, while any other role archives only
            // its own user by Id; both branches share the same success and failure handlers.
            if (_sm.AuthManager.User.UserRole == User.UserRoles.Admin)
            {
                _sm.FirebaseFunctionsManager.ArchiveCompanyData(_sm.AuthManager.User.CompanyId, OnUserArchived, OnUserArchivedFailed);
            }
            else
            {
                _sm.FirebaseFunctionsManager.ArchiveUserData(_sm.AuthManager.User.Id, OnUserArchived, OnUserArchivedFailed);
            }
        }

        /// <summary>
        /// After archiving, saved credentials are cleared before sign-out, then the app goes to the
        /// home state and shows the success popup.
        /// </summary>
        void OnUserArchived()
        {
            AppManager.SetLoadingScreen(false);

            _sm.AuthManager.RememberUserCredentials = false;
            _sm.AuthManager.SignOut();
            _sm.ChangeState(_sm.homeState);
            _sm.Popup_SuccessMessagePopup.Display("Your profile has been deactivated", 3f);
        }

        /// <summary>
        /// On failure the user stays on this screen, and the error text from the archive call is
        /// shown for three seconds.
        /// </summary>
        void OnUserArchivedFailed(string error)
        {
            AppManager.SetLoadingScreen(false);

            _sm.Popup_ErrorMessagePopup.Display(error, 3f);
        }

        /// <summary>
        /// A new avatar needs both a name and bytes. It is built against the user's CompanyId,
        /// uploaded first, and only then written to the database. A null name or null bytes only
        /// clears the avatar in memory.
        /// </summary>
        void OnIconChanged(string fileName, byte[] file)
        {
            if (file != null && fileName != null)
            {
                _sm.AuthManager.User.AvatarIcon = new AvatarIcon(fileName, _sm.AuthManager.User.CompanyId, file);
                UpdateUserAvatar(() => UpdateUserAvatarInDb());
            }

            else
                _sm.AuthManager.User.AvatarIcon = null;
        }

        /// <summary>
        /// The picker's edit event reopens its own upload flow, which later raises OnFileChanged.
        /// </summary>
        void OnIconEdit()
        {
            _sm.SalespersonViewsProfileInformation_FilePicker_Avatar.UploadFile();
        }

        /// <summary>
        /// Clears the avatar and writes the null value to the user record.
        /// </summary>
        void OnIconDeleted()
        {
            _sm.AuthManager.User.AvatarIcon = null;
            UpdateUserAvatarInDb();
        }

        /// <summary>
        /// Keeps a copy of the current avatar, then queues its download with AddToList.
        /// WaitAllInParallel on _sm then calls OnLoadAll to hide the loading screen and redraw.
        /// With no avatar, only the wait is started.
        /// </summary>
        void GetIcons()
        {
            if (_sm.AuthManager.User.AvatarIcon != null)
            {
                _avatarBeforeEdit = _sm.AuthManager.User.AvatarIcon.DeepCopy();
                _sm.StorageManager.Download(_sm.AuthManager.User.AvatarIcon.GetFirebaseStoragePath(),
                                            _sm.AuthManager.User.AvatarIcon.GetLocalStoragePath(),
                                            _sm.AuthManager.User.AvatarIcon.FileDisplayName,
                                            DownloadIconSuccess).AddToList();
            }

            UniTaskUtility.WaitAllInParallel(_sm, OnLoadAll).Forget();
        }

        /// <summary>
        /// Fills the company icon from the downloaded file, or falls back to the storage manager's
        /// default icon encoded as PNG when the file is missing or cannot be read.
        /// </summary>
        void DownloadLogoSuccess(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                    _company.Icon.File = File.ReadAllBytes(filePath);
                else
                    _company.Icon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
            }
            catch (Exception)
            {
                _company.Icon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
            }
        }

        void OnLoadAll()
        {
            AppManager.SetLoadingScreen(false);
            Display();
        }

        /// <summary>
        /// The same fallback applies to the avatar: a missing file or a read exception leaves the
        /// default icon as PNG bytes, so the picker always receives image data. The exception is
        /// logged.
        /// </summary>
        void DownloadIconSuccess(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    _sm.AuthManager.User.AvatarIcon.File = File.ReadAllBytes(filePath);
                }
                else
                {
                    _sm.AuthManager.User.AvatarIcon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to read avatar file: " + e.Message);
                _sm.AuthManager.User.AvatarIcon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
            }
        }

        void SetIcons()
        {
            // The null-conditional chain passes null name and bytes when there is no user or
            // avatar.
            _sm.SalespersonViewsProfileInformation_FilePicker_Avatar.SetData(_sm.AuthManager?.User?.AvatarIcon?.FileName, _sm.AuthManager?.User?.AvatarIcon?.File);
        }

        /// <summary>
        /// Toggles the archive-profile button and moves the delete-account rect to match; only Y
        /// changes. For example, show=true sets Y to -767 and show=false sets it to -699, and X
        /// keeps its current value.
        /// </summary>
        void ShowDeleteProfilesButton(bool show)
        {
            _sm.SalespersonViewsProfileInformation_ArchiveProfile_Button.gameObject.SetActive(show);

            Vector2 deleteAccountPos = _sm.SalespersonViewsProfileInformation_DeleteAccount_Rect.anchoredPosition;
            deleteAccountPos.y = show ? DeleteAccountYPosShow : DeleteAccountYPosHide;
            _sm.SalespersonViewsProfileInformation_DeleteAccount_Rect.anchoredPosition = deleteAccountPos;
        }

        /// <summary>
        /// Update a user's avatar info in the company
        /// </summary>
        void UpdateUserAvatar(Action OnCompleted)
        {
            // There are three outcomes: a current avatar is uploaded; a cleared avatar that
            // previously existed has its old file deleted; otherwise the callback runs at once.
            if (_sm.AuthManager.User.AvatarIcon != null)
            {
                UploadIcon(() => OnCompleted.Invoke());
            }
            else if (_avatarBeforeEdit != null)
            {
                DeleteIconInStorage(OnCompleted, _avatarBeforeEdit);
            }
            else
            {
                OnCompleted.Invoke();
            }
        }


        /// <summary>
        /// The upload coroutine runs on StorageManager and uses the same storage path and display
        /// name that GetIcons downloads from.
        /// </summary>
        void UploadIcon(Action UploadSuccess, Action<string> UploadFailure = null)
        {
            //User photo, store on storage
           
            _sm.StorageManager.StartCoroutine(_sm.StorageManager.Upload(_sm.AuthManager.User.AvatarIcon.File,
                                        _sm.AuthManager.User.AvatarIcon.GetFirebaseStoragePath(),
                                        _sm.AuthManager.User.AvatarIcon.FileDisplayName,
                                        UploadSuccess, UploadFailure));
        }

        void DeleteIconInStorage(Action OnCompleted = null, AvatarIcon icon = null)
        {
            // When no icon is given, the current avatar's storage path is used.
            if (icon == null)
                icon = _sm.AuthManager.User.AvatarIcon;
            _sm.StorageManager.StartCoroutine(_sm.StorageManager.Delete(icon.GetFirebaseStoragePath(), null, null, OnCompleted));
        }

        /// <summary>
        /// Writes only the AvatarIcon property, which may be null, and hides the loading screen
        /// when the update succeeds.
        /// </summary>
        void UpdateUserAvatarInDb()
        {
            User user = _sm.AuthManager.User;
            Dictionary<string, object> properties = new Dictionary<string, object>();

            properties.Add(nameof(User.AvatarIcon), _sm.AuthManager.User.AvatarIcon);
            user.UpdatePropertiesFromDb(properties, OnDataBaseUpdateSuccess);
        }

        void OnDataBaseUpdateSuccess()
        {
            AppManager.SetLoadingScreen(false);
        }

        /// <summary>
        /// Prompts for sign-in details and passes them to Reauthenticate. On success it hides the
        /// loading screen and runs the given action. On failure it forgets the saved credentials,
        /// signs out and returns to home, so a wrong password ends the session. The same prompt
        /// text is used for the email, password and account actions.
        /// </summary>
        void ShowReauthenticatePanel(Action onReauthenticate)
        {
            _sm.Popup_ConfirmationPopup_TitleInputPassword.Display(true, false, "Cancel", "Login", "You must sign-in again in order to deactivate your account", "", "", null, null,
            delegate (string value, string password)
            {
                _sm.StartCoroutine(_sm.AuthManager.Reauthenticate(value,
                                                                password,
                                                                delegate ()
                                                                {
                                                                    AppManager.SetLoadingScreen(false);
                                                                    onReauthenticate?.Invoke();
                                                                },
                                                                delegate (string error)
                                                                {
                                                                    _sm.AuthManager.RememberUserCredentials = false;
                                                                    _sm.AuthManager.SignOut();

                                                                    _sm.ChangeState(_sm.homeState);
                                                                    _sm.Popup_ErrorMessagePopup.Display("You have been signed out due to incorrect credentials. Please, sign in again", 3f);
                                                                }));
            });
        }
    }
}
