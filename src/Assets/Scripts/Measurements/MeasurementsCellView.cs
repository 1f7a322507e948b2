/*
 * Shows one project measurement as a row in a scrolling list: its name with a red asterisk when
 * required, its value in inches or a prompt to measure, and a photo thumbnail downloaded through
 * the storage manager behind a progress bar. SetData stores the data and links it back to this
 * cell, resets the cell through Clear and re-adds the button listeners. It then fills in the name,
 * value and photo, and picks which dot-menu panel this row uses. Turning DotMenuButton on runs
 * ShowPanel, which tells the owner, moves the chosen panel under the cell's grandparent, listens
 * for clicks outside it and lifts it when it would fall below the screen. Each menu action first
 * goes through CloseDotMenu, which forces the toggle off so that ShowPanel(false) puts the panel
 * back. The downloaded texture is cached in the shared data object so a recycled cell can reuse
 * it.
 */
using EnhancedUI.EnhancedScroller;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Desktop;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Aldalix;
using ViewerImage = App.ViewerImagePopup;

namespace App
{
    public class MeasurementsCellView : EnhancedScrollerCellView
    {
        public List<RectTransform> Panels = new List<RectTransform>();
        public List<Button> ShowDescriptionButtons = new List<Button>();
        public List<Button> ViewPhotoButtons = new List<Button>();
        public List<Button> DownloadPhotoButtons = new List<Button>();
        public List<Button> RetakeButtons = new List<Button>();
        public List<Button> RenameButtons = new List<Button>();
        public List<Button> DeleteButtons = new List<Button>();
        public RawImage Icon;
        public AspectRatioFitter arf;
        public Image LoadingBarFill;
        public GameObject LoadingBar;
        public TMP_Text MeasurmentName;
        public TMP_Text MeasurementValue;
        public Button MeasureButton;
        public GameObject NotificationPanel;
        public Toggle DotMenuButton;
        public GameObject SelectedBg;
        public Transform MenuPanel;
        public GameObject ValuePanel;
        public RectTransform DescriptionOnlyPanel;
        public RectTransform RetakeRequiredPanel;
        public RectTransform RetakeExtraPanel;
        public RectTransform FinishedPanel;
        public RectTransform FinishedExtraPanel;
        public RectTransform ExtraPanel;
        /// <summary>
        /// While subscribed by ShowPanel(true), each pointer press runs OnClick; ShowPanel(false)
        /// unsubscribes it again.
        /// </summary>
        private readonly InputAction _clickAction = new InputAction(type: InputActionType.Button, binding: "<Pointer>/press");
        private Coroutine _downloadProductIconCoroutine;
        /// <summary>
        /// One static 0.1 second wait, reused by every cell for the delayed desktop click check.
        /// </summary>
        private static readonly WaitForSeconds Waiter = new WaitForSeconds(0.1f);
        private MeasurementsCellViewData _data;
        /// <summary>
        /// The menu panel chosen by HandleMenuPanel for the current data; ShowPanel, ClosePanels,
        /// OnClick and the desktop click check all act on it.
        /// </summary>
        private RectTransform _panelToActivate;
        /// <summary>
        /// Extra distance added to the panel's own height when MoveByOwnHeight lifts or lowers it.
        /// </summary>
        private static float _panelMobileOffset  = 160f;
        private static float _panelDesktopOffset = 50;
        /// <summary>
        /// Margin passed to IsBelowScreenBottom when deciding whether an opened panel has to be
        /// lifted.
        /// </summary>
        private static float _screenMobileOffset = 100f;
        private static float _screenDesktopOffset = 100f;
        private Action<MeasurementsCellViewData, bool> _onDotMenu;
        private Action _onDelete;
        /// <summary>
        /// True while MoveByOwnHeight has lifted the panel, so that closing lowers it exactly once;
        /// Clear resets it.
        /// </summary>
        private bool _isPanelShiftedUp;

        private void Update()
        {
            CheckClicksAndScroll();
        }

