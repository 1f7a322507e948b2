/*
 * Extends the multi-button confirmation popup with actions on one shared file: button index 0
 * views it, 1 downloads and exports it, and any other index renames it. Display runs the base
 * Display, keeps the file and the rename callback, and enables the view button only for extensions
 * named in ViewerSupportedFileExtensions. A press starts the chosen work through the desktop or
 * mobile state machine's services, then closes this popup and reports the index. Downloads run as
 * coroutines on the storage manager, and rename opens a title-input popup whose callback updates
 * the file name and the database record.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using NativeFilePickerNamespace;

namespace App
{
    public class ConfirmationPopup_ButtonsSharedFile : ConfirmationPopup_Buttons
    {
        public Action<string> OnFileRenamed;

        /// <summary>
        /// True from the end of Display until Close runs.
        /// </summary>
        public bool IsOpened { get; private set; }

        private SharedFile sharedFile;

        protected new void Start()
        {
            base.Start();
        }

        public void Display(bool forceDisplay, bool confirmButtonOutline, string cancelButtonText, string confirmButtonText, List<string> buttonsLabelText, CancelButtonPress onCancelButtonClicked, ConfirmButtonPress onConfirmButtonClicked, ButtonPress onButtonClicked, SharedFile sharedFile, Action<string> onFileRenamed, bool showBackButton = true)
        {
            Display(forceDisplay, confirmButtonOutline, cancelButtonText, confirmButtonText, buttonsLabelText, onCancelButtonClicked, onConfirmButtonClicked, onButtonClicked, showBackButton);
            this.sharedFile = sharedFile;
            this.OnFileRenamed = onFileRenamed;

            // Buttons[0] is the view button, so Display needs Buttons to have at least one entry
            // and sharedFile to be non-null.
            Buttons[0].interactable = IsFileExtensionSupportedForViewing(sharedFile.GenericFile.FileExtension);

            IsOpened = true;
        }
        public override void Close()
        {
            base.Close();

            IsOpened = false;
        }

        protected override void ConfirmButtonClicked(int buttonId)
        {
            // StorageManager is also a MonoBehaviour, so the same object both downloads the file
            // and runs the download coroutine.
            StorageManager storageM = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.StorageManager : AppStateMachine.Instance.StorageManager;
            MonoBehaviour misc_MonoBehavior = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.StorageManager : AppStateMachine.Instance.StorageManager;
            
            if (buttonId == 0)
            {
                //View

                if (string.IsNullOrEmpty(sharedFile.GenericFile.FileExtension))
                {
                    if (AppManager.instance.isDesktop)
                        Desktop.DesktopStateMachine.Instance.Popup_ErrorMessagePopup.Display("File extension could not be found");
                    else
                        AppStateMachine.Instance.Popup_ErrorMessagePopup.Display("File extension could not be found");
                }
                else
                {
                    // Lowercasing lets ".PNG" and ".Jpeg" match the cases below. Anything else,
                    // such as ".txt", shows an error naming the extension as given.
                    switch (sharedFile.GenericFile.FileExtension.ToLower())
                    {
                        case ".jpg":
                        case ".jpeg":
                        case ".png":
                            misc_MonoBehavior.StartCoroutine(storageM.Download(sharedFile.GenericFile.GetFirebaseStoragePath(), sharedFile.GenericFile.GetLocalStoragePath(), sharedFile.GenericFile.FileDisplayName, (string filePath) =>
                            {
                                if (AppManager.instance.isDesktop)
                                    Desktop.DesktopStateMachine.Instance.Popup_ViewerImage.Display(filePath);
                                else
                                    AppStateMachine.Instance.Popup_ViewerImage.Display(filePath);

                                // The loading screen is turned off only once the downloaded path
                                // has reached the viewer.
                                AppManager.SetLoadingScreen(false);
                            }));
                            break;

                        case ".pdf":
                            misc_MonoBehavior.StartCoroutine(storageM.Download(sharedFile.GenericFile.GetFirebaseStoragePath(), sharedFile.GenericFile.GetLocalStoragePath(), sharedFile.GenericFile.FileDisplayName, (string filePath) =>
                            {
                                // The PDF viewer gets the downloaded path and the file's display
                                // name, with null as the second argument.
                                if (AppManager.instance.isDesktop)
                                    Desktop.DesktopStateMachine.Instance.Popup_ViewerPdf.Display(filePath, null, this.sharedFile.GenericFile.FileDisplayName);
                                else
                                    AppStateMachine.Instance.Popup_ViewerPdf.Display(filePath, null, this.sharedFile.GenericFile.FileDisplayName);

                                AppManager.SetLoadingScreen(false);
                            }));
                            break;

                        default:
                            if (AppManager.instance.isDesktop)
                                Desktop.DesktopStateMachine.Instance.Popup_ErrorMessagePopup.Display("Extension " + sharedFile.GenericFile.FileExtension + " is not supported for viewing");
                            else
                                AppStateMachine.Instance.Popup_ErrorMessagePopup.Display("Extension " + sharedFile.GenericFile.FileExtension + " is not supported for viewing");
                            break;
                    }
                }
            }
            else if (buttonId == 1)
            {
                //Download / Export

                misc_MonoBehavior.StartCoroutine(storageM.Download(sharedFile.GenericFile.GetFirebaseStoragePath(), sharedFile.GenericFile.GetLocalStoragePath(), sharedFile.GenericFile.FileDisplayName, this.ExportFile));
                
            }
            else
            {
                //Rename
                if (AppManager.instance.isDesktop)
                    Desktop.DesktopStateMachine.Instance.Popup_ConfirmationPopup_TitleInput.Display(cancelButtonOutline: true, confirmButtonOutline: false, "Cancel", "Rename", "Renaming " + sharedFile.GenericFile.FileDisplayName, sharedFile.GenericFile.FileDisplayNameWithoutExtension, null, null, (string newFileNameWithoutExtension) =>
                        {
                            // The new name arrives without an extension and the stored extension
                            // is appended, so "report" with ".pdf" becomes "report.pdf". The
                            // record is then written back, and OnFileRenamed, which Display must
                            // have set to non-null, gets the bare name.
                            sharedFile.GenericFile.FileDisplayName = newFileNameWithoutExtension + sharedFile.GenericFile.FileExtension;
                            sharedFile.AddOrUpdateDb();
                            OnFileRenamed.Invoke(newFileNameWithoutExtension);
                        });
                else
                    AppStateMachine.Instance.Popup_ConfirmationPopup_TitleInput.Display(cancelButtonOutline: true, confirmButtonOutline: false, "Cancel", "Rename", "Renaming " + sharedFile.GenericFile.FileDisplayName, sharedFile.GenericFile.FileDisplayNameWithoutExtension, null, null, (string newFileNameWithoutExtension) =>
                        {
                            sharedFile.GenericFile.FileDisplayName = newFileNameWithoutExtension + sharedFile.GenericFile.FileExtension;
                            sharedFile.AddOrUpdateDb();
                            OnFileRenamed.Invoke(newFileNameWithoutExtension);
                        });
            }

            // Close and the button callback run right after the download coroutine or rename popup
            // is started, not after it finishes. The coroutine runs on the storage manager object,
            // not on this popup.
            Close();
            OnButtonClicked?.Invoke(buttonId);
        }

        bool IsFileExtensionSupportedForViewing(string fileExtension)
        {
            if (!string.IsNullOrEmpty(fileExtension))
            {
                foreach (string ext in Enum.GetNames(typeof(ViewerSupportedFileExtensions)))
                {
                    // Each enum name gets a leading dot and is compared with the lowercased
                    // extension, so a name matches only if it is written in lowercase. A member
                    // png matches ".PNG", while a member Png never does.
                    if (fileExtension.ToLower() == "." + ext)
                        return true;
                }
            }
            // Null or empty extensions fall through to false, which leaves the view button
            // disabled.
            return false;
        }

        void ExportFile(string filePath)
        {
            if (AppManager.instance.isDesktop)
            {
                // On desktop the exported file stays at its local path.
                DesktopFilePicker.ExportFile(filePath, (bool success) =>
                {
                    AppManager.SetLoadingScreen(false);
                });
            }
            else
            {
                NativeFilePicker.ExportFile(filePath, (bool success) =>
                {
                    AppManager.SetLoadingScreen(false);
                    // On mobile the local copy is deleted after the export picker reports back,
                    // whether or not success is true.
                    File.Delete(filePath);
                });
            }
        }
    }
}
