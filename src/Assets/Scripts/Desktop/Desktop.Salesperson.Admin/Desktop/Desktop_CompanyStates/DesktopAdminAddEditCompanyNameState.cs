/*
 * Drives an admin screen for editing an existing company's name and logo. On entry it reads a
 * company id from the first parameter, shows the panel, wires the UI listeners and fetches the
 * company. If the company has an icon, the image bytes are downloaded before the form is filled;
 * otherwise the form is filled at once. Saving first updates storage to match the chosen icon,
 * then writes the name and icon to the database, refreshes the side menu and goes back. Exit
 * removes the same five listeners that Enter adds.
 */
using System.Collections.Generic;
using System;
using System.IO;

using UnityEngine;
using UnityEngine.UI;

using App;
using Aldalix;
using Aldalix.FiniteStateMachine;

using TMPro;
using UnityEngine.Events;

namespace Desktop
{
    public class DesktopAdminAddEditCompanyNameState : State
    {
        private DesktopStateMachine _sm;
        private Company company;
        /// <summary>
        /// Deep copy of the icon as it was loaded. Save uses it to delete the old stored file when
        /// the icon has been cleared during editing.
        /// </summary>
        private LogoIcon logoBeforeEdit;

        private string companyId;

        public DesktopAdminAddEditCompanyNameState(DesktopStateMachine stateMachine) : base("DesktopAdminAddEditCompanyNameState", stateMachine) { this._sm = stateMachine; }

        public override void Enter()
        {
            base.Enter();
            // Validate requires parameters[0] to be a non-null string, so this is the raw company
            // id.
            companyId = parameters[0].ToString();

            _sm.SalespersonViewsAdminAddCompanyNamePanel_Canvas.enabled = true;

            // Listeners are added on every Enter and removed in Exit, so entering repeatedly does
            // not stack handlers.
            _sm.SalespersonViewsAdminAddCompanyNamePanel_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminAddCompanyNamePanel_Button_SaveChanges.onClick.AddListener(OnButtonSaveChangesClicked);
            _sm.SalespersonViewsAdminAddCompanyNamePanel_Input_Name.onValueChanged.AddListener(OnInputValueChanged);
            _sm.SalespersonViewsAdminAddCompanyNamePanel_FilePicker_Icon.OnFileChanged.AddListener(OnIconChanged);
            _sm.SalespersonViewsAdminAddCompanyNamePanel_FilePicker_Icon.OnFileEdit.AddListener(OnIconEdit);

            Company newCompany = new Company(companyId);

            // The fetch runs as a coroutine and its callbacks arrive later. Until then company is
            // null, and Display copes with that by showing a blank form.
            _sm.StartCoroutine(newCompany.GetWithTask<Company>((Company company) =>
            {
                // A null result is treated as "not found": the error is logged and shown in a
                // popup, and the state leaves.
                if (company == null)
                {
                    string message = "Could not find company";
                    Debug.LogError(message);
                    _sm.Popup_ErrorMessagePopup.Display(message);
                    _sm.Back();
                    return;
                }

                this.company = company;

                if (company.Icon != null)
                {
                    // The snapshot is taken before DownloadIcon fills in the file bytes and before
                    // the user can change anything.
                    logoBeforeEdit = company.Icon.DeepCopy();

                    DownloadIcon();
                }
                else
                {
                    Display();

                    AppManager.SetLoadingScreen(false);
                }
            },
            (string error) =>
            {
                _sm.Back();

            }));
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
            // Rejects entry when there are no parameters, when the first one is null, or when its
            // runtime type is not exactly string.
            if (parameters.Length == 0 || parameters[0] == null || parameters[0].GetType() != typeof(string))
            {
                return false;
            }

            return true;
        }

        public override void Display()
        {
            base.Display();

            // With no company loaded, the name box is emptied and the picker gets null data.
            _sm.SalespersonViewsAdminAddCompanyNamePanel_Input_Name.text = company != null ? company.Name : "";

            string fileName = null;
            byte[] file = null;

            if (company?.Icon != null)
            {
                fileName = company.Icon.FileName;
                file = company.Icon.File;
            }

            _sm.SalespersonViewsAdminAddCompanyNamePanel_FilePicker_Icon.SetData(fileName, file);
        }