        private void OnEnable()
        {
            AssignButtonListeners();
        }

        private void OnDisable()
        {
            // Stops the thumbnail download, then every other coroutine on this cell such as a
            // texture load, before Clear closes the panels and drops the listeners.
            if (_downloadProductIconCoroutine is not null)
            {
                StopCoroutine(_downloadProductIconCoroutine);
                _downloadProductIconCoroutine = null;
            }
            
            StopAllCoroutines();
            Clear();
        }

        private void CheckClicksAndScroll()
        {
            // Runs only on desktop and only while the menu panel is open: any wheel movement
            // closes the menu, and a left press checks for an outside click a little later.
            if (AppManager.instance.isDesktop == false)
            {
                return;
            }
            
            if (_panelToActivate.gameObject.activeInHierarchy == false)
            {
                return;
            }

            if (Mathf.Abs(Input.mouseScrollDelta.y) > 0.0001f || Mathf.Abs(Input.mouseScrollDelta.x) > 0.0001f)
            {
                CloseDotMenu();
                return;
            }
            
            if (Input.GetMouseButtonDown(0))
            {
                StartCoroutine(HandleDesktopClickCor());
            }
        }

        private IEnumerator HandleDesktopClickCor()
        {
            //Just to give some time for button presses to do their thing
            yield return Waiter;
            // OnClick reads the pointer position itself, so an empty context is enough here.
            OnClick(default);
        }

        public void SetData(MeasurementsCellViewData data, Action<MeasurementsCellViewData, bool> onDotMenu, Action onDelete)
        {
            // The data keeps a link to this cell so the controller can close this cell's panels
            // when another row opens its menu.
            _data = data;
            _data.RelatedCellView = this;
            
            // Clear runs before HandleMenuPanel, so a panel lifted for the previous data is
            // lowered before _panelToActivate is replaced. Clear also removes the listeners before
            // they are added again, which keeps them from being doubled. Because Clear nulls
            // _onDotMenu, the callbacks are stored only at the end.
            Clear();
            AssignButtonListeners();
            
            HandleName();
            HandleValue();
            HandleMeasurementPhoto();
            HandleMenuPanel();
            
            _onDotMenu = onDotMenu;
            _onDelete = onDelete;
        }

        public void ClosePanels()
        {
            // Turns the toggle off without firing onValueChanged, so ShowPanel and the owner's
            // callback do not run. Then every listed panel is hidden.
            DotMenuButton.SetIsOnWithoutNotify(false);
            SelectedBg.SetActive(false);
            
            if (_isPanelShiftedUp)
            {
                MoveByOwnHeight(_panelToActivate, false);    
            }

            foreach (RectTransform panel in Panels)
            {
                panel.gameObject.SetActive(false);
            }
        }

        private void HandleName()
        {
            MeasurmentName.text = _data.Measurement.Name;

            if (_data.Measurement.IsRequired)
            {
                // A TMP rich-text tag, so the asterisk shows in red after the name.
                MeasurmentName.text += "<color=red>*</color>";
            }
        }

        private void HandleMenuPanel()
        {
            // Chooses the menu for this row. In a non-editable project it is always a Finished
            // panel. For a user who may edit, a measured required item gets RetakeRequiredPanel,
            // and an extra item gets RetakeExtraPanel when measured or ExtraPanel when not. Every
            // other case, such as a read-only user or an unmeasured required item, gets
            // FinishedPanel when a photo exists and DescriptionOnlyPanel otherwise.
            if (_data.Project.IsEditable == false)
            {
                _panelToActivate = _data.Measurement.IsRequired ? FinishedPanel : FinishedExtraPanel;
                return;
            }
            
            bool measurementFinished = MeasurementFinished();
            bool readOnly = ReadOnlyCheck();
             
            if (readOnly == false && measurementFinished && _data.Measurement.IsRequired)
            {
                _panelToActivate = RetakeRequiredPanel;
                return;
            }
            
            if (readOnly == false && !_data.Measurement.IsRequired)
            {
                _panelToActivate = measurementFinished ? RetakeExtraPanel : ExtraPanel;
                return;
            }

            _panelToActivate = _data.Measurement.MeasurementPhoto is not null ? FinishedPanel : DescriptionOnlyPanel;
        }

