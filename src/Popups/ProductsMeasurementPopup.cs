/*
 * Edits one product measurement in a popup: its name, description, video link, icon, which
 * measuring types are allowed, and which type is the default. Open hides the product editor, takes
 * a deep-copy snapshot, subscribes the field and button listeners and sets the toggles from the
 * stored options. It then either downloads the icon or fills the fields directly. The edit
 * handlers write straight into _productMeasurement and set _changeIsMade. Saving validates the
 * name and link, uploads any icon and then commits the toggle state in OnFinish. Cancelling
 * restores the fields from the snapshot. Open and Close must be called in pairs, because each Open
 * adds listeners that only Close removes.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Firebase.Firestore;
using TMPro;
using Aldalix;


namespace App
{
    public class ProductsMeasurementPopup : AppComponent
    {
        /// <summary>
        /// Holds every UI reference used here. It is assigned in Start, so Open cannot run before
        /// Start.
        /// </summary>
        private AppStateMachine _sm;

        /// <summary>
        /// Provides the company and product ids for a new icon, and the list searched for duplicate
        /// names.
        /// </summary>
        private Product _product;
        private ProductMeasurement _productMeasurement;
        /// <summary>
        /// Deep copy taken in Open before any handler can change the measurement; CancelChanges and
        /// the initial default selection read from it.
        /// </summary>
        private ProductMeasurement _productMeasurementBeforeEdit;
        private int _currRequiredMeasurementID;
        private Action _onSaveAction;

        /// <summary>
        /// Content panel heights (sizeDelta.y): the full height when a default selector is shown,
        /// the minimized height when it is hidden.
        /// </summary>
        private float _fullSizeHeight = 2925;
        private float _minimizedSizeHeight = 2670;

        /// <summary>
        /// Set by every edit handler and cleared at the end of Open. When it is false, Back and
        /// Save both close at once and the save callback is not run.
        /// </summary>
        private bool _changeIsMade;

        /// <summary>
        /// The order of this list defines the dropdown indices: dropdown entry i is
        /// _measurementOptions[i].
        /// </summary>
        private readonly List<MeasurementOption> _measurementOptions = new List<MeasurementOption>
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
        private MeasuringTypes _selectedDefaultOption;
        /// <summary>
        /// Working list of allowed types, kept in step by the toggle and dropdown handlers.
        /// OnFinish hands this same list instance to the measurement, which is why Open replaces it
        /// with a new list.
        /// </summary>
        private List<MeasuringTypes> _allowedOptions = new List<MeasuringTypes>();
        /// <summary>
        /// Map each of the three measuring types to its toggle. InitializeToggles fills them once.
        /// </summary>
        private Dictionary<MeasuringTypes, Toggle> _optionToggles = new Dictionary<MeasuringTypes, Toggle>();
        private Dictionary<MeasuringTypes, Toggle> _defaultToggles = new Dictionary<MeasuringTypes, Toggle>();
        
        
        /// <summary>
        /// Matches an https youtube.com/embed/ URL, with or without www, and captures an
        /// 11-character id as the group "id". An optional si query parameter is allowed, and case
        /// is ignored.
        /// </summary>
        private readonly Regex _embedRegex = new Regex(
            @"^https://(www\.)?youtube\.com/embed/(?<id>[A-Za-z0-9_-]{11})(?:\?si=[A-Za-z0-9_-]+)?$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        
        protected override void Start()
        {
            base.Start();

            _sm = AppStateMachine.Instance;
        }

        /// <summary>
        /// The product editor's canvas and back button are hidden while this panel is open, and the
        /// scrollbar is reset so each session starts at the same scroll position.
        /// </summary>
        public void Open(Product product, ProductMeasurement productMeasurement, Action onSaveAction)
        {
            _sm.SalespersonViewsAdminAddEditProductsPanel_Canvas.enabled = false;
            _sm.SalespersonViewsAdminProductMeasurementPanel_Canvas.enabled = false;
            _sm.SalespersonViewsAdminAddEditProductsPanel_Button_Back.gameObject.SetActive(false);
            _sm.SalespersonViewsAdminProductMeasurementPanel_Scrollbar.value = 1;


            // This is a new list, so toggles in this session cannot change a list that an earlier
            // OnFinish assigned to another measurement.
            _allowedOptions = new List<MeasuringTypes> { };
            _product = product;
            _productMeasurement = productMeasurement;
            _onSaveAction = onSaveAction;
            // The snapshot is taken before listeners are attached and toggles are set, so it holds
            // the values as passed in.
            _productMeasurementBeforeEdit = _productMeasurement.DeepCopy();

            _sm.SalespersonViewsAdminProductMeasurementPanel_Canvas.enabled = true;

            _sm.SalespersonViewsAdminProductMeasurementPanel_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminProductMeasurementPanel_FilePicker_Icon.OnFileChanged.AddListener(OnIconChanged);
            _sm.SalespersonViewsAdminProductMeasurementPanel_FilePicker_Icon.OnFileEdit.AddListener(OnIconEdit);
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_MeasurementName.onValueChanged.AddListener(OnMeasurementNameInputFieldValueChanged);
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_Description.onValueChanged.AddListener(OnMeasurementDescriptionInputFieldValueChanged);
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_Youtube_Link.onValueChanged.AddListener(OnMeasurementEmbedLinkInputFieldValueChanged);
            _sm.SalespersonViewsAdminProductMeasurementPanel_Button_Save.onClick.AddListener(AddOrUpdateProductMeasurement);
            
            // Toggle setup invokes the handlers, which set _changeIsMade; it is cleared right
            // after, so opening alone never counts as an edit.
            ToggleInitialFlow();

            _changeIsMade = false;

            // With an icon, the loading screen is cleared and the fields are filled in the
            // download callbacks; without one, this happens at once.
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

        /// <summary>
        /// Removes exactly the listeners Open added, then gives control back to the product editor
        /// panel.
        /// </summary>
        private void Close()
        {
            _sm.SalespersonViewsAdminProductMeasurementPanel_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminProductMeasurementPanel_FilePicker_Icon.OnFileChanged.RemoveListener(OnIconChanged);
            _sm.SalespersonViewsAdminProductMeasurementPanel_FilePicker_Icon.OnFileEdit.RemoveListener(OnIconEdit);
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_MeasurementName.onValueChanged.RemoveListener(OnMeasurementNameInputFieldValueChanged);
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_Description.onValueChanged.RemoveListener(OnMeasurementDescriptionInputFieldValueChanged);
            _sm.SalespersonViewsAdminProductMeasurementPanel_Button_Save.onClick.RemoveListener(AddOrUpdateProductMeasurement);
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_Youtube_Link.onValueChanged.RemoveListener(OnMeasurementEmbedLinkInputFieldValueChanged);

            _sm.SalespersonViewsAdminAddEditProductsPanel_Button_Back.gameObject.SetActive(true);

            _sm.SalespersonViewsAdminProductMeasurementPanel_Canvas.enabled = false;
            _sm.SalespersonViewsAdminAddEditProductsPanel_Canvas.enabled = true;
        }

        /// <summary>
        /// The download coroutine runs on the state machine, and both of its callbacks end in
        /// SetInitialData.
        /// </summary>
        private void DownloadIcon()
        {
            _sm.StartCoroutine(_sm.StorageManager.Download(_productMeasurement.Icon.GetFirebaseStoragePath(), _productMeasurement.Icon.GetLocalStoragePath(), _productMeasurement.Icon.FileDisplayName, DownloadIconSuccess, DownloadIconFailure));
        }

        /// <summary>
        /// Loads the downloaded bytes into the icon. A missing file or any read exception falls
        /// back to the default icon encoded as PNG. The finally block makes the loading screen go
        /// away and the fields fill in every case.
        /// </summary>
        private void DownloadIconSuccess(string filePath)
        {
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    _productMeasurement.Icon.File = System.IO.File.ReadAllBytes(filePath);
                }
                else // file does not exist, use default icon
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
        /// On failure the icon keeps whatever File bytes it already had.
        /// </summary>
        private void DownloadIconFailure(string error)
        {
            AppManager.SetLoadingScreen(false);
            SetInitialData();
        }

        /// <summary>
        /// A file and a name together build a new MeasurementIcon tied to this product's company
        /// and id. Anything else clears the icon, and either case counts as a change.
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
        /// Shows Cancel, Edit (confirm) and a single extra action button labelled Delete. Edit
        /// reopens the file picker.
        /// </summary>
        private void OnIconEdit()
        {
            _sm.Popup_ConfirmationPopup_Buttons.Display(showCancelButton: true, showCloseButton: false, cancelButtonText: "Cancel", confirmButtonText: "Edit", actionButtonTexts:new List<string>{ "Delete" }, onCancel: null, onConfirm: OnIconEditConfirm, onButtonPressed: OnIconButtonClicked);
        }

        private void OnIconEditConfirm()
        {
            _sm.SalespersonViewsAdminProductMeasurementPanel_FilePicker_Icon.UploadFile();
        }

        /// <summary>
        /// buttonID is the index into actionButtonTexts, so 0 is the Delete button.
        /// </summary>
        private void OnIconButtonClicked(int buttonID)
        {
            switch (buttonID)
            {
                case 0:
                    _sm.SalespersonViewsAdminProductMeasurementPanel_FilePicker_Icon.DeleteUploadedFile();
                    break;
            }
        }

        /// <summary>
        /// With unsaved edits, the dialog's cancel button discards them through CancelChanges and
        /// its confirm button runs the full save path.
        /// </summary>
        private void OnButtonBackClicked()
        {
            if (!_changeIsMade)
            {
                GoBack();
                return;
            }

            _sm.Popup_ConfirmationPopup_Title.Display(showCancelButton: false, showCloseButton: false, cancelButtonText: "Exit without saving", confirmButtonText: "Save and exit", description: "Are you sure you want to leave, you'll loose all the changes you've done so far", onCancel: CancelChanges, onConfirm: AddOrUpdateProductMeasurement);
        }

        /// <summary>
        /// Restores the six edited fields from the snapshot before closing. The toggle state is
        /// rebuilt from these values on the next Open.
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

        /// <summary>
        /// The save button's enabled state depends on the name text, so it is refreshed on every
        /// keystroke.
        /// </summary>
        private void OnMeasurementNameInputFieldValueChanged(string value)
        {
            _productMeasurement.Name = value;
            UpdateMainButtonInteractable();
            _changeIsMade = true;
        }

        /// <summary>
        /// Refreshes the character counter under the description.
        /// </summary>
        private void OnMeasurementDescriptionInputFieldValueChanged(string value)
        {
            _productMeasurement.Description = value;
            UpdateLimitsLabel();
            _changeIsMade = true;
        }

        /// <summary>
        /// The link is stored as typed and is only checked on save.
        /// </summary>
        private void OnMeasurementEmbedLinkInputFieldValueChanged(string value)
        {
            _productMeasurement.VideoEmbedLink = value;
            _changeIsMade = true;
        }

        /// <summary>
        /// Fills the option dropdown and selects the entry whose type list equals the stored
        /// AllowedOptions in the same order. For example, [Vertical, Horizontal] selects
        /// VerticalPlusHorizontal at index 3, and an empty list selects index 0.
        /// </summary>
        private void DropdownInitialFlow()
        {
            _sm.SalespersonViewsAdminProductMeasurementPanel_Dropdown_MeasurementOptions.ClearOptions();
            _sm.SalespersonViewsAdminProductMeasurementPanel_Dropdown_MeasurementOptions.AddOptions(_measurementOptions.Select(ToLabel).ToList());
            
            var idx = _productMeasurement.AllowedOptions.Count < 1 ? 0 : _measurementOptions.FindIndex(opt => SplitOptionIntoTypes(opt).SequenceEqual(_productMeasurement.AllowedOptions));
            _sm.SalespersonViewsAdminProductMeasurementPanel_Dropdown_MeasurementOptions.value = idx;
            
            SetDropdownMeasurementOptions(idx);
            SetDropdownDefaultMeasurement(_productMeasurementBeforeEdit.DefaultOption);

            _sm.SalespersonViewsAdminProductMeasurementPanel_Dropdown_MeasurementOptions.onValueChanged.AddListener(OnDropdownMeasurementTypeChanged);
            _sm.SalespersonViewsAdminProductMeasurementPanel_Dropdown_MeasurementDefault.onValueChanged.AddListener(OnDropdownDefaultTypeChanged);
        }

        /// <summary>
        /// Removes the two dropdown listeners that DropdownInitialFlow adds.
        /// </summary>
        private void DropdownCloseFlow()
        {
            _sm.SalespersonViewsAdminProductMeasurementPanel_Dropdown_MeasurementOptions.onValueChanged.RemoveListener(OnDropdownMeasurementTypeChanged);
            _sm.SalespersonViewsAdminProductMeasurementPanel_Dropdown_MeasurementDefault.onValueChanged.RemoveListener(OnDropdownDefaultTypeChanged);
        }

        /// <summary>
        /// Registers the toggle handlers once, then resets all options to on with FreeStyle as the
        /// default. If options are stored, each toggle is set to whether its type is allowed, and
        /// the stored default toggle is switched on when it is one of the three. Invoke is called
        /// explicitly so each handler runs even when isOn already had that value; the handlers are
        /// written so that a repeat call changes nothing.
        /// </summary>
        private void ToggleInitialFlow()
        {
            InitializeToggles();
            
            ResetToggles();
            // A measurement with no stored options keeps the reset state: all three types allowed,
            // with FreeStyle as the default.
            if(_productMeasurement.AllowedOptions.Count < 1) return;
            
            foreach (var kvp in _optionToggles)
            {
                var shouldBeOn = _productMeasurement.AllowedOptions.Contains(kvp.Key);
                kvp.Value.isOn = shouldBeOn;
                kvp.Value.onValueChanged.Invoke(shouldBeOn);
            }

            if (!_defaultToggles.TryGetValue(_productMeasurement.DefaultOption, out var defaultToggle)) return;
            defaultToggle.isOn = true;
            defaultToggle.onValueChanged.Invoke(true);
        }

        /// <summary>
        /// The Count guard makes sure listeners are attached only on the first Open. Each lambda
        /// captures its own loop variable, so every toggle reports its own type.
        /// </summary>
        private void InitializeToggles()
        {
            if (_optionToggles.Count > 0) return;

            _optionToggles.Add(MeasuringTypes.FreeStyle, _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionFreeStyle);
            _optionToggles.Add(MeasuringTypes.Vertical, _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionVertical);
            _optionToggles.Add(MeasuringTypes.Horizontal, _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_OptionHorizontal);

            _defaultToggles.Add(MeasuringTypes.FreeStyle, _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_DefaultFreeStyle);
            _defaultToggles.Add(MeasuringTypes.Vertical, _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_DefaultVertical);
            _defaultToggles.Add(MeasuringTypes.Horizontal, _sm.SalespersonViewsAdminProductMeasurementPanel_Toggle_DefaultHorizontal);

            foreach (var kvp in _optionToggles)
            {
                kvp.Value.onValueChanged.AddListener(isOn =>
                {
                    OnOptionToggleChanged(isOn, kvp.Value, kvp.Key);
                });
            }

            foreach (var kvp in _defaultToggles)
            {
                kvp.Value.onValueChanged.AddListener(isOn =>
                {
                    OnDefaultToggleChanged(isOn, kvp.Value, kvp.Key);
                });
            }
        }

        /// <summary>
        /// Turns every option on and picks FreeStyle as the default, invoking the handlers so
        /// _allowedOptions and the default toggles follow.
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
        /// Adds or removes the type in _allowedOptions, shows its default toggle only while the
        /// type is allowed, and shows the default panel only when more than one type is allowed.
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

            if (_defaultToggles.TryGetValue(selectedOption, out var selectedDefaultToggle))
            {
                selectedDefaultToggle.gameObject.SetActive(isOn);
            }

            // Hiding before showing makes ShowDefaultTogglesPanel apply the panel state and
            // content height again, even when visibility does not change.
            ShowDefaultTogglesPanel(false);
            ShowDefaultTogglesPanel(_allowedOptions.Count > 1);
            
            // Keeps at least one type allowed. For example, with only Vertical on, unticking it
            // empties the list, and setting the toggle back on fires this handler again, which
            // re-adds Vertical.
            if (_allowedOptions.Count < 1)
            {
                selectedToggle.isOn = true;
            }
            
            _changeIsMade = true;
        }

        /// <summary>
        /// Only "on" events record the default, so the order in which one toggle turns off and
        /// another turns on does not matter.
        /// </summary>
        private void OnDefaultToggleChanged(bool isOn, Toggle selectedToggle, MeasuringTypes selectedOption)
        {
            if (isOn)
            {
                _selectedDefaultOption = selectedOption;
            }
            
            _changeIsMade = true;
        }
        
        /// <summary>
        /// SetTextWithoutNotify fills the fields without firing their value-changed handlers, so
        /// loading does not mark a change.
        /// </summary>
        private void SetInitialData()
        {
            _sm.SalespersonViewsAdminProductMeasurementPanel_FilePicker_Icon.SetData(_productMeasurement?.Icon?.FileName, _productMeasurement?.Icon?.File);
            string s = _productMeasurement == null ? "" : _productMeasurement.Name;
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_MeasurementName.SetTextWithoutNotify(s);
            s = _productMeasurement == null ? "" : _productMeasurement.Description;
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_Description.SetTextWithoutNotify(s);
            s = _productMeasurement == null ? "" : _productMeasurement.VideoEmbedLink;
            _sm.SalespersonViewsAdminProductMeasurementPanel_InputField_Youtube_Link.SetTextWithoutNotify(s);

            UpdateMainButtonInteractable();
            UpdateLimitsLabel();
        }

        /// <summary>
        /// A whitespace-only name enables the button here but is rejected when saving.
        /// </summary>
        private void UpdateMainButtonInteractable()
        {
            _sm.SalespersonViewsAdminProductMeasurementPanel_Button_Save.interactable = !string.IsNullOrEmpty(_sm.SalespersonViewsAdminProductMeasurementPanel_InputField_MeasurementName.text);
        }

        /// <summary>
        /// Save chain: close if nothing changed, require a non-blank name, trim it, reject
        /// duplicates, check any video link, then upload the icon if there is one and commit in
        /// OnFinish. Any failed check leaves the popup open.
        /// </summary>
        private void AddOrUpdateProductMeasurement()
        {
            if (!_changeIsMade)
            {
                GoBack();
                return;
            }

            if (string.IsNullOrWhiteSpace(_sm.SalespersonViewsAdminProductMeasurementPanel_InputField_MeasurementName.text))
            {
                _sm.GotIt_Popup.Open($"A measurement has to be named.");
                return;
            }

            // Trimming happens before the duplicate check, so " Width " is compared as "Width".
            // The input field still shows the untrimmed text.
            _productMeasurement.Name = _productMeasurement.Name.Trim();
            
            if (IsMeasurementNameUsedAlready())
            {
                _sm.GotIt_Popup.Open($"A measurement with this name already exists for this product. Please choose a different name.");
                return;
            }

            // An empty link is accepted. A non-empty one must pass
            // VimeoLinkUtility.IsValidVimeoInput.
            if (!string.IsNullOrWhiteSpace(_productMeasurement.VideoEmbedLink)
                && !Aldalix.VimeoLinkUtility.IsValidVimeoInput(_productMeasurement.VideoEmbedLink))
            {
                _sm.YoutubeEmbedLink_Popup.Open();
                return;
            }

            UpdateProductMeasurementIcon(OnFinish);
        }

        /// <summary>
        /// OnCompleted is passed only as the upload's success callback. With no icon, it runs
        /// immediately.
        /// </summary>
        private void UpdateProductMeasurementIcon(Action OnCompleted)
        {
            if (_productMeasurement.Icon != null)
            {
                UploadIcon(OnCompleted);
            }
            else
            {
                OnCompleted();
            }
        }

        /// <summary>
        /// Uses the given icon, or the current icon when none is given. OnCompleted is passed to
        /// Delete as its final argument.
        /// </summary>
        private void DeleteIconInStorage(Action OnCompleted = null, MeasurementIcon icon = null)
        {
            if (icon == null)
            {
                icon = _productMeasurement.Icon;
            }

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
        /// Commits the toggle state. The default is the selected type only when at least two types
        /// are allowed and the selected type is among them; otherwise it is the first allowed type.
        /// For example, allowed [Vertical, Horizontal] with FreeStyle selected gives Vertical. The
        /// panel is closed before _onSaveAction runs.
        /// </summary>
        private void OnFinish()
        {
            _productMeasurement.AllowedOptions = _allowedOptions;
            _productMeasurement.DefaultOption = _allowedOptions.Count < 2 || !_allowedOptions.Contains(_selectedDefaultOption) ? _allowedOptions[0] : _selectedDefaultOption;
            GoBack();
            _onSaveAction();
        }

        /// <summary>
        /// Shows the description length against the field's character limit, for example "42/ 300".
        /// </summary>
        private void UpdateLimitsLabel()
        {
            _sm.SalespersonViewsAdminProductMeasurementPanel_Text_Limits.text = $"{_sm.SalespersonViewsAdminProductMeasurementPanel_InputField_Description.text.Length}/ {_sm.SalespersonViewsAdminProductMeasurementPanel_InputField_Description.characterLimit}";
        }

        /// <summary>
        /// Inserts a space at each lowercase-to-uppercase boundary, so "FreeStyle" becomes "Free
        /// Style".
        /// </summary>
        private string ToLabel(string name)
        {
            name = Regex.Replace(name, "([a-z])([A-Z])", "$1 $2");
            return name;        
        }

        /// <summary>
        /// "Plus" is replaced before the case split: "FreeStylePlusVertical" becomes "FreeStyle +
        /// Vertical" and then "Free Style + Vertical". Splitting first would turn "Plus" into a
        /// word and leave doubled spaces around the plus sign.
        /// </summary>
        private string ToLabel(MeasurementOption opt)
        {
            return Regex.Replace(Regex.Replace(opt.ToString(), "Plus", " + "), "([a-z])([A-Z])", "$1 $2");
        }

        /// <summary>
        /// Compares the raw enum name with each label, exactly and case-sensitively; for example,
        /// Vertical matches the label "Vertical". When nothing matches, the dropdown value and
        /// _selectedDefaultOption stay unchanged.
        /// </summary>
        private void SetDropdownDefaultMeasurement(MeasuringTypes type)
        {
            var items = _sm.SalespersonViewsAdminProductMeasurementPanel_Dropdown_MeasurementDefault.options;
            
            for (var i = 0; i < items.Count; i++)
            {
                if (!type.ToString().Equals(items[i].text)) continue;
                _sm.SalespersonViewsAdminProductMeasurementPanel_Dropdown_MeasurementDefault.value = i;
                _selectedDefaultOption = type;
                break;
            }
        }
        
        /// <summary>
        /// A single-type option hides the default dropdown. Otherwise the dropdown is refilled with
        /// the allowed types' labels in the order the option lists them.
        /// </summary>
        private void SetDropdownMeasurementOptions(int idx)
        {
            _selectedMeasurementOption = _measurementOptions[idx];
            _allowedOptions = SplitOptionIntoTypes(_selectedMeasurementOption);

            if (_allowedOptions.Count < 2)
            {
                ShowDefaultDropdown(false);
                return;
            }
            
            ShowDefaultDropdown(true);

            var optionLabels = new List<string>();
            foreach (var type in _allowedOptions)
            {
                optionLabels.Add(ToLabel(type.ToString()));               
            }

            _sm.SalespersonViewsAdminProductMeasurementPanel_Dropdown_MeasurementDefault.ClearOptions();
            _sm.SalespersonViewsAdminProductMeasurementPanel_Dropdown_MeasurementDefault.AddOptions(optionLabels);
        }
        
        /// <summary>
        /// Like SetDropdownMeasurementOptions, but it also marks a change and preselects the first
        /// allowed type as the default.
        /// </summary>
        private void OnDropdownMeasurementTypeChanged(int idx)
        {
            _selectedMeasurementOption = _measurementOptions[idx];
            _changeIsMade = true;

            _allowedOptions = SplitOptionIntoTypes(_selectedMeasurementOption);

            if (_allowedOptions.Count < 2)
            {
                ShowDefaultDropdown(false);
                SetDropdownDefaultMeasurement(_allowedOptions[0]);
                return;
            }
            
            ShowDefaultDropdown(true);

            var optionLabels = _allowedOptions.Select(t => ToLabel(t.ToString())).ToList();

            _sm.SalespersonViewsAdminProductMeasurementPanel_Dropdown_MeasurementDefault.ClearOptions();
            _sm.SalespersonViewsAdminProductMeasurementPanel_Dropdown_MeasurementDefault.AddOptions(optionLabels);

            SetDropdownDefaultMeasurement(_allowedOptions[0]);
        }

        /// <summary>
        /// The list order matters: it is compared with SequenceEqual in DropdownInitialFlow, and
        /// its first entry becomes the fallback default in OnFinish. An unknown option throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private List<MeasuringTypes> SplitOptionIntoTypes(MeasurementOption option)
        {
            return option switch
            {
                MeasurementOption.Vertical => new List<MeasuringTypes> { MeasuringTypes.Vertical },
                MeasurementOption.Horizontal => new List<MeasuringTypes> { MeasuringTypes.Horizontal },
                MeasurementOption.FreeStyle => new List<MeasuringTypes> { MeasuringTypes.FreeStyle },
                MeasurementOption.VerticalPlusHorizontal => new List<MeasuringTypes> { MeasuringTypes.Vertical, MeasuringTypes.Horizontal },
                MeasurementOption.FreeStylePlusVertical => new List<MeasuringTypes> { MeasuringTypes.FreeStyle, MeasuringTypes.Vertical},
                MeasurementOption.FreeStylePlusHorizontal => new List<MeasuringTypes> { MeasuringTypes.FreeStyle, MeasuringTypes.Horizontal},
                MeasurementOption.FreeStylePlusVerticalPlusHorizontal => new List<MeasuringTypes> { MeasuringTypes.FreeStyle, MeasuringTypes.Horizontal, MeasuringTypes.Vertical },
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Reads the chosen label and turns it back into a measuring type.
        /// </summary>
        private void OnDropdownDefaultTypeChanged(int idx)
        {
            var selectedLabel = _sm.SalespersonViewsAdminProductMeasurementPanel_Dropdown_MeasurementDefault.options[idx].text;
            _selectedDefaultOption = ParseToMeasuringType(selectedLabel);
            _changeIsMade = true;
        }
        
        // ToLabel(MeasuringType type) has hardcoded parameters, therefore we need a reverse function
        private MeasuringTypes ParseToMeasuringType(string label)
        {
            // Spaces are removed and case is ignored, so "Free Style" parses as FreeStyle. Any
            // label that does not parse throws ArgumentException.
            if (!Enum.TryParse(label.Replace(" ", "", StringComparison.OrdinalIgnoreCase), true,
                    out MeasuringTypes result))
            {
                throw new ArgumentException($"Unknown measuring type '{label}'");
            }

            return result;
        }

        /// <summary>
        /// Shows or hides the default dropdown and sets the content height to match, so the scroll
        /// area fits what is visible.
        /// </summary>
        private void ShowDefaultDropdown(bool show)
        {
            _sm.SalespersonViewsAdminProductMeasurementPanel_GameObject_DefaultDropdownContainer.SetActive(show);
            if (show)
            {
                var sizeDelta = _sm.SalespersonViewsAdminProductMeasurementPanel_RectTransform_ContentPanel.sizeDelta;
                sizeDelta.y = _fullSizeHeight;
                _sm.SalespersonViewsAdminProductMeasurementPanel_RectTransform_ContentPanel.sizeDelta = sizeDelta;
            }
            else
            {
                var sizeDelta = _sm.SalespersonViewsAdminProductMeasurementPanel_RectTransform_ContentPanel.sizeDelta;
                sizeDelta.y = _minimizedSizeHeight;
                _sm.SalespersonViewsAdminProductMeasurementPanel_RectTransform_ContentPanel.sizeDelta = sizeDelta;
            }
        }
        
        private void ShowDefaultTogglesPanel(bool show)
        {
            // Returns early when activeInHierarchy already equals the requested state, leaving the
            // height untouched.
            if(_sm.SalespersonViewsAdminProductMeasurementPanel_GameObject_DefaultTogglesPanel.activeInHierarchy == show) return;
            
            _sm.SalespersonViewsAdminProductMeasurementPanel_GameObject_DefaultTogglesPanel.SetActive(show);
            if (show)
            {
                var sizeDelta = _sm.SalespersonViewsAdminProductMeasurementPanel_RectTransform_ContentPanel.sizeDelta;
                sizeDelta.y = _fullSizeHeight;
                _sm.SalespersonViewsAdminProductMeasurementPanel_RectTransform_ContentPanel.sizeDelta = sizeDelta;
            }
            else
            {
                var sizeDelta = _sm.SalespersonViewsAdminProductMeasurementPanel_RectTransform_ContentPanel.sizeDelta;
                sizeDelta.y = _minimizedSizeHeight;
                _sm.SalespersonViewsAdminProductMeasurementPanel_RectTransform_ContentPanel.sizeDelta = sizeDelta;
            }
        }

        /// <summary>
        /// Skips the measurement being edited, found by reference, and compares the other names
        /// exactly and case-sensitively, so "Width" and "width" do not count as duplicates.
        /// </summary>
        private bool IsMeasurementNameUsedAlready()
        {
            foreach (var measurement in _product.RequiredMeasurements)
            {
                if (measurement == _productMeasurement) continue;
                if (measurement.Name.Equals(_productMeasurement.Name))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
