/*
 * Runs the action sheet for one project photo or one chat shared file, with view, download,
 * delete, rename and info actions. OpenProjectPhoto or OpenChatFile stores the item in private
 * fields, writes its name to every label, turns on one panel and enables the canvas. Each button
 * handler then picks the photo or file branch by which of those fields are non-null. Every action
 * uses the desktop or mobile state machine according to AppManager.instance.isDesktop. Close
 * clears most of that context, hides the listed panels and disables the canvas, and handlers call
 * it once their action is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Desktop;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ConfirmationPopup_Viewer = App.ViewerImagePopup;
using ConfirmationPopup_ViewerPDF = App.ViewerPdfPopup;

namespace App
{
    public class DeleteDownloadViewPopup : MonoBehaviour
    {
        [SerializeField] private Canvas canvas;
        
        [Space]
        [Header("Labels")]
        [SerializeField] private List<TextMeshProUGUI> nameLabels;

        [Space]
        [Header("Buttons")]
        [SerializeField] private List<Button> cancelButtons;
        [SerializeField] private List<Button> viewButtons;
        [SerializeField] private List<Button> downloadButtons;
        [SerializeField] private List<Button> deleteButtons;
        [SerializeField] private List<Button> renameButtons;
        [SerializeField] private List<Button> infoButtons;

        [Space]
        [Header("Panels")]
        [SerializeField] private GameObject fullPanel;
        [SerializeField] private GameObject noViewFullPanel;
        [SerializeField] private GameObject viewDownloadPanel;
        [SerializeField] private GameObject downloadPanel;
        /// <summary>
        /// HideAllPanels switches off only the objects in this list, while the four named panels
        /// are switched on directly by the Show methods.
        /// </summary>
        [SerializeField] private List<GameObject> panels = new List<GameObject>();
        /// <summary>
        /// Names longer than this are cut to this many characters in rename titles and
        /// placeholders.
        /// </summary>
        private int _characterLimit = 32;

        /// <summary>
        /// The open item. A photo context sets _project, _texture, _projectPhoto and _photoUpdated.
        /// A chat context sets _sharedFile, _texture, _chatData and _onMessageUpdated. The handlers
        /// branch on which of these are non-null.
        /// </summary>
        private Project _project;
        private Texture2D _texture;
        private ProjectPhoto _projectPhoto;
        private Action _photoUpdated;
        private SharedFile _sharedFile;
        private ChatData _chatData;
        private Action<Message> _onMessageUpdated;
        private RectTransform _shownPanel;

        /// <summary>
        /// Listeners are added once here, so the Open methods never register them again.
        /// </summary>
        private void Start()
        {
            AddListenersToButtons();
            HideAllPanels();
        }

        public void OpenProjectPhoto(Project project, Texture2D image, ProjectPhoto projectPhoto, Action onPhotoUpdate)
        {
            _project = project;
            _texture = image;
            _projectPhoto = projectPhoto;
            _photoUpdated = onPhotoUpdate;
            ShowFileName(projectPhoto.FileDisplayName);
            ShowPhotoPanel();
            canvas.enabled = true;
        }

        /// <summary>
        /// Does not touch _project or _projectPhoto. After a Close both are null, so ShowFilePanel
        /// treats the file as editable.
        /// </summary>
        public void OpenChatFile(ChatData chatData, Action<Message> onMessageUpdated = null)
        {
            _sharedFile = chatData.SharedFile;
            // The as cast gives null when the texture is not a Texture2D. ViewClicked then
            // downloads the file instead of showing the texture.
            _texture = chatData.Texture as Texture2D;
            _chatData = chatData;
            _onMessageUpdated = onMessageUpdated;
            
            ShowFileName(_sharedFile.GenericFile.FileDisplayName);
            ShowFilePanel();
            canvas.enabled = true;
        }

        private void ShowPhotoPanel()
        {
            // Only an editable, non-archived project gets the full panel; any other project is
            // limited to view and download.
            var panelToShow = _project.IsEditable && !_project.IsArchived ? fullPanel : viewDownloadPanel;
            panelToShow.SetActive(true);
            _shownPanel = (RectTransform)panelToShow.transform;
        }
        
        private void ShowFilePanel()
        {
            bool isSupportedForViewing = IsFileExtensionSupportedForViewing(_sharedFile.GenericFile.FileExtension);
            // A null project, which is the usual case for chat files, counts as editable.
            bool isProjectEditable = _project == null || (_project.IsEditable && !_project.IsArchived);
            
            // There are four outcomes. For example, a .docx in an editable context shows
            // noViewFullPanel, and a .png in an archived project shows viewDownloadPanel.
            if (isSupportedForViewing && isProjectEditable)
            {
                fullPanel.SetActive(true);
            } 
            else if(isProjectEditable)
            {
                noViewFullPanel.SetActive(true);
            }
            else if(isSupportedForViewing)
            {
                viewDownloadPanel.SetActive(true);
            }
            else
            {
                downloadPanel.SetActive(true);
            }
        }
        
        /// <summary>
        /// Does not reset _chatData or _onMessageUpdated; the next OpenChatFile overwrites them.
        /// </summary>
        public void Close()
        {
            _project = null;
            _texture = null;
            _projectPhoto = null;
            _photoUpdated = null;
            _sharedFile = null;
            HideAllPanels();
            canvas.enabled = false;
            _shownPanel = null;
        }

        /// <summary>
        /// The two checks are independent, not else-if, so each context type reaches its own
        /// handler.
        /// </summary>
        private void OnDeleteClicked()
        {
            if (_projectPhoto != null || _project != null)
            {
                PhotoDeleteHandler();
            }
            
            if (_sharedFile != null)
            {
                ChatFileDeleteHandler();
            }
        }

        private void PhotoDeleteHandler()
        {
            if (AppManager.instance.isDesktop)
            {
                // The desktop popup takes the title and message as separate strings, while the
                // mobile branch passes them as one string joined by a newline. In both branches
                // DeletePhoto runs only on confirm.
                DesktopStateMachine.Instance.Popup_ConfirmationPopup_Title_ColorsReverted.Display
                (
                    true,
                    false,
                    "Cancel",
                    "Delete",
                    "Delete photo?",
                    "Are you sure that you want to delete this photo?",
                    null,
                    DeletePhoto
                );

            }
            else
            {
                AppStateMachine.Instance.Popup_ConfirmationPopup_Title_ColorsReverted.Display
                (
                    true,
                    false,
                    "Cancel",
                    "Delete",
                    "Delete photo?\nAre you sure that you want to delete this photo?",
                    null,
                    DeletePhoto
                );
            }
        }

        /// <summary>
        /// Removes the photo from the in-memory list first, then saves the whole project. On
        /// success the loading screen is hidden, the caller's callback runs and the popup closes.
        /// No error callback is given.
        /// </summary>
        private void DeletePhoto()
        {
            _project.Photos.Remove(_projectPhoto);

            _project.AddOrUpdateDb
            (
                () =>
                {
                    AppManager.SetLoadingScreen(false);
                    _photoUpdated?.Invoke();
                    Close();
                },
                null,
                null,
                true
            );
        }

        private void ChatFileDeleteHandler()
        {
            if (AppManager.instance.isDesktop)
            {
                // Deleting a chat file is handed to a separate popup along with the message
                // callback, and this popup closes at once.
                DesktopStateMachine.Instance.deleteChatShareFilePopup.Open(_chatData, _onMessageUpdated);
            }
            else
            {
                AppStateMachine.Instance.deleteChatShareFilePopup.Open(_chatData, _onMessageUpdated);
            }
            
            Close();
        }

        private void RenameClicked()
        {
            // Renaming a photo needs both the photo and its project, because the project is what
            // gets saved.
            if (_projectPhoto != null && _project != null)
            {
                PhotoRenameHandler();
                return;
            }

            if (_sharedFile != null)
            {
                ChatFileRenameHandler();
            }
        }

        private void InfoButtonClicked()
        {
            if (AppManager.instance.isDesktop)
            {
                InfoButtonDesktopHandler();
            }
            else
            {
                InfoButtonMobileHandler();
            }
        }

        private void InfoButtonDesktopHandler()
        {
            // On desktop the info panel opens while this popup stays open. The mobile branch
            // switches state and closes the popup.
            if (_projectPhoto != null)
            {
                DesktopStateMachine.Instance.PhotoInfoPanel.Open(_projectPhoto);
            }
            else if (_sharedFile != null)
            {
                DesktopStateMachine.Instance.FileInfoPanel.Open(_sharedFile);
            }
        }
        
        private void InfoButtonMobileHandler()
        {
            var stateMachine = AppStateMachine.Instance;
            
            if (_projectPhoto != null)
            {
                // The photo info state gets the project id and the photo id; the file info state
                // gets only the shared file id.
                stateMachine.ChangeState(stateMachine.photoInfoState, _projectPhoto.ProjectId, _projectPhoto.Id);
                Close();
            }
            else if (_sharedFile != null)
            {
                stateMachine.ChangeState(stateMachine.fileInfoState, _sharedFile.Id);
                Close();
            }
        }

        private void PhotoRenameHandler()
        {
            var popup = AppManager.instance.isDesktop ? DesktopStateMachine.Instance.Popup_ConfirmationPopup_TitleInput : AppStateMachine.Instance.Popup_ConfirmationPopup_TitleInput;

            // The title shows at most _characterLimit characters plus an ellipsis, so a
            // 40-character name becomes its first 32 characters followed by "...". The placeholder
            // drops the extension and is cut without an ellipsis.
            string photoDisplayName = _projectPhoto.FileDisplayName.Length > _characterLimit ?
                _projectPhoto.FileDisplayName.Substring(0, _characterLimit) + "..." : _projectPhoto.FileDisplayName;
            string placeholder = _projectPhoto.FileDisplayNameWithoutExtension.Length > _characterLimit
                ? _projectPhoto.FileDisplayNameWithoutExtension.Substring(0, _characterLimit)
                : _projectPhoto.FileDisplayNameWithoutExtension;
                
            popup.Display
            (
                true,
                false,
                "Cancel",
                "Rename",
                $"Renaming photo: {photoDisplayName}",
                placeholder,
                null,
                null,
                OnPhotoRename,
                true,
                32
            );
        }

        private void OnPhotoRename(string newName)
        {
            // Input is trimmed first, so a name made only of spaces counts as empty.
            newName = newName.Trim();
            
            if (string.IsNullOrEmpty(newName))
            {
                var popup = AppManager.instance.isDesktop ? DesktopStateMachine.Instance.Popup_ErrorMessagePopup : AppStateMachine.Instance.Popup_ErrorMessagePopup;
                // An empty name shows an error message and reopens the rename popup for another
                // try.
                popup.Display("The name can't be empty", 3f);
                PhotoRenameHandler();
                return;
            }
            
            // An unchanged name returns without saving or closing.
            if(newName.Equals(_projectPhoto.FileDisplayNameWithoutExtension))
            {
                return;
            }
            
            // The original extension is kept, so renaming report.png to summary stores
            // summary.png.
            _projectPhoto.FileDisplayName = newName + _projectPhoto.FileExtension;
            
            // On success only the labels are refreshed and the popup stays open. On error only the
            // loading screen is hidden.
            _project.AddOrUpdateDb
            (
                () =>
                {
                    AppManager.SetLoadingScreen(false);
                    ShowFileName(_projectPhoto.FileDisplayName);
                },
                error =>
                {
                    AppManager.SetLoadingScreen(false);
                },
                null,
                true
            );
        }

        private void ChatFileRenameHandler()
        {
            var popup = AppManager.instance.isDesktop ? DesktopStateMachine.Instance.Popup_ConfirmationPopup_TitleInput : AppStateMachine.Instance.Popup_ConfirmationPopup_TitleInput;

            string fileDisplayName = _sharedFile.GenericFile.FileDisplayName.Length > _characterLimit ?
                _sharedFile.GenericFile.FileDisplayName.Substring(0, _characterLimit) + "..." : _sharedFile.GenericFile.FileDisplayName;
            string placeholder = _sharedFile.GenericFile.FileDisplayNameWithoutExtension.Length > _characterLimit
                ? _sharedFile.GenericFile.FileDisplayNameWithoutExtension.Substring(0, _characterLimit)
                : _sharedFile.GenericFile.FileDisplayNameWithoutExtension;
            
            popup.Display
            (
                true,
                false,
                "Cancel",
                "Rename",
                $"Renaming file: {fileDisplayName}",
                placeholder,
                null,
                null,
                OnChatFileRenamed,
                true,
                32
            );
        }

        /// <summary>
        /// Same flow as OnPhotoRename, except that the shared file record is saved instead of a
        /// project, and the popup closes after a successful save.
        /// </summary>
        private void OnChatFileRenamed(string newName)
        {
            newName = newName.Trim();
            
            if (string.IsNullOrEmpty(newName))
            {
                var popup = AppManager.instance.isDesktop ? DesktopStateMachine.Instance.Popup_ErrorMessagePopup : AppStateMachine.Instance.Popup_ErrorMessagePopup;
                popup.Display("The name can't be empty", 3f);
                ChatFileRenameHandler();
                return;
            }
            
            if(newName.Equals(_sharedFile.GenericFile.FileDisplayNameWithoutExtension))
            {
                return;
            }
            
            _sharedFile.GenericFile.FileDisplayName = newName + _sharedFile.GenericFile.FileExtension;
            
            _sharedFile.AddOrUpdateDb
            (
                () =>
                {
                    Debug.Log("Renamed at popup");
                    AppManager.SetLoadingScreen(false);
                    ShowFileName(_sharedFile.GenericFile.FileDisplayName);
                    Close();
                },
                error =>
                {
                    AppManager.SetLoadingScreen(false);
                },
                null,
                true
            );
        }

        private void DownloadClicked()
        {
            // A photo comes first; a shared file is downloaded only when no photo is set.
            if (_projectPhoto != null)
            {
                DownloadPhoto();
                return;
            }
            
            if (_sharedFile != null)
            {
                DownloadSharedFile();
            }
        }

        private void DownloadPhoto()
        {
            // The download runs as a coroutine on the storage manager, and ExportFile receives the
            // local path once the file is there.
            var storageManager = GetStorageManager();

            storageManager.StartCoroutine(
                storageManager.Download(
                    _projectPhoto.GetFirebaseStoragePath(),
                    _projectPhoto.GetLocalStoragePath(),
                    _projectPhoto.FileDisplayName,
                    ExportFile,
                    fireForAll:true)
                );
        }

        private void DownloadSharedFile()
        {
            var storageManager = GetStorageManager();

            storageManager.StartCoroutine(
                storageManager.Download(
                    _sharedFile.GenericFile.GetFirebaseStoragePath(),
                    _sharedFile.GenericFile.GetLocalStoragePath(),
                    _sharedFile.GenericFile.FileDisplayName,
                    ExportFile,
                    fireForAll:true)
            );
        }

        /// <summary>
        /// The success flag is never read, so either way the loading screen is hidden and the popup
        /// closes. On mobile the downloaded copy is deleted in the export callback, while on
        /// desktop it stays at filePath.
        /// </summary>
        private void ExportFile(string filePath)
        {
            if (AppManager.instance.isDesktop)
            {
                DesktopFilePicker.ExportFile(filePath, (success =>
                {
                    AppManager.SetLoadingScreen(false);
                    Close();
                }));
            }
            else
            {
                NativeFilePicker.ExportFile(filePath, success =>
                {
                    AppManager.SetLoadingScreen(false);
                    File.Delete(filePath);
                    Close();
                });
            }
        }

        private void ViewClicked()
        {
            // ReferenceEquals checks only the C# reference and skips Unity's overloaded null
            // comparison, so any assigned texture is shown directly without a download.
            if (!ReferenceEquals(_texture, null))
            {
                ConfirmationPopup_Viewer viewer;

                if (AppManager.instance.isDesktop)
                {
                    viewer = DesktopStateMachine.Instance.Popup_ViewerImage;
                }
                else
                {
                    viewer = AppStateMachine.Instance.Popup_ViewerImage;
                }
                
                viewer.Display(_texture);
                Close();
            }
            else if(_sharedFile != null)
            {
                // Without a texture, the file is downloaded first and ShowFile decides how to
                // display it.
                var storageManager = GetStorageManager();

                storageManager.StartCoroutine(
                    storageManager.Download(
                        _sharedFile.GenericFile.GetFirebaseStoragePath(),
                         _sharedFile.GenericFile.GetLocalStoragePath(),
                         _sharedFile.GenericFile.FileDisplayName,
                         ShowFile,
                         fireForAll:true)
                    );
            }
        }

        /// <summary>
        /// Images go to the image viewer by path, and PDFs go to the PDF viewer with the file name
        /// as title. Any other extension returns with no action.
        /// </summary>
        private void ShowFile(string filePath)
        {
            if (IsImage(_sharedFile.GenericFile.FileExtension))
            {
                ConfirmationPopup_Viewer imageViewer;
                
                if (AppManager.instance.isDesktop)
                {
                    imageViewer = DesktopStateMachine.Instance.Popup_ViewerImage;
                }
                else
                {
                    imageViewer = AppStateMachine.Instance.Popup_ViewerImage;
                }
                
                imageViewer.Display(filePath);
                AppManager.SetLoadingScreen(false);
                Close();
                return;
            }

            if (IsPdf(_sharedFile.GenericFile.FileExtension))
            {
                ConfirmationPopup_ViewerPDF viewer;
                
                if (AppManager.instance.isDesktop)
                {
                    viewer = DesktopStateMachine.Instance.Popup_ViewerPdf;
                }
                else
                {
                    viewer = AppStateMachine.Instance.Popup_ViewerPdf;
                }
                
                viewer.Display(filePath, title:_sharedFile.GenericFile.FileDisplayName);
                AppManager.SetLoadingScreen(false);
                Close();
                return;
            }            
        }

        /// <summary>
        /// Every name label gets the same text, whichever panel it sits in.
        /// </summary>
        private void ShowFileName(string fileName)
        {
            foreach (var label in nameLabels)
            {
                label.text = fileName;
            }
        }
        
        private void HideAllPanels()
        {
            foreach (var panel in panels)
            {
                panel.SetActive(false);
            }
        }

        /// <summary>
        /// Every button in a list gets the same handler, so matching buttons in different panels
        /// behave alike.
        /// </summary>
        private void AddListenersToButtons()
        {
            foreach (var button in cancelButtons)
            {
                button.onClick.AddListener(Close);
            }
            foreach (var button in viewButtons)
            {
                button.onClick.AddListener(ViewClicked);
            }            
            foreach (var button in downloadButtons)
            {
                button.onClick.AddListener(DownloadClicked);
            }
            foreach (var button in deleteButtons)
            {
                button.onClick.AddListener(OnDeleteClicked);
            }
            foreach (var button in renameButtons)
            {
                button.onClick.AddListener(RenameClicked);
            }
            foreach (var button in infoButtons)
            {
                button.onClick.AddListener(InfoButtonClicked);
            }
        }

        #region Utils

        /// <summary>
        /// Only PDFs and the image types listed in IsImage count as viewable.
        /// </summary>
        private bool IsFileExtensionSupportedForViewing(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }
            
            return IsPdf(extension) || IsImage(extension);
        }
        
        private bool IsPdf(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }

            // All dots are removed and the text is lowercased, so ".PDF" and "pdf" both match.
            extension = extension.Replace(".", "").ToLower();
            
            if (extension == "pdf")
            {
                return true;
            }
            
            return false;
        }

        private bool IsImage(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }
            
            extension = extension.Replace(".", "").ToLower();

            // Uses the same normalisation as IsPdf, so ".JPG" counts as an image.
            switch (extension)
            {
                case "png":
                case "jpg":
                case "jpeg":
                case "gif":
                case "bmp":
                case "tiff":
                case "webp":
                    return true;
                default:
                    return false;
            }
        }
        
        /// <summary>
        /// Downloads and ViewClicked take the storage manager from the current platform's state
        /// machine.
        /// </summary>
        private StorageManager GetStorageManager()
        {
            return AppManager.instance.isDesktop ? DesktopStateMachine.Instance.StorageManager : AppStateMachine.Instance.StorageManager;
        }

        #endregion
    }
}