        private bool MeasurementFinished()
        {
            // Zero or a negative value counts as not yet measured.
            return _data.Measurement.Value > 0;
        }
        
        private bool ReadOnlyCheck()
        {
            // The signed-in user comes from the desktop or the mobile state machine. Editing is
            // blocked when the project is archived or that user's Id is not among its
            // contributors.
            User user = AppManager.instance.isDesktop
                ? DesktopStateMachine.Instance.AuthManager.User
                : AppStateMachine.Instance.AuthManager.User;
            
            return _data.Project.IsArchived || !_data.Project.Contributors.Contains(user.Id);
        }
        
        private void HandleValue()
        {
            // Both prompts are hidden first. Then only the desktop notification or the mobile
            // measure button is shown for an unmeasured value, so a desktop cell needs
            // NotificationPanel and a mobile cell needs MeasureButton.
            if (NotificationPanel)
            {
                NotificationPanel.SetActive(false);    
            }

            if (MeasureButton)
            {
                MeasureButton.gameObject.SetActive(false);    
            }
            
            bool finished = MeasurementFinished();
            ValuePanel.SetActive(finished);
            
            if (AppManager.instance.isDesktop)
            {
                NotificationPanel.SetActive(!finished);    
            }
            else
            {
                MeasureButton.gameObject.SetActive(!finished);
            }
            
            // Formats with two decimals, so 12.3456 shows as "12.35 in"; an unmeasured 0 still
            // gets "0.00 in", but ValuePanel stays hidden.
            MeasurementValue.text = $"{_data.Measurement.Value:F2} in";
        }

        private void HandleMeasurementPhoto()
        {
            if (_data.Measurement.MeasurementPhoto is null)
            {
                Icon.gameObject.SetActive(false);
                LoadingBarFill.gameObject.SetActive(false);
                LoadingBar.gameObject.SetActive(false);
                return;
            }

            // A texture cached by an earlier load of this data is reused, so the photo is not
            // downloaded again.
            if (_data.Texture)
            {
                LoadingBar.gameObject.SetActive(false);
                LoadingBarFill.gameObject.SetActive(false);
                SetProductIcon(_data.Texture);
                return;
            }

            // Stops any download or texture load still running on this cell before the new one
            // starts, so a late callback cannot put the wrong photo into a reused cell.
            if (_downloadProductIconCoroutine is not null)
            {
                StopCoroutine(_downloadProductIconCoroutine);
                _downloadProductIconCoroutine = null;
            }
            
            StopAllCoroutines();
            Icon.gameObject.SetActive(false);
            LoadingBarFill.gameObject.SetActive(true);
            LoadingBar.gameObject.SetActive(true);
            // Runs on this cell, so disabling or recycling the cell stops it. On success the file
            // path goes to GetTexture. On error the bar and icon are hidden. Progress values are
            // written straight into the bar's fill amount.
            _downloadProductIconCoroutine = StartCoroutine(_data.StorageManager.Download(
                                                              _data.Measurement.MeasurementPhoto.GetFirebaseStoragePath(),
                                                              _data.Measurement.MeasurementPhoto.GetLocalStoragePath(),
                                                              _data.Measurement.MeasurementPhoto.FileDisplayName,
                                                          GetTexture, (error) =>
                                                          {
                                                              LoadingBar.gameObject.SetActive(false);
                                                              Icon.gameObject.SetActive(false);
                                                          },
                                                          (fileName, progress) => LoadingBarFill.fillAmount = progress));
        }

