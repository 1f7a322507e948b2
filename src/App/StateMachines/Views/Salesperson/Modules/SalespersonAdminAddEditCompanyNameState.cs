/*
 * Runs the admin screen for editing one company's name and logo icon, as a state of the app state
 * machine. Enter takes a company id from the first parameter and shows the loading screen. It
 * wires the panel's listeners and fetches the company. If the company has an icon, Enter downloads
 * that icon before calling Display. The name input and file picker write straight into the fetched
 * company object. Save first brings the stored icon in line with the edit, then writes name and
 * icon to the database and goes back. Exit removes every listener that Enter added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Aldalix.FiniteStateMachine;

namespace App
{
    public class SalespersonAdminAddEditCompanyNameState : State
    {
        private AppStateMachine _sm;

        /// <summary>
        /// The fetched company, which the input and icon handlers change in place; it stays null
        /// until the fetch returns and is set back to null by Clear.
        /// </summary>
        private Company company;
        /// <summary>
        /// Holds the icon as it was when loaded, or null if there was none; Save uses it to tell
        /// whether a stored file must be deleted.
        /// </summary>
        private LogoIcon logoBeforeEdit;
        private string companyId;

        public SalespersonAdminAddEditCompanyNameState(AppStateMachine stateMachine) : base("SalespersonAdminAddEditCompanyNameState", stateMachine) 
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            // Validate has already checked that the first parameter is a non-null string, so
            // ToString gives the id itself.
            companyId = parameters[0].ToString();
            // Reset on every Enter so that an icon from an earlier visit is never treated as this
            // company's old logo.
            logoBeforeEdit = null;

            // The loading screen is hidden again by the no-icon branch below, or by
            // DownloadIconSuccess or DownloadIconFailure.
            AppManager.SetLoadingScreen(true);

            _sm.SalespersonViewsAdminAddCompanyNamePanel_Canvas.enabled = true;

            _sm.SalespersonViewsAdminAddCompanyNamePanel_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminAddCompanyNamePanel_Button_SaveChanges.onClick.AddListener(OnButtonSaveChangesClicked);
            _sm.SalespersonViewsAdminAddCompanyNamePanel_Input_Name.onValueChanged.AddListener(OnInputValueChanged);

            _sm.SalespersonViewsAdminAddCompanyNamePanel_FilePicker_Icon.OnFileChanged.AddListener(OnIconChanged);
            _sm.SalespersonViewsAdminAddCompanyNamePanel_FilePicker_Icon.OnFileEdit.AddListener(OnIconEdit);

            Company companyToGet = new Company(companyId);
            _sm.StartCoroutine(companyToGet.GetWithTask<Company>(
                company =>
                {
                    if (company == null)
                    {
                        string msg = "Could not find company";
                        UnityEngine.Debug.LogError(msg);
                        _sm.Popup_ErrorMessagePopup.Display(msg, 3);
                        _sm.Back();
                        return;
                    }

                    this.company = company;
                    if (company.Icon != null)
                    {
                        // Deep copied so that later edits to company.Icon, such as replacing or
                        // clearing it, leave this snapshot untouched.
                        logoBeforeEdit = company.Icon.DeepCopy();
                        DownloadIcon();
                    }
                    else
                    {
                        Display();
                        AppManager.SetLoadingScreen(false);
                    }
                }, error =>
                {
                    _sm.Back();
                }, lookInLocalStorage: false, isUnityADB: true));
        }

        public override void UpdateLogic()
        {
            base.UpdateLogic();
        }

        public override void Exit()
        {
            base.Exit();

            _sm.SalespersonViewsAdminAddCompanyNamePanel_Canvas.enabled = false;

            _sm.SalespersonViewsAdminAddCompanyNamePanel_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminAddCompanyNamePanel_Button_SaveChanges.onClick.RemoveListener(OnButtonSaveChangesClicked);
            _sm.SalespersonViewsAdminAddCompanyNamePanel_Input_Name.onValueChanged.RemoveListener(OnInputValueChanged);

            _sm.SalespersonViewsAdminAddCompanyNamePanel_FilePicker_Icon.OnFileChanged.RemoveListener(OnIconChanged);
            _sm.SalespersonViewsAdminAddCompanyNamePanel_FilePicker_Icon.OnFileEdit.RemoveListener(OnIconEdit);
        }

        public override bool Validate()
        {
            // Rejects a missing, null or non-string first parameter; an int id, for example,
            // returns false.
            if(parameters.Length == 0 || parameters[0] == null || parameters[0].GetType() != typeof(string))
            {
                return false;
            }
            return true;
        }

        public override void Display()
        {
            base.Display();

            // When company is null, before the fetch or after Clear, the form shows an empty name
            // and no icon.
            _sm.SalespersonViewsAdminAddCompanyNamePanel_Input_Name.text = company != null ? company.Name : "";

            string iconName = null;
            byte[] file = null;
            if (company?.Icon != null)
            {
                iconName = company.Icon.FileName;
                file = company.Icon.File;
            }
            _sm.SalespersonViewsAdminAddCompanyNamePanel_FilePicker_Icon.SetData(iconName, file);
        }

        public override void Clear()
        {
            base.Clear();
            company = null;
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnButtonSaveChangesClicked()
        {
            // Passes the name update in as the continuation, so the database write waits until the
            // storage step for the icon has finished.
            UpdateCompanyIcon(UpdateCompanyName);
        }

        /// <summary>
        /// Three cases: an icon is set, so it is uploaded; the icon was removed but one existed at
        /// load, so the old file is deleted; no icon before or after, so the method goes straight
        /// on.
        /// </summary>
        private void UpdateCompanyIcon(Action OnCompleted)
        {
            if (company.Icon != null)
            {
                // On upload failure the message is only logged and OnCompleted is not invoked, so
                // the name update does not run.
                UploadIcon(() => { OnCompleted(); }, UnityEngine.Debug.Log);
            }
            else if (logoBeforeEdit != null)
            {
                // Uses the snapshot because company.Icon is now null and cannot supply the storage
                // path.
                DeleteIconInStorage(OnCompleted, logoBeforeEdit);
            }
            else
            {
                OnCompleted();
            }
        }

        private void UpdateCompanyName()
        {
            // Icon is written with the name so that the database record matches storage, whether
            // the icon is new or null.
            company.UpdatePropertiesFromDb(new Dictionary<string, object>()
            {
                { nameof(Company.Name), _sm.SalespersonViewsAdminAddCompanyNamePanel_Input_Name.text },
                { nameof(Company.Icon), company.Icon },
            }, OnCompanyNameUpdatedSuccess);
        }

        private void UploadIcon(Action UploadSuccess, Action<string> UploadFailure = null)
        {
            _sm.StorageManager.StartCoroutine(_sm.StorageManager.Upload(company.Icon.File, company.Icon.GetFirebaseStoragePath(), company.Icon.FileDisplayName, UploadSuccess, UploadFailure, null, forceFirebaseUpload: true));
        }        

        private void OnCompanyNameUpdatedSuccess()
        {
            AppManager.SetLoadingScreen(false);
            _sm.Back();
        }

        private void OnInputValueChanged(string val)
        {
            company.Name = val;
            // Save is enabled only when the name holds a non-whitespace character; for example "
            // " disables it.
            _sm.SalespersonViewsAdminAddCompanyNamePanel_Button_SaveChanges.interactable = !string.IsNullOrEmpty(company.Name) && company.Name.Trim() != "";
        }

        private void OnIconChanged(string fileName, byte[] file)
        {
            // Needs both a name and bytes; anything else clears the icon, which makes Save delete
            // the stored file if one existed at load.
            if(file != null && fileName != null)
            {
                company.Icon = new LogoIcon(fileName, company.Id, file);
            }
            else
            {
                company.Icon = null;
            }            
        }

        private void OnIconEdit()
        {
            _sm.Popup_ConfirmationPopup_Buttons.Display(
                displayCancelAndConfirmButtons: true,
                useRedForDelete: false, 
                cancelButtonText: "Cancel", 
                confirmButtonText: "Edit", 
                buttons: new List<string>() { "Delete" },
                onCancelPress: null,
                onConfirmPress: OnIconEditConfirm,
                onButtonDown: OnIconButtonClicked,
                destroyOnDisable: true);
        }
        private void OnIconEditConfirm()
        {
            _sm.SalespersonViewsAdminAddCompanyNamePanel_FilePicker_Icon.UploadFile();
        }

        private void OnIconButtonClicked(int buttonID)
        {
            // Index 0 is the "Delete" entry in the button list built in OnIconEdit.
            if(buttonID == 0)
            {
                _sm.SalespersonViewsAdminAddCompanyNamePanel_FilePicker_Icon.DeleteUploadedFile();
            }            
        }

        private void DownloadIcon()
        {
            _sm.StartCoroutine(_sm.StorageManager.Download(company.Icon.GetFirebaseStoragePath(), company.Icon.GetLocalStoragePath(), company.Icon.FileDisplayName, DownloadIconSuccess, DownloadIconFailure, isUnityADB: true));
        }

        private void DownloadIconSuccess(string filePath)
        {
            // If the downloaded file is missing or cannot be read, the icon falls back to
            // DefaultIcon encoded as PNG.
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    company.Icon.File = System.IO.File.ReadAllBytes(filePath);
                }
                else
                {
                    company.Icon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
                }
            }
            catch (Exception)
            {
                company.Icon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
            }
            finally
            {
                // Runs on every outcome, so the form is always shown and the loading screen is
                // always hidden.
                AppManager.SetLoadingScreen(false);
                Display();
            }
        }
        /// <summary>
        /// On download failure the form is still shown, with the icon's bytes left as the fetch
        /// returned them.
        /// </summary>
        private void DownloadIconFailure(string error)
        {
            AppManager.SetLoadingScreen(false);
            Display();
        }

        private void DeleteIconInStorage(Action OnCompleted = null, LogoIcon icon = null)
        {
            // With no icon given, the method deletes the path of the company's current icon.
            if(icon == null)
            {
                icon = company.Icon;
            }
            _sm.StorageManager.StartCoroutine(_sm.StorageManager.Delete(icon.GetFirebaseStoragePath(), null, null, OnCompleted, false, false));
        }
        
    }
}
