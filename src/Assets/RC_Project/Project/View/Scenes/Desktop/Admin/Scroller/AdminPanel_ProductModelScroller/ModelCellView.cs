/*
 * Binds one product model to a reusable admin scroller row made of a name field, an icon picker
 * and a 3D model file picker. SetData clears the row and registers its listeners again. It then
 * shows file bytes already held in memory, or downloads the icon and model through the platform's
 * storage manager, showing loading bars instead of the pickers until each download ends. Edits
 * write straight into the bound ProductModel and then raise the change callback, while removing
 * the whole row is handed to the delete callback. Disabling the row or calling WillRecycle stops
 * its downloads.
 */
using EnhancedUI.EnhancedScroller;
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using Aldalix;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ModelCellView : EnhancedScrollerCellView
    {
        [SerializeField] private Button deleteButton;
        [SerializeField] private AspectRatioFitter arf;
        [SerializeField] private TMP_InputField productNameField;
        [SerializeField] private RawImage productIcon;
        [SerializeField] private Image loadingBarFill;
        [SerializeField] private GameObject loadingBar;
        [SerializeField] private FilePicker modelFilePicker;
        [SerializeField] private FilePicker iconFilePicker;
        [SerializeField] private GameObject modelLoadingBar;

        /// <summary>
        /// The bound model, edited in place, so the caller's object holds every change.
        /// </summary>
        private ProductModel _data;
        /// <summary>
        /// Storage manager of the desktop or app state machine, chosen in SetData from the platform
        /// flag.
        /// </summary>
        private StorageManager _sm;

        private Action _onModelChanged;
        private Action<ProductModel> _onModelDelete;

        /// <summary>
        /// Handles kept so StopDownloadCoroutines can cancel the icon and model downloads
        /// individually.
        /// </summary>
        private Coroutine _downloadProductIconCoroutine;
        private Coroutine _downloadProductModelCoroutine;

        public void SetData(ProductModel data, int dataIndex, Action onModelChanged, Action<ProductModel> onModelDelete)
        {
            this.dataIndex = dataIndex;
            _data = data;

            _sm = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.StorageManager : AppStateMachine.Instance.StorageManager;

            // The name is set without notification, and before the listeners are added, so binding
            // a model is not reported as an edit.
            productNameField.SetTextWithoutNotify(data.ModelName);

            // Clear removes listeners left from the previous binding, so the adds below are not
            // doubled on a reused cell. It also nulls _onModelChanged, so the callbacks must be
            // stored after it.
            Clear();

            _onModelChanged = onModelChanged;
            _onModelDelete = onModelDelete;

            iconFilePicker.OnFileChanged.AddListener(OnIconChanged);
            iconFilePicker.OnFileEdit.AddListener(OnIconEdit);
            productNameField.onValueChanged.AddListener(OnModelNameInputFieldValueChanged);
            modelFilePicker.OnFileChanged.AddListener(OnModelChanged);
            modelFilePicker.OnFileEdit.AddListener(OnModelEdit);
            modelFilePicker.OnDeleteFileUploadedButtonClicked.AddListener(OnModelDelete);
            // Clear resets this to false, so it is set again on each binding.
            modelFilePicker.AskBeforeDelete = true;

            deleteButton.onClick.AddListener(OnDeleteClick);

            modelFilePicker.gameObject.SetActive(true);
            modelLoadingBar.SetActive(false);

            HandleIcon();
            HandleModel();
        }

        private void OnDisable()
        {
            StopDownloadCoroutines();
            Clear();
        }

        /// <summary>
        /// There are three cases. With no icon, an empty picker is shown. When the bytes are
        /// already in memory, they go straight into the picker. Otherwise the icon is downloaded,
        /// with progress shown on the loading bar.
        /// </summary>
        private void HandleIcon()
        {
            if (_data.Icon == null)
            {
                loadingBar.SetActive(false);
                productIcon.gameObject.SetActive(false);
                iconFilePicker.gameObject.SetActive(true);
                return;
            }

            if (_data.Icon.File != null)
            {
                iconFilePicker.gameObject.SetActive(true);
                iconFilePicker.SetData(_data.Icon.FileName, _data.Icon.File);

                loadingBar.SetActive(false);
                productIcon.gameObject.SetActive(false);
            }
            else
            {
                loadingBar.SetActive(true);
                iconFilePicker.gameObject.SetActive(false);

                _downloadProductIconCoroutine = StartCoroutine(_sm.Download(_data.Icon.GetFirebaseStoragePath(), _data.Icon.GetLocalStoragePath(), _data.Icon.FileDisplayName, DownloadSuccess, DownloadFailure, Downloading, false, false));
            }
        }

        private void HandleModel()
        {
            // An empty display name means no model file is attached, so the picker stays as Clear
            // left it.
            if (string.IsNullOrEmpty(_data.FileDisplayName))
            {
                return;
            }

            if (_data.File != null)
            {
                modelFilePicker.SetData(_data.FileName, _data.File);
                return;
            }

            modelFilePicker.gameObject.SetActive(false);
            modelLoadingBar.SetActive(true);

            // On failure the loading bar is replaced by the picker again, with no file set.
            _downloadProductModelCoroutine = StartCoroutine(_sm.Download(_data.GetFirebaseStoragePath(), _data.GetLocalStoragePath(), _data.FileDisplayName, DownloadModelSuccess, _ => { modelLoadingBar.SetActive(false); modelFilePicker.gameObject.SetActive(true); }));
        }

        /// <summary>
        /// A missing file or a read error both fall back to the default icon encoded as PNG, so
        /// every path through here assigns Icon.File.
        /// </summary>
        private void DownloadSuccess(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    _data.Icon.File = File.ReadAllBytes(filePath);
                }
                else
                {
                    _data.Icon.File = _sm.DefaultIcon.EncodeToPNG();

                }
            }
            catch (Exception e)
            {
                _data.Icon.File = _sm.DefaultIcon.EncodeToPNG();
            }

            // The texture is loaded from the path even when the bytes fell back. OnTextureGot
            // replaces an empty result with the default icon.
            GetTexture(filePath);
        }

        private void GetTexture(string filePath)
        {
            StartCoroutine(Aldalix.SystemUtility.LoadTextureFromFileNonReadable(filePath, OnTextureGot));
        }

        private void OnTextureGot(Texture2D texture)
        {
            if (!texture)
            {
                texture = _sm.DefaultIcon;
            }
            productIcon.texture = texture;
            // Width over height, for example 2 for a 512x256 texture.
            arf.aspectRatio = (float)texture.width / (float)texture.height;

            loadingBar.SetActive(false);
            productIcon.gameObject.SetActive(false);
            iconFilePicker.gameObject.SetActive(true);
            // The picker then holds the icon bytes under the icon's display name.
            iconFilePicker.SetData(_data.Icon.FileDisplayName, _data.Icon.File);
        }

        /// <summary>
        /// Icon.File stays unset, and the picker is shown again in place of the loading bar.
        /// </summary>
        private void DownloadFailure(string error)
        {
            productIcon.texture = _sm.DefaultIcon;
            loadingBar.SetActive(false);
            iconFilePicker.gameObject.SetActive(true);
        }

        private void Downloading(string fileName, float progress)
        {
            loadingBarFill.fillAmount = progress;
        }

        /// <summary>
        /// Resets the row to empty and detaches every listener that SetData adds. Removing a
        /// listener that is not registered does nothing, so this can run on a fresh or already
        /// cleared cell.
        /// </summary>
        public void Clear()
        {
            productIcon.texture = Texture2D.whiteTexture;
            _onModelChanged = null;
            modelFilePicker.SetData(null, null);
            iconFilePicker.SetData(null, null);

            iconFilePicker.OnFileChanged.RemoveListener(OnIconChanged);
            iconFilePicker.OnFileEdit.RemoveListener(OnIconEdit);
            productNameField.onValueChanged.RemoveListener(OnModelNameInputFieldValueChanged);
            modelFilePicker.OnFileChanged.RemoveListener(OnModelChanged);
            modelFilePicker.OnFileEdit.RemoveListener(OnModelEdit);

            deleteButton.onClick.RemoveListener(OnDeleteClick);

            modelFilePicker.OnDeleteFileUploadedButtonClicked.RemoveListener(OnModelDelete);
            modelFilePicker.AskBeforeDelete = false;
        }

        /// <summary>
        /// A read error is shown in the platform's error popup and logged. The picker is restored
        /// either way, with whatever _data.File holds.
        /// </summary>
        private void DownloadModelSuccess(string filePath)
        {
            try
            {
                _data.File = File.ReadAllBytes(filePath);
            }
            catch (Exception e)
            {
                (AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.Popup_ErrorMessagePopup : AppStateMachine.Instance.Popup_ErrorMessagePopup).Display(e.ToString());
                Debug.LogError(e.ToString());
            }

            modelLoadingBar.SetActive(false);
            modelFilePicker.gameObject.SetActive(true);

            modelFilePicker.SetData(_data.FileName, _data.File);
        }

        private void OnModelChanged(string fileName, byte[] file)
        {
            // The name and bytes are stored only together. If either is null, the name, display
            // name and bytes are all cleared.
            if (file != null && fileName != null)
            {
                _data.FileName = fileName;
                _data.FileDisplayName = fileName;
                _data.File = file;
            }
            else
            {
                _data.FileName = null;
                _data.File = null;
                _data.FileDisplayName = null;
            }
            _onModelChanged?.Invoke();
        }

        private void OnIconChanged(string fileName, byte[] file)
        {
            if (file != null && fileName != null)
            {
                // A picked file replaces the icon with a new ProductIcon tied to this model's
                // company and id. Clearing sets Icon to null, which HandleIcon treats as having no
                // icon.
                _data.Icon = new ProductIcon(fileName, _data.CompanyId, _data.Id, file);
            }
            else
            {
                _data.Icon = null;
            }
            _onModelChanged?.Invoke();
        }

        /// <summary>
        /// Opens a confirmation popup with Cancel and Edit plus one extra Delete button. Confirming
        /// opens the upload again, and the extra button arrives as index 0 in OnIconButtonClicked.
        /// </summary>
        private void OnIconEdit()
        {
            (AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.Popup_ConfirmationPopup_Buttons : AppStateMachine.Instance.Popup_ConfirmationPopup_Buttons).Display(true, false, "Cancel", "Edit", new List<string> { "Delete" }, null, OnIconEditConfirm, OnIconButtonClicked);
        }

        private void OnIconEditConfirm()
        {
            iconFilePicker.UploadFile();
            _onModelChanged?.Invoke();
        }

        private void OnIconButtonClicked(int buttonID)
        {
            switch (buttonID)
            {
                case 0: //delete
                    iconFilePicker.DeleteUploadedFile();
                    _onModelChanged?.Invoke();
                    break;
            }
        }

        private void OnModelEdit()
        {
            (AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.Popup_ConfirmationPopup_Title : AppStateMachine.Instance.Popup_ConfirmationPopup_Title).Display(false, false, "Delete", "Cancel", "Are you sure you want to delete this 3D model?", DeleteModel);
        }

        private void OnModelDelete()
        {
            (AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.Popup_ConfirmationPopup_Title : AppStateMachine.Instance.Popup_ConfirmationPopup_Title).Display(false, false, "Delete", "Cancel", "Are you sure you want to delete this 3D model?", DeleteModel);
        }

        /// <summary>
        /// Reached after confirmation from both the edit and the delete events of the model picker.
        /// </summary>
        private void DeleteModel()
        {
            modelFilePicker.DeleteUploadedFile();
        }

        private void OnModelNameInputFieldValueChanged(string value)
        {
            _data.ModelName = value;
            _onModelChanged?.Invoke();
        }

        private void OnDeleteClick()
        {
            // Passes the bound model object itself to the owner of the callback.
            _onModelDelete?.Invoke(_data);
        }

        /// <summary>
        /// Stops pending downloads, so their callbacks cannot write into a model bound to this cell
        /// later.
        /// </summary>
        public void WillRecycle()
        {
            StopDownloadCoroutines();
        }

        private void StopDownloadCoroutines()
        {
            if (_downloadProductIconCoroutine != null)
            {
                StopCoroutine(_downloadProductIconCoroutine);
                _downloadProductIconCoroutine = null;
            }

            if (_downloadProductModelCoroutine != null)
            {
                StopCoroutine(_downloadProductModelCoroutine);
                _downloadProductModelCoroutine = null;
            }

            // Also stops coroutines without stored handles, such as the texture load started in
            // GetTexture.
            StopAllCoroutines();
        }
    }
}