        private void GetTexture(string filePath)
        {
            // Loads the downloaded file into a texture on this cell's own coroutine and passes the
            // result to OnTextureGot.
            StartCoroutine(SystemUtility.LoadTextureFromFileNonReadable(filePath, OnTextureGot));
        }

        private void OnTextureGot(Texture2D texture)
        {
            if (!texture)
            {
               Icon.gameObject.SetActive(false);
               LoadingBar.gameObject.SetActive(false);
               return; 
            }
            
            // Caching on the data lets later SetData calls skip the download; the controller's
            // ClearList destroys these textures.
            _data.Texture = texture;
            SetProductIcon(texture);
            LoadingBar.gameObject.SetActive(false);
        }

        private void ShowPanel(bool isOn)
        {
            // The owner is told first: on open it closes the other rows' panels and locks vertical
            // scrolling, and on close it unlocks scrolling.
            _onDotMenu?.Invoke(_data, isOn);
            
            // When open, the panel sits under the cell's grandparent instead of inside the cell,
            // and it returns under MenuPanel when closed.
            Transform parentTransform = isOn ? transform.parent.parent : MenuPanel;
            _panelToActivate.transform.SetParent(parentTransform);
            _panelToActivate.gameObject.SetActive(isOn);
            SelectedBg.SetActive(isOn);

            if (isOn)
            {
                _clickAction.performed += OnClick;
                _clickAction.Enable();
            }
            else
            {
                _clickAction.performed -= OnClick;
            }

            // A lifted panel is only lowered on close. The screen check below is done for opening
            // and for closing a panel that was not lifted.
            if (!isOn && _isPanelShiftedUp)
            {
                MoveByOwnHeight(_panelToActivate, false);    
                return;
            }

            float offset = AppManager.instance.isDesktop ? _screenDesktopOffset : _screenMobileOffset;

            // For example, a mobile panel 300 high that would cross the 100-unit bottom margin is
            // lifted by 300 + 160 = 460.
            if (_panelToActivate.IsBelowScreenBottom(offset))
            {
                MoveByOwnHeight(_panelToActivate, true);      
            }
        }

        private void ShowDescription()
        {
            // The controller leaves ProductMeasurement null for rows with no matching product
            // requirement, so the button does nothing for them.
            if (_data.ProductMeasurement == null)
            {
                return;
            }
            
            CloseDotMenu();

            if (AppManager.instance.isDesktop)
            {
                DesktopStateMachine.Instance.AR_Popup_MeasurementDescription.Open(_data.ProductMeasurement, OnDescriptionGotClicked);
            return;
            }
            
            AppStateMachine appStateMachine = AppStateMachine.Instance;
            // On mobile the main back button is disabled and the main panel is shown before the
            // description popup opens; OnDescriptionGotClicked later undoes the panel change.
            appStateMachine.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = false;
            appStateMachine.CustomerViewsMeasurementAR_Canvas_MainPanel.gameObject.SetActive(true);
            appStateMachine.AR_Popup_MeasurementDescription.Open(_data.ProductMeasurement, OnDescriptionGotClicked);
        }

        private void OnDescriptionGotClicked()
        {
            // Undoes only the mobile panel changes made by ShowDescription and shows the
            // measurements canvas again; desktop needs nothing here.
            if (AppManager.instance.isDesktop)
            {
                return;
            }
            
            AppStateMachine appStateMachine = AppStateMachine.Instance;
            appStateMachine.CustomerViewsMeasurementAR_Canvas_MainPanel.gameObject.SetActive(false);
            appStateMachine.ProjectMeasurements_Canvas.enabled = true;
        }

        private void DownloadPhoto()
        {
            if (_data.Measurement.MeasurementPhoto == null)
            {
                ShowNoAvailablePopup();
                return;
            }
            
            CloseDotMenu();
            // Runs on the storage manager, not on this cell, so the download continues even if
            // this cell is disabled or recycled. ExportFile receives the local file path.
            _data.StorageManager.StartCoroutine(_data.StorageManager.Download(_data.Measurement.MeasurementPhoto.GetFirebaseStoragePath(),
                                                           _data.Measurement.MeasurementPhoto.GetLocalStoragePath(),
                                                           _data.Measurement.MeasurementPhoto.FileDisplayName,
                                                           ExportFile, null, null, true, true));
        }
        
