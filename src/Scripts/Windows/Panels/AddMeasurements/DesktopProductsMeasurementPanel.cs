/*
 * Runs the add/edit panel for one measurement of a product, using UI widgets held by the shared
 * state machine. Open registers listeners, takes a deep-copy snapshot, sets up the option and
 * default toggles, and fills the fields either at once or after the icon download finishes. Text
 * and icon edits write straight into the passed measurement, while allowed options and the default
 * are gathered in panel fields and copied onto it only in OnFinish. Saving checks the name,
 * uploads or deletes the icon, then closes the panel and calls the caller's save callback. Close
 * removes the listeners Open added, so each Open must be paired with a Close.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using App;
using UnityEngine;
using UnityEngine.UI;
using Aldalix;

namespace Desktop
{
    public class DesktopProductsMeasurementPanel : App.AppComponent
    {
        private DesktopStateMachine _sm;
        private Product _product;
        private ProductMeasurement _productMeasurement;
        /// <summary>
        /// Snapshot taken in Open before any edit. CancelChanges restores fields from it, and
        /// UpdateProductMeasurementIcon uses its icon to decide whether a stored icon must be
        /// deleted.
        /// </summary>
        private ProductMeasurement _productMeasurementBeforeEdit;
        private int _currRequiredMeasurementID;
        private Action _onSaveAction;

        /// <summary>
        /// The seven combinations that can be built from the three measuring types.
        /// </summary>
        private readonly List<MeasurementOption> _measurementOptions = new List<MeasurementOption>()
        {
            MeasurementOption.Vertical,
            MeasurementOption.Horizontal,
            MeasurementOption.FreeStyle,
            MeasurementOption.VerticalPlusHorizontal,
            MeasurementOption.FreeStylePlusVertical,
            MeasurementOption.FreeStylePlusHorizontal,
            MeasurementOption.FreeStylePlusVerticalPlusHorizontal
        };

        private MeasurementOption _selectedMeasurementOption;

        /// <summary>
        /// Last default the user switched on. OnFinish applies it only if it is still among the
        /// allowed options.
        /// </summary>
        private MeasuringTypes _selectedDefaultOption;
        /// <summary>
        /// Filled only by option-toggle callbacks and recreated on each Open. On save this list
        /// instance itself is assigned to the measurement.
        /// </summary>
        private List<MeasuringTypes> _allowedOptions = new List<MeasuringTypes>();

        /// <summary>
        /// Keys FreeStyle, Vertical and Horizontal, filled once by InitializeToggles. The two maps
        /// share keys, so an option toggle can find its matching default toggle.
        /// </summary>
        private Dictionary<MeasuringTypes, Toggle> _optionToggles = new Dictionary<MeasuringTypes, Toggle>();
        private Dictionary<MeasuringTypes, Toggle> _defaultToggles = new Dictionary<MeasuringTypes, Toggle>();

        /// <summary>
        /// Content panel heights: full while the default-toggle panel is shown, minimized while it
        /// is hidden, 80 units apart.
        /// </summary>
        private float _fullSizeHeight = 820;
        private float _minimizedSizeHeight = 740;

        /// <summary>
        /// Dirty flag set by almost every handler. It is cleared at the end of Open's setup, after
        /// the toggle callbacks have already set it.
        /// </summary>
        private bool _changeIsMade = false;

        protected override void Start()
        {
            base.Start();
            // Open reads _sm, so Start must have run before the panel is first opened.
            _sm = DesktopStateMachine.Instance;
        }

        public void Open(Product product, ProductMeasurement productMeasurement, Action onSaveAction, bool newMeasurement = false)
        {
            _sm.SalespersonViewsAdminProductMeasurementPanel_Canvas.enabled = false;

            // A fresh list keeps the previous session's choices out. It must be created before
            // ToggleInitialFlow, whose callbacks fill it.
            _allowedOptions = new List<MeasuringTypes>();
            _product = product;
            _productMeasurement = productMeasurement;
            _onSaveAction = onSaveAction;
            _productMeasurementBeforeEdit = _productMeasurement.DeepCopy();

            _sm.SalespersonViewsAdminProductMeasurementPanel_Canvas.enabled = true;
            _sm.SalespersonViewsAdminProductMeasurementPanel_ErrorMessage.text = "";
            _sm.SalespersonViewsAdminProductMeasurementPanel_ErrorOutline.SetActive(false);

            // Each Open adds these listeners, and Close removes them. Opening twice without
            // closing would register every handler twice.
            _sm.SalespersonViewsAdminProductMeasurementPanel_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminProductMeasurementPanel_FilePicker_Icon.OnFileChanged.AddListener(OnIconChanged);
            _sm.SalespersonViewsAdminProductMeasurementPanel_FilePicker_Icon.OnFileEdit.AddListener(OnIconEdit);
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_MeasurementName.onValueChanged.AddListener(OnMeasurementNameInputFieldValueChanged);
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_Description.onValueChanged.AddListener(OnMeasurementDescriptionInputFieldValueChanged);
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_Youtube_Link.onValueChanged.AddListener(OnMeasurementEmbedLinkInputFieldValueChanged);
            _sm.SalespersonViewsAdminProductMeasurementPanel_Button_Save.onClick.AddListener(AddOrUpdateProductMeasurement);
            _sm.SalespersonViewsAdminProductMeasurementPanel_CheckOnOutsideClick.AddListener(OnButtonBackClicked);

            _sm.SalespersonViewsAdminProductMeasurementPanel_Title.text = newMeasurement ? "Add measurement" : "Edit measurement";

            // The toggle callbacks fired here fill _allowedOptions and set _changeIsMade, so the
            // flag is cleared only afterwards.
            ToggleInitialFlow();

            _changeIsMade = false;

            // When there is an icon, filling the fields waits for the download callbacks. The
            // success and failure paths both end by hiding the loading screen and calling
            // SetInitialData.
            if (_productMeasurement.Icon != null)
            {
                DownloadIcon();
            }
            else
            {
                AppManager.SetLoadingScreen(false);
                SetInitialData();
            }
        }

        public void Close()
        {
            _sm.SalespersonViewsAdminProductMeasurementPanel_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminProductMeasurementPanel_FilePicker_Icon.OnFileChanged.RemoveListener(OnIconChanged);
            _sm.SalespersonViewsAdminProductMeasurementPanel_FilePicker_Icon.OnFileEdit.RemoveListener(OnIconEdit);
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_MeasurementName.onValueChanged.RemoveListener(OnMeasurementNameInputFieldValueChanged);
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_Description.onValueChanged.RemoveListener(OnMeasurementDescriptionInputFieldValueChanged);
            _sm.SalespersonViewsAdminProductMeasurementPanel_Button_Save.onClick.RemoveListener(AddOrUpdateProductMeasurement);
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_Youtube_Link.onValueChanged.RemoveListener(OnMeasurementEmbedLinkInputFieldValueChanged);

            _sm.SalespersonViewsAdminProductMeasurementPanel_CheckOnOutsideClick.RemoveListener(OnButtonBackClicked);

            _sm.SalespersonViewsAdminProductMeasurementPanel_ErrorMessage.text = "";
            _sm.SalespersonViewsAdminProductMeasurementPanel_ErrorOutline.SetActive(false);
            _sm.SalespersonViewsAdminProductMeasurementPanel_Canvas.enabled = false;
        }

        /// <summary>
        /// Matches an https YouTube embed address with an optional www prefix and an 11-character
        /// id of letters, digits, underscore or dash, captured as "id". An optional si query value
        /// may follow. Case is ignored.
        /// </summary>
        private readonly System.Text.RegularExpressions.Regex _embedRegex =
            new System.Text.RegularExpressions.Regex(
                @"^https://(www\.)?youtube\.com/embed/(?<id>[A-Za-z0-9_-]{11})(?:\?si=[A-Za-z0-9_-]+)?$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.Compiled);

        #region Image handling

        private void DownloadIcon()
        {
            // Runs on the state machine's coroutine runner, passing the remote path, the local
            // cache path, the display name and both callbacks.
            _sm.StartCoroutine(_sm.StorageManager.Download(_productMeasurement.Icon.GetFirebaseStoragePath(), _productMeasurement.Icon.GetLocalStoragePath(), _productMeasurement.Icon.FileDisplayName, DownloadIconSuccess, DownloadIconFailure));
        }

        /// <summary>
        /// Loads the downloaded bytes into the icon. A missing file or a read error falls back to
        /// the default icon encoded as PNG, and the finally block fills the fields in every case.
        /// </summary>
        private void DownloadIconSuccess(string filePath)
        {
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    _productMeasurement.Icon.File = System.IO.File.ReadAllBytes(filePath);
                }
                else
                {
                    _productMeasurement.Icon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
                }
            }
            catch (Exception)
            {
                _productMeasurement.Icon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
            }
            finally
            {
                AppManager.SetLoadingScreen(false);
                SetInitialData();
            }
        }

        /// <summary>
        /// The error text is dropped. The fields are still filled, with the icon bytes left as they
        /// were.
        /// </summary>
        private void DownloadIconFailure(string error)
        {
            AppManager.SetLoadingScreen(false);
            SetInitialData();
        }

        /// <summary>
        /// When both name and bytes are present, a new icon is built for the product's company and
        /// id. Otherwise the icon is cleared, and on save a cleared icon whose snapshot had one
        /// causes the stored file to be deleted.
        /// </summary>
        private void OnIconChanged(string fileName, byte[] file)
        {
            _changeIsMade = true;

            if (file != null && fileName != null)
            {
                _productMeasurement.Icon = new MeasurementIcon(fileName, _product.CompanyId, _product.Id, file);
            }
            else
            {
                _productMeasurement.Icon = null;
            }
        }

        /// <summary>
        /// Shows a popup whose confirm button reopens the file picker and whose one extra button,
        /// index 0, removes the chosen file.
        /// </summary>
        private void OnIconEdit()
        {
            _sm.Popup_ConfirmationPopup_Buttons.Display(
                isOneButtonEnable: true,
                isOpenFromRight: false,
                cancelButtonString: "Cancel",
                confirmButtonString: "Edit",
                buttonList: new List<string>() { "Delete" },
                onCancelButtonPress: null,
                onConfirmButtonPress: OnIconEditConfirm,
                onButtonPress: OnIconButtonClicked
            );
        }

        private void OnIconEditConfirm()
        {
            _sm.SalespersonViewsAdminProductMeasurementPanel_FilePicker_Icon.UploadFile();
        }

        /// <summary>
        /// buttonID is the position in the buttonList passed by OnIconEdit.
        /// </summary>
        private void OnIconButtonClicked(int buttonID)
        {
            // Button delete clicked from pop up
            if (buttonID == 0)
            {
                _sm.SalespersonViewsAdminProductMeasurementPanel_FilePicker_Icon.DeleteUploadedFile();
            }
        }
        #endregion

        #region Text fields
        /// <summary>
        /// With no changes the panel closes at once. Otherwise the user picks between discarding
        /// through CancelChanges and running the same save path as the Save button.
        /// </summary>
        private void OnButtonBackClicked()
        {
            if (!_changeIsMade)
            {
                GoBack();
            }
            else
            {
                _sm.Popup_ConfirmationPopup_Title.Display(
                    isOneButtonEnable: false,
                    isOpenFromRight: false,
                    cancelButtonString: "Exit without saving",
                    confirmButtonString: "Save and exit",
                    message: "Are you sure you want to leave, you'll loose all the changes you've done so far",
                    onCancelButtonPress: CancelChanges,
                    onConfirmButtonPress: AddOrUpdateProductMeasurement
                );
            }
        }

        /// <summary>
        /// Copies the snapshot's values back onto the live measurement. AllowedOptions takes the
        /// snapshot's list reference, and the panel's own option fields are left alone because they
        /// reach the measurement only in OnFinish.
        /// </summary>
        private void CancelChanges()
        {
            _productMeasurement.Icon = _productMeasurementBeforeEdit.Icon;
            _productMeasurement.Name = _productMeasurementBeforeEdit.Name;
            _productMeasurement.Description = _productMeasurementBeforeEdit.Description;
            _productMeasurement.VideoEmbedLink = _productMeasurementBeforeEdit.VideoEmbedLink;

            _productMeasurement.AllowedOptions = _productMeasurementBeforeEdit.AllowedOptions;
            _productMeasurement.DefaultOption = _productMeasurementBeforeEdit.DefaultOption;

            GoBack();
        }

        private void OnMeasurementNameInputFieldValueChanged(string value)
        {
            // The name is trimmed, so "  Width " is stored as "Width", and the empty-name and
            // duplicate checks compare the trimmed value. Typing also clears any error left by a
            // failed save.
            _productMeasurement.Name = value.Trim();
            _sm.SalespersonViewsAdminProductMeasurementPanel_ErrorMessage.text = "";
            _sm.SalespersonViewsAdminProductMeasurementPanel_ErrorOutline.SetActive(false);
            UpdateMainButtonInteractable();
            _changeIsMade = true;
        }

        private void OnMeasurementDescriptionInputFieldValueChanged(string value)
        {
            // The description is stored trimmed, but the limits label counts the raw field text.
            // For example, "ab " is stored as "ab" while the label counts 3.
            _productMeasurement.Description = value.Trim();
            UpdateLimitsLabel();
            _changeIsMade = true;
        }

        private void OnMeasurementEmbedLinkInputFieldValueChanged(string value)
        {
            // The link is stored untrimmed and checked only when saving.
            _productMeasurement.VideoEmbedLink = value;
            _changeIsMade = true;
        }
        #endregion

        #region Toggles
        /// <summary>
        /// Builds the toggle maps once, then resets to all three options allowed with FreeStyle as
        /// default. If the measurement lists any allowed options, each option toggle is set to
        /// match. onValueChanged is invoked explicitly because a Unity Toggle does not raise it
        /// when isOn is set to the value it already has.
        /// </summary>
        private void ToggleInitialFlow()
        {
            InitializeToggles();
            ResetToggles();

            if (_productMeasurement.AllowedOptions.Count < 1)
                return;

            foreach (KeyValuePair<MeasuringTypes, Toggle> kvp in _optionToggles)
            {
                bool show = _productMeasurement.AllowedOptions.Contains(kvp.Key);
                kvp.Value.isOn = show;
                kvp.Value.onValueChanged.Invoke(show);
            }

            // A default that has no toggle keeps the FreeStyle default from the reset.
            if (!_defaultToggles.TryGetValue(_productMeasurement.DefaultOption, out var defaultToggle))
                return;

            defaultToggle.isOn = true;
            defaultToggle.onValueChanged.Invoke(true);
        }

        private void InitializeToggles()
        {
            // The maps and their listeners live on the component across opens, so this guard keeps
            // them from being added twice.
            if (_optionToggles.Count > 0)
                return;

            _optionToggles.Add(MeasuringTypes.FreeStyle, _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionFreeStyle);
            _optionToggles.Add(MeasuringTypes.Vertical, _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionVertical);
            _optionToggles.Add(MeasuringTypes.Horizontal, _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionHorizontal);

            _defaultToggles.Add(MeasuringTypes.FreeStyle, _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_DefaultFreeStyle);
            _defaultToggles.Add(MeasuringTypes.Vertical, _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_DefaultVertical);
            _defaultToggles.Add(MeasuringTypes.Horizontal, _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_DefaultHorizontal);

            foreach (KeyValuePair<MeasuringTypes, Toggle> kvp in _optionToggles)
            {
                // Each lambda captures its own pair, so every toggle reports its own type.
                kvp.Value.onValueChanged.AddListener((isOn) => OnOptionToggleChanged(isOn, kvp.Value, kvp.Key));
            }

            foreach (KeyValuePair<MeasuringTypes, Toggle> kvp in _defaultToggles)
            {
                kvp.Value.onValueChanged.AddListener((isOn) => OnDefaultToggleChanged(isOn, kvp.Value, kvp.Key));
            }
        }

        /// <summary>
        /// Turns all three options on and FreeStyle on as default, firing the callbacks explicitly
        /// so _allowedOptions and the default-toggle visibility follow.
        /// </summary>
        private void ResetToggles()
        {
            _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionVertical.isOn = true;
            _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionVertical.onValueChanged.Invoke(true);
            _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionHorizontal.isOn = true;
            _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionHorizontal.onValueChanged.Invoke(true);
            _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionFreeStyle.isOn = true;
            _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionFreeStyle.onValueChanged.Invoke(true);
            _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_DefaultFreeStyle.isOn = true;
            _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_DefaultFreeStyle.onValueChanged.Invoke(true);
        }

        /// <summary>
        /// Keeps _allowedOptions in step with the toggle without duplicates, and shows or hides the
        /// matching default toggle.
        /// </summary>
        private void OnOptionToggleChanged(bool isOn, Toggle selectedToggle, MeasuringTypes selectedOption)
        {
            if (isOn && !_allowedOptions.Contains(selectedOption))
            {
                _allowedOptions.Add(selectedOption);
            }
            else if (!isOn && _allowedOptions.Contains(selectedOption))
            {
                _allowedOptions.Remove(selectedOption);
            }

            if (_defaultToggles.TryGetValue(selectedOption, out Toggle defaultToggle))
            {
                defaultToggle.gameObject.SetActive(isOn);
            }

            // Hiding first makes the next call apply the height again. The panel stays hidden
            // while only one option is allowed, since a single option needs no choice of default.
            ShowDefaultTogglesPanel(false);
            ShowDefaultTogglesPanel(_allowedOptions.Count > 1);

            // If the last option was switched off, switching it back on raises onValueChanged
            // again, and that call adds the option back, so this path cannot leave the list empty.
            if (_allowedOptions.Count < 1)
            {
                selectedToggle.isOn = true;
            }

            _changeIsMade = true;
        }

        /// <summary>
        /// Only switching a default on is recorded, so the last default switched on wins.
        /// </summary>
        private void OnDefaultToggleChanged(bool isOn, Toggle selectedToggle, MeasuringTypes selectedOption)
        {
            if (isOn)
            {
                _selectedDefaultOption = selectedOption;
            }

            _changeIsMade = true;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// SetTextWithoutNotify fills the fields without running the change handlers, so the dirty
        /// flag stays false. A null measurement gives empty strings.
        /// </summary>
        private void SetInitialData()
        {
            _sm.SalespersonViewsAdminProductMeasurementPanel_FilePicker_Icon.SetData(_productMeasurement?.Icon?.FileName, _productMeasurement?.Icon?.File);

            string value = _productMeasurement == null ? "" : _productMeasurement.Name;
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_MeasurementName.SetTextWithoutNotify(value);

            value = _productMeasurement == null ? "" : _productMeasurement.Description;
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_Description.SetTextWithoutNotify(value);

            value = _productMeasurement == null ? "" : _productMeasurement.VideoEmbedLink;
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_Youtube_Link.SetTextWithoutNotify(value);

            UpdateMainButtonInteractable();
            UpdateLimitsLabel();
        }

        private void UpdateMainButtonInteractable()
        {
        }

        /// <summary>
        /// Checks run in order: a name is present, the name is unique, and something changed.
        /// Unchanged input closes the panel without calling the save callback. An empty link, or
        /// one accepted by VimeoLinkUtility, goes on to the icon step and OnFinish. Any other link
        /// opens the link popup and keeps the panel open.
        /// </summary>
        private void AddOrUpdateProductMeasurement()
        {
            if (string.IsNullOrWhiteSpace(_productMeasurement.Name))
            {
                _sm.SalespersonViewsAdminProductMeasurementPanel_ErrorMessage.text = "Please, add name for the measurement to proceed";
                _sm.SalespersonViewsAdminProductMeasurementPanel_ErrorOutline.SetActive(true);
                return;
            }

            if (IsMeasurementNameUsedAlready())
            {
                _sm.SalespersonViewsAdminProductMeasurementPanel_ErrorMessage.text = "A measurement with this name already exists.\nPlease choose a different name";
                _sm.SalespersonViewsAdminProductMeasurementPanel_ErrorOutline.SetActive(true);
                return;
            }

            if (!_changeIsMade)
            {
                GoBack();
                return;
            }

            // If the link is empty OR a valid Vimeo link, proceed
            if (string.IsNullOrWhiteSpace(_productMeasurement.VideoEmbedLink) ||
                VimeoLinkUtility.IsValidVimeoInput(_productMeasurement.VideoEmbedLink))
            {
                UpdateProductMeasurementIcon(OnFinish);
            }
            else
            {
                _sm.YoutubeEmbedLink_Popup.Open();
            }
        }

        /// <summary>
        /// There are three cases. Any present icon is uploaded, even one that was not changed. An
        /// icon removed during the edit deletes the snapshot's stored file. Otherwise the code
        /// continues at once.
        /// </summary>
        private void UpdateProductMeasurementIcon(Action OnCompleted)
        {
            if (_productMeasurement.Icon != null)
            {
                UploadIcon(OnCompleted);
            }
            else if (_productMeasurementBeforeEdit != null && _productMeasurementBeforeEdit.Icon != null)
            {
                DeleteIconInStorage(OnCompleted, _productMeasurementBeforeEdit.Icon);
            }
            else
            {
                OnCompleted();
            }
        }

        /// <summary>
        /// Without an explicit icon, the live measurement's icon is deleted. OnCompleted is passed
        /// as the last callback.
        /// </summary>
        private void DeleteIconInStorage(Action OnCompleted = null, MeasurementIcon icon = null)
        {
            if (icon == null) icon = _productMeasurement.Icon;

            _sm.StorageManager.StartCoroutine(_sm.StorageManager.Delete(icon.GetFirebaseStoragePath(), null, null, OnCompleted));
        }

        private void UploadIcon(Action UploadSuccess, Action<string> UploadFailure = null)
        {
            _sm.StorageManager.StartCoroutine(_sm.StorageManager.Upload(_productMeasurement.Icon.File, _productMeasurement.Icon.GetFirebaseStoragePath(), _productMeasurement.Icon.FileDisplayName, UploadSuccess, UploadFailure));
        }

        private void GoBack()
        {
            AppManager.SetLoadingScreen(false);
            Close();
        }

        /// <summary>
        /// Copies the gathered options onto the measurement and picks its default. One option
        /// becomes the default. With several, the user's pick is used if it is still allowed, or
        /// else the first entry. For example, allowed [Vertical, Horizontal] with FreeStyle picked
        /// gives Vertical. The panel closes before the save callback runs.
        /// </summary>
        private void OnFinish()
        {
            _productMeasurement.AllowedOptions = _allowedOptions;
            if (_allowedOptions.Count < 2)
            {
                _productMeasurement.DefaultOption = _allowedOptions[0];
            }
            else
            {
                _productMeasurement.DefaultOption = _allowedOptions.Contains(_selectedDefaultOption) ? _selectedDefaultOption : _allowedOptions[0];
            }

            GoBack();
            _onSaveAction();
        }

        private void UpdateLimitsLabel()
        {
            // Shows the character count against the field's limit, for example "42/ 200".
            _sm.SalespersonViewsAdminProductMeasurementPanel_Text_Limits.text = $"{_sm.SalespersonViewsAdminProductMeasurementPanel_InputField_Description.text.Length}/ {_sm.SalespersonViewsAdminProductMeasurementPanel_InputField_Description.characterLimit}";
        }

        private void ShowDefaultTogglesPanel(bool show)
        {
            // Returns early when the panel is already in the requested state, leaving the height
            // untouched.
            if (_sm.SalespersonViewsAdminProductMeasurementPanel_GameObject_DefaultTogglesPanel.activeInHierarchy == show) return;

            _sm.SalespersonViewsAdminProductMeasurementPanel_GameObject_DefaultTogglesPanel.SetActive(show);

            if (show)
            {
                var size = _sm.SalespersonViewsAdminProductMeasurementPanel_RectTransform_ContentPanel.sizeDelta;
                size.y = _fullSizeHeight;
                _sm.SalespersonViewsAdminProductMeasurementPanel_RectTransform_ContentPanel.sizeDelta = size;
            }
            else
            {
                var size = _sm.SalespersonViewsAdminProductMeasurementPanel_RectTransform_ContentPanel.sizeDelta;
                size.y = _minimizedSizeHeight;
                _sm.SalespersonViewsAdminProductMeasurementPanel_RectTransform_ContentPanel.sizeDelta = size;
            }
        }

        /// <summary>
        /// Compares case-insensitively under the invariant culture, so "Width" and "width" clash.
        /// The entry equal to the measurement being edited is skipped so it does not clash with
        /// itself.
        /// </summary>
        private bool IsMeasurementNameUsedAlready()
        {
            foreach (ProductMeasurement pm in _product.RequiredMeasurements)
            {
                if (pm == _productMeasurement) continue;

                if (pm.Name.Equals(_productMeasurement.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