        public override void Clear()
        {
            base.Clear();
            company = null;
            logoBeforeEdit = null;
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnButtonSaveChangesClicked()
        {
            // The database update is passed as a continuation, so it only runs once the storage
            // step reports completion.
            UpdateCompanyIcon(UpdateCompanyName);
        }

        private void UpdateCompanyIcon(Action OnCompleted)
        {
            // There are three cases. If an icon is set now, it is uploaded. If it was cleared but
            // existed at load, the old file is deleted. If there was never an icon, the step
            // continues straight away. When the upload fails, the error goes to Debug.Log and the
            // continuation is not run.
            if (company.Icon != null)
            {
                UploadIcon(()=> { OnCompleted(); }, Debug.Log);
            }
            else if (logoBeforeEdit != null)
            {
                DeleteIconInStorage(OnCompleted, logoBeforeEdit);
            }
            else
            {
                OnCompleted();
            }
        }

        private void UpdateCompanyName()
        {
            Dictionary<string, object> updateData = new Dictionary<string, object>()
            {
                { nameof(Company.Name), _sm.SalespersonViewsAdminAddCompanyNamePanel_Input_Name.text },
                { nameof(Company.Icon), company.Icon }
            };

            // Writes both fields together. A null Icon here records that the company has no logo.
            company.UpdatePropertiesFromDb(updateData, OnCompanyNameUpdatedSuccess, reloadObject: true);
        }

        private void UploadIcon(Action UploadSuccess, Action<string> UploadFailure = null)
        {
            // The upload is sent to the icon's storage path, built from the icon's own data.
            _sm.StorageManager.StartCoroutine(_sm.StorageManager.Upload
                    (
                        company.Icon.File, company.Icon.GetFirebaseStoragePath(), company.Icon.FileDisplayName,
                        UploadSuccess,
                        UploadFailure
                    )
                );
        }

        private void OnCompanyNameUpdatedSuccess()
        {
            // Success
            AppManager.SetLoadingScreen(false);

            _sm.SideMenu.ResetCompanyInfo();
            _sm.SideMenu.GetCompanyInfo();

            _sm.Back();
        }

        private void OnInputValueChanged(string val)
        {
            company.Name = val;

            // Save is enabled only when the name has a non-whitespace character. For example, "  "
            // trims to "" and disables the button.
            _sm.SalespersonViewsAdminAddCompanyNamePanel_Button_SaveChanges.interactable = !string.IsNullOrEmpty(company.Name) && company.Name.Trim() != "";
        }

        private void OnIconChanged(string fileName, byte[] file)
        {
            // Both a name and bytes are needed. If either is null, the icon is cleared, and saving
            // then deletes logoBeforeEdit from storage.
            if (file != null && fileName != null)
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
            // Shows "Cancel"/"Edit" with one extra "Delete" button. Confirming reopens the file
            // picker, and the extra button is handled by OnIconButtonClicked.
            _sm.Popup_ConfirmationPopup_Buttons.Display(true, false, "Cancel", "Edit", new List<string>() { "Delete" }, null, OnIconEditConfirm, OnIconButtonClicked);
        }

        private void OnIconEditConfirm()
        {
            _sm.SalespersonViewsAdminAddCompanyNamePanel_FilePicker_Icon.UploadFile();
        }

        private void OnIconButtonClicked(int buttonID)
        {
            // ID 0 is the first entry of the extra-button list, which is "Delete".
            if (buttonID == 0)
            {
                _sm.SalespersonViewsAdminAddCompanyNamePanel_FilePicker_Icon.DeleteUploadedFile();
            }
        }

        private void DownloadIcon()
        {
            _sm.StartCoroutine(_sm.StorageManager.Download(company.Icon.GetFirebaseStoragePath(), company.Icon.GetLocalStoragePath(), company.Icon.FileDisplayName, DownloadIconSuccess, DownloadIconFailure));
        }

        private void DownloadIconSuccess(string filePath)
        {
            try
            {
                // If the file is missing or cannot be read, the icon falls back to the default
                // icon encoded as PNG. The finally block hides the loading screen and fills the
                // form in every case.
                if (File.Exists(filePath))
                {
                    company.Icon.File = File.ReadAllBytes(filePath);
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
                AppManager.SetLoadingScreen(false);

                Display();
            }
        }

        private void DownloadIconFailure(string error)
        {
            // Icon.File is left unchanged here, and the form is filled with whatever bytes it
            // already holds.
            AppManager.SetLoadingScreen(false);

            Display();
        }

        private void DeleteIconInStorage(Action OnCompleted = null, LogoIcon icon = null)
        {
            // With no icon given, the company's current icon is the one deleted.
            if (icon == null)
            {
                icon = company.Icon;
            }

            // OnCompleted is passed as the last callback to Delete, so the save continues only
            // through that callback.
            _sm.StorageManager.StartCoroutine(_sm.StorageManager.Delete(
                icon.GetFirebaseStoragePath(), null, null, OnCompleted));
        }
    }
}