        private void ExportFile(string filePath)
        {
            if (AppManager.instance.isDesktop)
            {
                // The loading screen is hidden when the export ends, whether it succeeded or not.
                DesktopFilePicker.ExportFile(filePath, (success) =>
                {
                    AppManager.SetLoadingScreen(false);  
                });
                return;
            }
            
            NativeFilePicker.ExportFile(filePath, (success) =>
            {
                AppManager.SetLoadingScreen(false);  
            });
        }
        
        private void Rename() 
        {
            CloseDotMenu();
            ConfirmationPopup_TitleInput confirmationPopup =  AppManager.instance.isDesktop ? DesktopStateMachine.Instance.Popup_ConfirmationPopup_TitleInput : AppStateMachine.Instance.Popup_ConfirmationPopup_TitleInput; 
            // Cancel and close both only close the menu; confirming passes the typed text to
            // OnRename.
            confirmationPopup.Display(true, false, "Cancel", "Rename", "Renaming measurement: " + _data.Measurement.Name,
                                    _data.Measurement.Name, CloseDotMenu, CloseDotMenu, OnRename);
        }

        private void OnRename(string newName)
        {
            // Leading and trailing spaces are dropped first, so "Waist " becomes "Waist" before
            // the empty and duplicate checks.
            newName = newName.Trim();

            if (string.IsNullOrEmpty(newName))
            {
                ErrorMessagePopup popup = AppManager.instance.isDesktop ? DesktopStateMachine.Instance.Popup_ErrorMessagePopup : AppStateMachine.Instance.Popup_ErrorMessagePopup; 
                popup.Display("The name can't be empty", 3f);
                // Shows the error and opens the rename popup again so the user can retry.
                Rename();
                return;
            }

            // An unchanged name saves nothing.
            if (newName.Equals(_data.Measurement.Name))
            {
                return;
            }
            
            // The name check is exact and case-sensitive, and it covers every measurement in the
            // project.
            if (_data.Project.Measurements.Count(p => p.Name == newName) > 0)
            {
                ErrorMessagePopup popup = AppManager.instance.isDesktop ? DesktopStateMachine.Instance.Popup_ErrorMessagePopup : AppStateMachine.Instance.Popup_ErrorMessagePopup; 
                popup.Display("That measurement's name is already taken", 3f);
                Rename();
                return;
            }
            
            CloseDotMenu();
            // The new name is written both to this row's measurement and to the project entry with
            // the same Id before saving. On a save error only the loading screen is hidden, so the
            // name stays changed locally while the label keeps the old name.
            _data.Measurement.Name = newName;
            _data.Project.Measurements.Find(x => x.Id == _data.Measurement.Id).Name = newName;
            _data.Project.AddOrUpdateDb(() =>
            {
                AppManager.SetLoadingScreen(false);
                MeasurmentName.text = newName;
            }, error =>
            {
                AppManager.SetLoadingScreen(false);
            });
        }
        
        private void OnDelete()
        {
            // Desktop gets title and message as separate arguments, while mobile gets them
            // combined into one bold-titled text.
            if (AppManager.instance.isDesktop)
            {
                DesktopStateMachine.Instance.Popup_ConfirmationPopup_Title_ColorsReverted.Display(true, false, "Cancel", "Delete", "Delete measurement",
                    "Are you sure that you want to delete this measurement?", 
                    CloseDotMenu, DeleteMeasurement);
                return;
            }
            
            AppStateMachine.Instance.Popup_ConfirmationPopup_Title_ColorsReverted.Display(true, false, "Cancel", "Delete",
                                                                                          "<b>Delete measurement</b>\n" +
                                                                                          "Are you sure that you want to delete this measurement?", 
                                                                                          CloseDotMenu, DeleteMeasurement);
        }

        private void DeleteMeasurement()
        {
            CloseDotMenu();
            // Removes this exact measurement object from the project, saves the project, and after
            // a successful save calls _onDelete so the owner can rebuild the list.
            _data.Project.Measurements.Remove(_data.Measurement);
            _data.Project.AddOrUpdateDb(() =>
            {
                AppManager.SetLoadingScreen(false);
                _onDelete ?.Invoke();
            });
        }
        
        private void ViewPhoto()
        {
            if (_data.Measurement.MeasurementPhoto == null)
            {
                ShowNoAvailablePopup();
                return;
            }
            
            // With no cached texture yet, for example while the thumbnail is still loading,
            // ForceView downloads the file and shows it by path.
            if (_data.Texture is null)
            {
                ForceView();
                return;
            }
            
            CloseDotMenu();
            ViewerImage viewPopup = AppManager.instance.isDesktop ? DesktopStateMachine.Instance.Popup_ViewerImage : AppStateMachine.Instance.Popup_ViewerImage; 
            viewPopup.Display(_data.Texture);
        }

        private void CloseDotMenu()
        {
            // Assigning false to a toggle that is already off fires nothing. Turning it on
            // silently first makes the assignment below always fire onValueChanged, so
            // ShowPanel(false) runs and resets the panel.
            if (DotMenuButton.isOn == false)
            {
                DotMenuButton.SetIsOnWithoutNotify(true);    
            }
            
            DotMenuButton.isOn = false;
        }

        private void Measure()
        {
            // The row's position in the project list, found by Id, tells the next state which
            // measurement to take. Users who have not watched the tutorial go to the how-to state
            // first, and the others go straight to AR.
            int measurementIndex = _data.Project.Measurements.FindIndex(0, x => x.Id == _data.Measurement.Id);
            AppStateMachine appStateMachine = AppStateMachine.Instance;
            CloseDotMenu();

            if (appStateMachine.AuthManager.User.WatchMeasurementTutorial == false)
            {
                appStateMachine.ChangeState(appStateMachine.howToMeasureState, false, false, _data.Project.Id, measurementIndex);  
                return;
            }
            
            appStateMachine.ChangeState(appStateMachine.ARSingleMeasurementState, false, false, _data.Project.Id, measurementIndex);
        }
        
        private void SetProductIcon(Texture2D texture)
        {
            Icon.gameObject.SetActive(true);
            Icon.texture = texture;
            // Keeps the image's shape, so a 1920 by 1080 photo gives an aspect ratio of about
            // 1.78.
            arf.aspectRatio = (float)texture.width / texture.height;
        }
        
        private void MoveByOwnHeight(RectTransform rect, bool directionUp)
        {
            float offset = AppManager.instance.isDesktop ? _panelDesktopOffset : _panelMobileOffset;
            // Moves the panel by its own height plus the platform offset. For example, a 200-high
            // desktop panel goes up or down by 250. The flag records the direction so the opposite
            // move can be done later.
            float height = rect.rect.height + offset;
            Vector2 pos = rect.anchoredPosition;
            pos.y = directionUp ? pos.y + height : pos.y - height;
            rect.anchoredPosition = pos;

            _isPanelShiftedUp = directionUp;
        }
        
        private void ClearIcon()
        {
            // Shows the plain white texture until a photo is set.
            Icon.texture = Texture2D.whiteTexture;
        }

        public void Clear()
        {
            // ClosePanels runs while _panelToActivate and _isPanelShiftedUp still describe the
            // current panel, so a lifted panel is lowered before the flag is reset.
            ClosePanels();
            ClearIcon();
            RemoveButtonListeners();
            _onDotMenu = null;
            _isPanelShiftedUp = false;
        }
        
        private void RemoveButtonListeners()
        {
            // Mirrors AssignButtonListeners, so Clear and SetData can add them again without
            // doubling.
            MeasureButton.onClick.RemoveListener(Measure);
            DotMenuButton.onValueChanged.RemoveListener(ShowPanel);
            foreach (Button button in ShowDescriptionButtons)
            {
                button.onClick.RemoveListener(ShowDescription);    
            }
            foreach (Button button in DownloadPhotoButtons)
            {
                button.onClick.RemoveListener(DownloadPhoto);    
            }
            
            foreach (Button button in ViewPhotoButtons)
            {
                button.onClick.RemoveListener(ViewPhoto);    
            }

            foreach (Button button in RenameButtons)
            {
                button.onClick.RemoveListener(Rename);
            }
            
            foreach (Button button in RetakeButtons)
            {
                button.onClick.RemoveListener(Measure);    
            }
            
            foreach (Button button in DeleteButtons)
            {
                button.onClick.RemoveListener(OnDelete);    
            }
        }

        private void AssignButtonListeners()
        {
            DotMenuButton.onValueChanged.AddListener(ShowPanel);
            
            foreach (Button button in ShowDescriptionButtons)
            {
                button.onClick.AddListener(ShowDescription);    
            }
            
            foreach (Button button in DownloadPhotoButtons)
            {
                button.onClick.AddListener(DownloadPhoto);    
            }
            
            foreach (Button button in ViewPhotoButtons)
            {
                button.onClick.AddListener(ViewPhoto);    
            }

            MeasureButton.onClick.AddListener(Measure);
            
            foreach (Button button in RenameButtons)
            {
                button.onClick.AddListener(Rename);
            }
            
            foreach (Button button in RetakeButtons)
            {
                button.onClick.AddListener(Measure);    
            }
            
            foreach (Button button in DeleteButtons)
            {
                button.onClick.AddListener(OnDelete);    
            }
        }

        /// <summary>
        /// Called by the controller before the scroller reuses this cell, so an unfinished download
        /// does not reach the cell's next data.
        /// </summary>
        public void WillRecycle()
        {
            if (_downloadProductIconCoroutine is not null)
            {
                StopCoroutine(_downloadProductIconCoroutine);   
            }
        }
        
        private void ShowNoAvailablePopup()
        {
            ErrorMessagePopup popup = AppManager.instance.isDesktop ? DesktopStateMachine.Instance.Popup_ErrorMessagePopup : AppStateMachine.Instance.Popup_ErrorMessagePopup; 
            popup.Display("The picture is not available for this measurement.", 3f);
        }

        private void ForceView()
        {
            // Runs on the storage manager and shows the downloaded file by path, then hides the
            // loading screen; the texture is not cached on the data here.
            _data.StorageManager.StartCoroutine(_data.StorageManager.Download(_data.Measurement.MeasurementPhoto.GetFirebaseStoragePath(),
                                                           _data.Measurement.MeasurementPhoto.GetLocalStoragePath(),
                                                           _data.Measurement.MeasurementPhoto.FileDisplayName,
                                                           (filePath) =>
                                                           {
                                                               ViewerImage viewPopup = AppManager.instance.isDesktop ? DesktopStateMachine.Instance.Popup_ViewerImage : AppStateMachine.Instance.Popup_ViewerImage; 
                                                               viewPopup.Display(filePath);
                                                               AppManager.SetLoadingScreen(false);
                                                           }, null, null, true, true));
        }
        
        private void OnClick(InputAction.CallbackContext context)
        {
            Vector2 clickPosition = Pointer.current.position.ReadValue();
            // A press inside the open panel is ignored, so its own buttons can act.
            if (RectTransformUtility.RectangleContainsScreenPoint(_panelToActivate, clickPosition))
            {
                return;
            }
            
            // A press on the toggle is left to the toggle itself; closing here as well would
            // switch it twice.
            if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)DotMenuButton.gameObject.transform, clickPosition))
            {
                return;    
            }
            
            CloseDotMenu();
        }
    }
}
