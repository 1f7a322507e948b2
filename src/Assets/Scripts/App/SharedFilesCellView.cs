/*
 * Shows one shared file as a row in a scrolling list: its name, a signature-status badge, and a
 * three-dot menu whose panel depends on platform, current app state, project and signing status.
 * SetData resets the reused row (drops old callbacks, hides badges, returns and hides panels),
 * then stores the new data and callbacks and picks the menu panel and the badge. Switching the dot
 * toggle on moves the chosen panel under an overlay parent, shifts it up if it would fall below
 * the screen bottom, and starts outside-click closing: a pointer input action on mobile, and mouse
 * polling in Update on desktop. Each menu action closes the menu, then calls the storage, popup,
 * signing or state-machine services, and reports results through the callbacks passed to SetData.
 * SetData must run before the menu can open or Update can poll, because _panelToActivate and _data
 * are only set there.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Desktop;
using EnhancedUI.EnhancedScroller;
using TMPro;
using Aldalix;
using Aldalix.FiniteStateMachine;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace App
{
    public class SharedFilesCellView : EnhancedScrollerCellView
    {
        #region Serialized Fields

        /// <summary>
        /// Every status badge object; HideStatuses turns each one off, so a reused row only shows
        /// the badge that HandleStatus turns on.
        /// </summary>
        [Header("Main Elements")]
        [SerializeField] private List<GameObject> statuses = new List<GameObject>();
        [SerializeField] private TMP_Text fileName;
        [SerializeField] private Button signButton;
        [SerializeField] private Button requestSignatureButton;
        [SerializeField] private Button revokeSignatureButton;
        [SerializeField] private Toggle dotMenuButton;
        [SerializeField] private GameObject selectedBg;
        /// <summary>
        /// Home parent of the menu panels inside the cell; an open panel is moved under
        /// _dotMenuParent and put back here when it closes.
        /// </summary>
        [SerializeField] private Transform menuPanel;

        [Space, Header("Status Panels")]
        [SerializeField] private GameObject fullySigned;
        [SerializeField] private GameObject draft;
        [SerializeField] private GameObject scheduled;
        [SerializeField] private GameObject signatureRefused;
        [SerializeField] private GameObject linkExpired;
        [SerializeField] private GameObject cancelledBySender;
        [SerializeField] private GameObject waitingForMySignature;
        [SerializeField] private GameObject waitingForOtherSignature;
        [SerializeField] private GameObject waitingForOtherSignatures;

        [Space, Header("Menu Panels")]
        [SerializeField] private List<RectTransform> panels = new List<RectTransform>();
        [SerializeField] private RectTransform requestSignaturePanel;
        [SerializeField] private RectTransform revokeSignaturePanel;
        /// <summary>
        /// Each action keeps a list because several panel variants carry their own copy of the
        /// button; every button in a list gets the same handler.
        /// </summary>
        [SerializeField] private List<Button> renameButtons = new List<Button>();
        [SerializeField] private List<Button> viewButtons = new List<Button>();
        [SerializeField] private List<Button> downloadButtons = new List<Button>();
        [SerializeField] private List<Button> deleteButtons = new List<Button>();
        [SerializeField] private List<Button> infoButtons = new List<Button>();
        [SerializeField] private List<Button> auditTrailButtons = new List<Button>();
        [SerializeField] private RectTransform watchAndDeletePanel;
        [SerializeField] private RectTransform watchTrailAndDeletePanel;
        [SerializeField] private RectTransform watchAndRenamePanel;
        [SerializeField] private RectTransform watchTrailAndRenamePanel;
        [SerializeField] private RectTransform watchOnlyPanel;

        #endregion
        #region Constants & Static

        /// <summary>
        /// Panel offsets are added to a panel's own height when it is shifted; screen offsets are
        /// the bottom margin given to the below-screen test. Mobile and desktop each use their own
        /// pair.
        /// </summary>
        private static float _panelMobileOffset = 160f;
        private static float _screenMobileOffset = 350f;
        private static float _panelDesktopOffset = 60f;
        private static float _screenDesktopOffset = 100f;
        /// <summary>
        /// Desktop top offsets for the file name label: 25 when no badge is shown and 16 when one
        /// is, so the name sits lower in a row without a badge.
        /// </summary>
        private static float _lableOffsetNoStatus = 25f;
        private static float _lableOffsetWithStatus = 16f;

        /// <summary>
        /// A single 0.1 second wait, shared by every cell, used before a desktop click is tested
        /// against the open panel.
        /// </summary>
        private static readonly WaitForSeconds Waiter = new WaitForSeconds(0.1f);

        #endregion
        #region Internal State

        /// <summary>
        /// Pointer press action used only on mobile to catch taps outside the open menu; OnClick is
        /// subscribed when the menu opens and unsubscribed when it closes.
        /// </summary>
        private readonly InputAction _clickAction =
            new InputAction(type: InputActionType.Button, binding: "<Pointer>/press");

        /// <summary>
        /// The one panel this row's menu shows, chosen by HandleMenuPanel during SetData;
        /// ShowPanel, OnClick and CheckClicksAndScroll all read it.
        /// </summary>
        private RectTransform _panelToActivate;
        private RectTransform _dotMenuParent;
        private System.Action<SharedFileProjectData, bool> _onDotMenu;
        private System.Action<SharedFileProjectData> _onDelete;
        private System.Action _onDocumentStatusChanged;
        /// <summary>
        /// True while the open panel sits shifted up by MoveByOwnHeight; closing reads it so the
        /// panel is moved back down exactly once.
        /// </summary>
        private bool _isPanelShiftedUp;
        private SharedFileProjectData _data;
        private User _currentUser;

        #endregion

        #region Unity Lifecycle

        /// <summary>
        /// Handlers are attached once per cell; they read _data when clicked, so a reused cell acts
        /// on whatever its latest SetData stored.
        /// </summary>
        private void Start()
        {
            AssignButtonListeners();
        }

        private void Update()
        {
            CheckClicksAndScroll();
        }

        #endregion

        #region View Setup

        /// <summary>
        /// Desktop-only outside-click handling, and only while this row's panel is shown.
        /// Scroll-wheel motion above 0.0001 on either axis closes the menu at once. A left press
        /// instead starts a delayed test of where the click landed.
        /// </summary>
        private void CheckClicksAndScroll()
        {
            if (!AppManager.instance.isDesktop)
            {
                return;
            }

            if (!_panelToActivate.gameObject.activeInHierarchy)
            {
                return;
            }

            if (Mathf.Abs(Input.mouseScrollDelta.y) > 0.0001f
                || Mathf.Abs(Input.mouseScrollDelta.x) > 0.0001f)
            {
                CloseDotMenu();
                return;
            }

            if (Input.GetMouseButtonDown(0))
            {
                StartCoroutine(HandleDesktopClickCor());
            }
        }

        /// <summary>
        /// After the 0.1 second wait it runs the same test the mobile path uses; OnClick ignores
        /// the default context it is given.
        /// </summary>
        private IEnumerator HandleDesktopClickCor()
        {
            yield return Waiter;

            OnClick(default);
        }

        /// <summary>
        /// Called each time the cell is filled. Clear, HideStatuses and ClosePanels run first, so
        /// the previous panel is hidden and returned to menuPanel before a new one is chosen.
        /// _currentUser has to be set before HandleMenuPanel and HandleStatus, which read its type
        /// and email.
        /// </summary>
        public void SetData(SharedFileProjectData data,
            RectTransform dotMenuParent,
            System.Action<SharedFileProjectData, bool> onDotMenu,
            System.Action<SharedFileProjectData> onDelete,
            System.Action onDocumentStatusChanged)
        {
            Clear();
            HideStatuses();
            ClosePanels();

            _data = data;
            _dotMenuParent = dotMenuParent;
            _onDotMenu = onDotMenu;
            _onDelete = onDelete;
            _onDocumentStatusChanged = onDocumentStatusChanged;
            // Gives the data a reference back to the row currently showing it.
            _data.RelatedCellView = this;

            // Hidden by default; HandleInProgressStatus shows it only when the current user's own
            // signature is pending.
            signButton.gameObject.SetActive(false);

            _currentUser = AppManager.instance.isDesktop
                ? DesktopStateMachine.Instance.AuthManager.User
                : AppStateMachine.Instance.AuthManager.User;

            HandleMenuPanel();
            HandleStatus();

            fileName.text = _data.SharedFile.GenericFile.FileDisplayName;
        }

        /// <summary>
        /// Clear also stops coroutines started on this cell, such as a pending desktop click test
        /// or a revoke or audit-trail request. Downloads run on the storage manager's coroutines
        /// and are not stopped by this.
        /// </summary>
        private void OnDisable()
        {
            Clear();
        }

        #endregion

        #region Menu & Actions

        /// <summary>
        /// Handler for the dot toggle, also reached from CloseDotMenu. Opening moves the panel
        /// under _dotMenuParent and closing puts it back under menuPanel; _onDotMenu is told the
        /// new state either way.
        /// </summary>
        private void ShowPanel(bool isOn)
        {
            _onDotMenu?.Invoke(_data, isOn);

            Transform targetParent = isOn ? _dotMenuParent : menuPanel;

            _panelToActivate.transform.SetParent(targetParent);
            _panelToActivate.gameObject.SetActive(isOn);

            selectedBg.SetActive(isOn);

            HandleClickListener(isOn);

            // Closing a shifted panel only needs the reverse move, so the below-screen test is
            // skipped.
            if (!isOn && _isPanelShiftedUp)
            {
                MoveByOwnHeight(_panelToActivate, false);
                return;
            }

            // Example on desktop: if the panel reaches below the 100-unit bottom margin, it is
            // moved up by its own height plus 60.
            float screenBottom = AppManager.instance.isDesktop ? _screenDesktopOffset : _screenMobileOffset;
            bool shouldDirectionUp = RectTransformScreenUtility.IsBelowScreenBottom(_panelToActivate, screenBottom);

            if (shouldDirectionUp)
            {
                MoveByOwnHeight(_panelToActivate, true);
            }
        }

        /// <summary>
        /// Desktop skips the input action because Update polls the mouse there instead.
        /// </summary>
        private void HandleClickListener(bool isOn)
        {
            if (AppManager.instance.isDesktop)
            {
                return;
            }

            MobileListenerHandler(isOn);
        }

        /// <summary>
        /// Enable is called on open and the action stays enabled; unsubscribing on close is what
        /// stops OnClick from running while the menu is shut.
        /// </summary>
        private void MobileListenerHandler(bool isOn)
        {
            if (isOn)
            {
                _clickAction.performed += OnClick;
                _clickAction.Enable();
                return;
            }

            _clickAction.performed -= OnClick;
        }

        /// <summary>
        /// Moves the panel by its height plus the platform offset and records the direction.
        /// Example on mobile: a 200-unit panel moves 360 up, and the matching call on close moves
        /// it 360 down.
        /// </summary>
        private void MoveByOwnHeight(RectTransform rect, bool directionUp)
        {
            float offset = AppManager.instance.isDesktop ? _panelDesktopOffset : _panelMobileOffset;

            float h = rect.rect.height + offset;
            Vector2 pos = rect.anchoredPosition;

            pos.y += directionUp ? h : -h;

            rect.anchoredPosition = pos;
            _isPanelShiftedUp = directionUp;
        }

        #endregion

        #region Actions

        /// <summary>
        /// Downloads the remote file to its local path, then passes that local path to ExportFile.
        /// </summary>
        private void DownloadFile()
        {
            CloseDotMenu();

            StorageManager manager = AppManager.instance.isDesktop
                ? DesktopStateMachine.Instance.StorageManager
                : AppStateMachine.Instance.StorageManager;

            manager.StartCoroutine(manager.Download(
                _data.SharedFile.GenericFile.GetFirebaseStoragePath(),
                _data.SharedFile.GenericFile.GetLocalStoragePath(),
                _data.SharedFile.GenericFile.FileDisplayName,
                ExportFile, null, null, true, true));
        }

        /// <summary>
        /// Hands the downloaded file to the platform file picker and hides the loading screen in
        /// the picker callback, whatever it returns. Mobile deletes the local copy after export;
        /// desktop keeps it.
        /// </summary>
        private void ExportFile(string filePath)
        {
            if (AppManager.instance.isDesktop)
            {
                DesktopFilePicker.ExportFile(filePath, _ =>
                {
                    AppManager.SetLoadingScreen(false);
                });

                return;
            }

            NativeFilePicker.ExportFile(filePath, _ =>
            {
                AppManager.SetLoadingScreen(false);

                File.Delete(filePath);
            });
        }

        /// <summary>
        /// Uses a 32-character limit. Example: a 40-character name is shown in the popup title as
        /// its first 32 characters plus "...", and the input starts with the name without extension
        /// cut to 32 characters. Cancel and close both call CloseDotMenu; the entered text goes to
        /// OnRename.
        /// </summary>
        private void Rename()
        {
            CloseDotMenu();

            int characterLimit = 32;

            ConfirmationPopup_TitleInput popup = AppManager.instance.isDesktop
                ? DesktopStateMachine.Instance.Popup_ConfirmationPopup_TitleInput
                : AppStateMachine.Instance.Popup_ConfirmationPopup_TitleInput;

            string displayName = _data.SharedFile.GenericFile.FileDisplayName.Length > characterLimit
                ? _data.SharedFile.GenericFile.FileDisplayName.Substring(0, characterLimit) + "..."
                : _data.SharedFile.GenericFile.FileDisplayName;

            string nameWithoutExtension = _data.SharedFile.GenericFile.FileDisplayNameWithoutExtension.Length > characterLimit
                ? _data.SharedFile.GenericFile.FileDisplayNameWithoutExtension.Substring(0, characterLimit)
                : _data.SharedFile.GenericFile.FileDisplayNameWithoutExtension;

            popup.Display(true, false,
                "Cancel", "Rename", $"Renaming file: {displayName}",
                nameWithoutExtension,
                CloseDotMenu, CloseDotMenu, OnRename, true, characterLimit);
        }

        /// <summary>
        /// The entered name is trimmed first. An empty result shows an error and reopens the rename
        /// popup; a result equal to the current name without extension changes nothing.
        /// </summary>
        private void OnRename(string newName)
        {
            newName = newName.Trim();

            if (string.IsNullOrEmpty(newName))
            {
                ErrorMessagePopup errorPopup = AppManager.instance.isDesktop
                    ? DesktopStateMachine.Instance.Popup_ErrorMessagePopup
                    : AppStateMachine.Instance.Popup_ErrorMessagePopup;

                errorPopup.Display("The name can't be empty", 3);
                Rename();
                return;
            }

            if (newName.Equals(_data.SharedFile.GenericFile.FileDisplayNameWithoutExtension))
            {
                return;
            }

            // The extension is reattached, so "report" on a ".pdf" file becomes "report.pdf". The
            // name is set on the object before the save, and the label is only updated once the
            // save succeeds.
            _data.SharedFile.GenericFile.FileDisplayName = newName + _data.SharedFile.GenericFile.FileExtension;

            _data.SharedFile.AddOrUpdateDb(() =>
            {
                AppManager.SetLoadingScreen(false);

                fileName.text = _data.SharedFile.GenericFile.FileDisplayName;

                _onDocumentStatusChanged.Invoke();
            }, error =>
            {
                AppManager.SetLoadingScreen(false);
            }, null);
        }

        /// <summary>
        /// Desktop opens the info panel in place; mobile changes app state and passes only the file
        /// id.
        /// </summary>
        private void OnInfoClicked()
        {
            CloseDotMenu();

            if (AppManager.instance.isDesktop)
            {
                DesktopStateMachine.Instance.FileInfoPanel.Open(_data.SharedFile);
                return;
            }

            AppStateMachine.Instance.ChangeState(AppStateMachine.Instance.fileInfoState, _data.SharedFile.Id);
        }

        /// <summary>
        /// A file with no signing document id has no audit trail, so an error is shown instead.
        /// Otherwise the trail is requested with the requester's email, and the returned bytes go
        /// to OnAuditTrailDownloaded.
        /// </summary>
        private void OnAuditTrailButtonClicked()
        {
            CloseDotMenu();

            if (string.IsNullOrWhiteSpace(_data.SharedFile.BoldSignDocumentId))
            {
                ErrorMessagePopup errorPopup = AppManager.instance.isDesktop
                    ? DesktopStateMachine.Instance.Popup_ErrorMessagePopup
                    : AppStateMachine.Instance.Popup_ErrorMessagePopup;
                errorPopup.Display("Audit trail is unavailable for this file. Please use the Audit Trail button on the original signed document.", 3f);
                return;
            }

            StartCoroutine(BoldSignManager.instance.DownloadAuditTrail(_data.SharedFile.BoldSignDocumentId, OnAuditTrailDownloaded, null, _data.SharedFile.SignatureRequesterEmail, true));
        }

        /// <summary>
        /// Shows the audit trail PDF bytes, titled with the file's display name, and hides the
        /// loading screen.
        /// </summary>
        private void OnAuditTrailDownloaded(byte[] file)
        {
            ViewerPdfPopup pdfPopup = AppManager.instance.isDesktop
                ? DesktopStateMachine.Instance.Popup_ViewerPdf
                : AppStateMachine.Instance.Popup_ViewerPdf;
            pdfPopup.Display(file, null, $"Audit Trail of {_data.SharedFile.GenericFile.FileDisplayName}");
            AppManager.SetLoadingScreen(false);
        }

        /// <summary>
        /// Makes the toggle emit a change to off even when it is already off. If it is off, it is
        /// first set on without notifying, so setting it false always runs ShowPanel(false), which
        /// hides and reparents the panel and unsubscribes the mobile click handler.
        /// </summary>
        public void CloseDotMenu()
        {
            if (!dotMenuButton.isOn)
            {
                dotMenuButton.SetIsOnWithoutNotify(true);
            }

            dotMenuButton.isOn = false;
        }

        #endregion

        #region Listeners

        /// <summary>
        /// Every button in each list gets the same handler; all of them read the row's current
        /// _data when clicked.
        /// </summary>
        private void AssignButtonListeners()
        {
            dotMenuButton.onValueChanged.AddListener(ShowPanel);
            signButton.onClick.AddListener(Sign);
            requestSignatureButton.onClick.AddListener(RequestSign);
            revokeSignatureButton.onClick.AddListener(RevokeSign);

            foreach (Button downloadButton in downloadButtons)
            {
                downloadButton.onClick.AddListener(DownloadFile);
            }

            foreach (Button viewButton in viewButtons)
            {
                viewButton.onClick.AddListener(ViewFile);
            }

            foreach (Button renameButton in renameButtons)
            {
                renameButton.onClick.AddListener(Rename);
            }

            foreach (Button deleteButton in deleteButtons)
            {
                deleteButton.onClick.AddListener(OnDelete);
            }

            foreach (Button infoButton in infoButtons)
            {
                infoButton.onClick.AddListener(OnInfoClicked);
            }

            foreach (Button auditTrailButton in auditTrailButtons)
            {
                auditTrailButton.onClick.AddListener(OnAuditTrailButtonClicked);
            }
        }

        /// <summary>
        /// Removes exactly the handlers that AssignButtonListeners attaches, list by list.
        /// </summary>
        private void RemoveButtonListeners()
        {
            dotMenuButton.onValueChanged.RemoveListener(ShowPanel);
            signButton.onClick.RemoveListener(Sign);
            requestSignatureButton.onClick.RemoveListener(RequestSign);
            revokeSignatureButton.onClick.RemoveListener(RevokeSign);

            foreach (Button downloadButton in downloadButtons)
            {
                downloadButton.onClick.RemoveListener(DownloadFile);
            }

            foreach (Button viewButton in viewButtons)
            {
                viewButton.onClick.RemoveListener(ViewFile);
            }

            foreach (Button renameButton in renameButtons)
            {
                renameButton.onClick.RemoveListener(Rename);
            }

            foreach (Button deleteButton in deleteButtons)
            {
                deleteButton.onClick.RemoveListener(OnDelete);
            }

            foreach (Button infoButton in infoButtons)
            {
                infoButton.onClick.RemoveListener(OnInfoClicked);
            }

            foreach (Button auditTrailButton in auditTrailButtons)
            {
                auditTrailButton.onClick.RemoveListener(OnAuditTrailButtonClicked);
            }
        }

        #endregion

        #region Utility

        /// <summary>
        /// Delegates signing to the shared sign manager, passing the status callback so the owner
        /// can refresh the list afterwards.
        /// </summary>
        private void Sign()
        {
            CloseDotMenu();

            DocumentSignManager.Instance.SignDocument(_currentUser, _data.SharedFile, _onDocumentStatusChanged);
        }

        /// <summary>
        /// Desktop opens the request panel with the project, the file and the status callback.
        /// Mobile changes state with the project id and file id and does not pass the callback.
        /// </summary>
        private void RequestSign()
        {
            CloseDotMenu();

            if (AppManager.instance.isDesktop)
            {
                DesktopStateMachine.Instance.ProjectRequestToSignPanel.Open(_data.Project, _data.SharedFile, _onDocumentStatusChanged);
                return;
            }

            AppStateMachine.Instance.ChangeState(AppStateMachine.Instance.requestSignatureState, _data.SharedFile.ProjectId,
                _data.SharedFile.Id);
        }

        /// <summary>
        /// Does nothing without a requester email. Otherwise it shows the loading screen, closes
        /// the menu and requests the revoke, and OnDocumentRevoked handles the result.
        /// </summary>
        private void RevokeSign()
        {
            if (string.IsNullOrWhiteSpace(_data.SharedFile.SignatureRequesterEmail))
            {
                return;
            }

            AppManager.SetLoadingScreen(true);

            CloseDotMenu();

            StartCoroutine(BoldSignManager.instance.RevokeDocument(_data.SharedFile.BoldSignDocumentId, string.Empty, _data.SharedFile.SignatureRequesterEmail,
                OnDocumentRevoked, null, true));
        }

        /// <summary>
        /// Marks the file revoked locally and saves it; the status callback runs after the save
        /// whether it succeeds or fails, so the list refreshes either way.
        /// </summary>
        private void OnDocumentRevoked()
        {
            _data.SharedFile.Status = SharedFile.BoldSignStatus.Revoked;

            _data.SharedFile.AddOrUpdateDb(() =>
            {
                _onDocumentStatusChanged.Invoke();
            }, error =>
            {
                _onDocumentStatusChanged.Invoke();
            }, null);
        }

        /// <summary>
        /// Resets callbacks, user and the shift flag, but keeps _data and _panelToActivate until
        /// the next SetData. The shift flag is cleared without moving the panel back.
        /// </summary>
        private void Clear()
        {
            _onDotMenu = null;
            _onDelete = null;
            _onDocumentStatusChanged = null;

            _isPanelShiftedUp = false;

            _currentUser = null;

            StopAllCoroutines();
        }

        /// <summary>
        /// Sets the toggle off without notifying, so ShowPanel does not run and this method does
        /// its own cleanup. On a cell's first fill _panelToActivate may still be null, which the
        /// null-conditional reparent allows.
        /// </summary>
        public void ClosePanels()
        {
            dotMenuButton.SetIsOnWithoutNotify(false);
            selectedBg.SetActive(false);

            if (_isPanelShiftedUp)
            {
                MoveByOwnHeight(_panelToActivate, false);
            }

            foreach (RectTransform panel in panels)
            {
                panel.gameObject.SetActive(false);
            }

            _panelToActivate?.transform.SetParent(menuPanel);
        }

        private void HideStatuses()
        {
            foreach (GameObject status in statuses)
            {
                status.SetActive(false);
            }
        }

        /// <summary>
        /// Panel choice in priority order: salesperson views get the view-only panel, then no
        /// project gives watch and delete, then an archived project gives a rename variant, then
        /// customers, then non-PDF files, then signing status. Example: a non-customer on an
        /// archived project with a completed file gets watchTrailAndRenamePanel.
        /// </summary>
        private void HandleMenuPanel()
        {
            if (!AppManager.instance.isDesktop)
            {
                if (AppStateMachine.Instance.GetCurrentState() == AppStateMachine.Instance.salespersonCustomerFilesState)
                {
                    _panelToActivate = watchOnlyPanel;
                    return;
                }
            }

            if (AppManager.instance.isDesktop)
            {
                if (DesktopStateMachine.Instance.GetCurrentState() == DesktopStateMachine.Instance.salespersonClientProfileState)
                {
                    _panelToActivate = watchOnlyPanel;
                    return;
                }
            }

            if (_data.Project == null)
            {
                _panelToActivate = watchAndDeletePanel;
                return;
            }

            if (_data.Project.IsArchived)
            {
                _panelToActivate = _data.SharedFile.Status == SharedFile.BoldSignStatus.Completed
                    ? watchTrailAndRenamePanel
                    : watchAndRenamePanel;

                return;
            }

            if (_currentUser.UserType == User.UserTypes.Customer)
            {
                HandleCustomerMenuPanel();
                return;
            }

            if (!_data.SharedFile.GenericFile.FileExtension.Contains(".pdf"))
            {
                _panelToActivate = watchAndDeletePanel;
                return;
            }

            // Statuses that allow sending a new request get the request panel. A status value not
            // listed here throws.
            switch (_data.SharedFile.Status)
            {
                case SharedFile.BoldSignStatus.None:
                case SharedFile.BoldSignStatus.Declined:
                case SharedFile.BoldSignStatus.Expired:
                case SharedFile.BoldSignStatus.Revoked:
                case SharedFile.BoldSignStatus.Draft:
                case SharedFile.BoldSignStatus.Scheduled:
                    _panelToActivate = requestSignaturePanel;
                    break;

                case SharedFile.BoldSignStatus.InProgress:
                    HandleInProgressPanel();
                    break;

                case SharedFile.BoldSignStatus.Completed:
                    _panelToActivate = watchTrailAndDeletePanel;
                    break;

                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// For customers, an editable project gives a delete variant and a non-editable one gives a
        /// rename variant; a completed file adds the audit trail.
        /// </summary>
        private void HandleCustomerMenuPanel()
        {
            if (_data.SharedFile.Status != SharedFile.BoldSignStatus.Completed)
            {
                _panelToActivate = _data.Project.IsEditable
                    ? watchAndDeletePanel
                    : watchAndRenamePanel;

                return;
            }

            _panelToActivate = _data.Project.IsEditable
                ? watchTrailAndDeletePanel
                : watchTrailAndRenamePanel;
        }

        /// <summary>
        /// Only the user who requested an in-progress signature gets the revoke panel. Everyone
        /// else gets watch and delete, including when no requester is recorded.
        /// </summary>
        private void HandleInProgressPanel()
        {
            if (string.IsNullOrWhiteSpace(_data.SharedFile.SignatureRequesterEmail)
                || !_data.SharedFile.SignatureRequesterEmail.Equals(_currentUser.Email))
            {
                _panelToActivate = watchAndDeletePanel;
                return;
            }

            _panelToActivate = revokeSignaturePanel;
        }

        /// <summary>
        /// On desktop the label is first placed at 16 for a badge row and moved to 25 only for
        /// None. A status not listed here leaves every badge hidden.
        /// </summary>
        private void HandleStatus()
        {
            if (AppManager.instance.isDesktop)
            {
                SetTopOffset((RectTransform)fileName.transform, _lableOffsetWithStatus);
            }

            switch (_data.SharedFile.Status)
            {
                case SharedFile.BoldSignStatus.None:
                    if (AppManager.instance.isDesktop)
                    {
                        SetTopOffset((RectTransform)fileName.transform, _lableOffsetNoStatus);
                    }

                    break;

                case SharedFile.BoldSignStatus.InProgress:
                    HandleInProgressStatus();
                    break;

                case SharedFile.BoldSignStatus.Completed:
                    fullySigned.SetActive(true);
                    break;

                case SharedFile.BoldSignStatus.Declined:
                    signatureRefused.SetActive(true);
                    break;

                case SharedFile.BoldSignStatus.Expired:
                    linkExpired.SetActive(true);
                    break;

                case SharedFile.BoldSignStatus.Revoked:
                    cancelledBySender.SetActive(true);
                    break;

                case SharedFile.BoldSignStatus.Draft:
                    draft.SetActive(true);
                    break;

                case SharedFile.BoldSignStatus.Scheduled:
                    scheduled.SetActive(true);
                    break;
            }
        }

        /// <summary>
        /// Signers pairs an email with a status string. If the current user is "Pending", the
        /// waiting-for-me badge and sign button show. Otherwise pending signers are counted: more
        /// than one shows waitingForOtherSignature, and one or zero shows
        /// waitingForOtherSignatures.
        /// </summary>
        private void HandleInProgressStatus()
        {
            if (_data.SharedFile.Signers.TryGetValue(_currentUser.Email, out string status)
                && status.Equals("Pending"))
            {
                waitingForMySignature.SetActive(true);
                signButton.gameObject.SetActive(true);
                return;
            }

            if (_data.SharedFile.Signers.Count(x => x.Value.Equals("Pending")) > 1)
            {
                waitingForOtherSignature.SetActive(true);
                return;
            }

            waitingForOtherSignatures.SetActive(true);
        }

        /// <summary>
        /// Lowercases the extension and compares it with "." plus each name of the
        /// ViewerSupportedFileExtensions enum. Because only the extension is lowercased, an enum
        /// name with capitals can never match. Null or empty input returns false.
        /// </summary>
        private bool IsFileExtensionSupportedForViewing(string fileExtension)
        {
            if (string.IsNullOrEmpty(fileExtension))
            {
                return false;
            }

            string[] supportedFileExtensions = System.Enum.GetNames(typeof(ViewerSupportedFileExtensions));

            foreach (string supportedExtension in supportedFileExtensions)
            {
                if (fileExtension.ToLower() == "." + supportedExtension)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// On mobile, in the customer files state with a project, the warning also names the
        /// project. The mobile popup takes title and text as one string, while desktop takes them
        /// separately. Both popups send confirm to OnDeleteConfirm and cancel to CloseDotMenu.
        /// </summary>
        private void OnDelete()
        {
            CloseDotMenu();

            string warningText = "Are you sure that you want to delete this file?";
            if (!AppManager.instance.isDesktop)
            {
                State currentState = AppStateMachine.Instance.GetCurrentState();
                if (_data.Project != null && currentState == AppStateMachine.Instance.customerFilesState)
                {
                    warningText = $"This will remove the file from your account and from <b>{_data.Project.Name}</b> project." +
                                  " This action cannot be undone.";
                }

                AppStateMachine.Instance.Popup_ConfirmationPopup_Title_ColorsReverted.Display(true, false,
                    "Cancel", "Delete", $"<b>Delete file?</b>\n{warningText}", CloseDotMenu, OnDeleteConfirm, true);

                return;
            }

            DesktopStateMachine.Instance.Popup_ConfirmationPopup_Title_ColorsReverted.Display(true, false,
                "Cancel", "Delete", "Delete file?", warningText, CloseDotMenu, OnDeleteConfirm, true);
        }

        /// <summary>
        /// An in-progress file with a requester is revoked first and deleted in the revoke
        /// callback; any other file is deleted right away.
        /// </summary>
        private void OnDeleteConfirm()
        {
            CloseDotMenu();

            if (_data.SharedFile.Status == SharedFile.BoldSignStatus.InProgress
                && !string.IsNullOrWhiteSpace(_data.SharedFile.SignatureRequesterEmail))
            {
                StartCoroutine(BoldSignManager.instance.RevokeDocument(_data.SharedFile.BoldSignDocumentId, string.Empty,
                    _data.SharedFile.SignatureRequesterEmail, DeleteFile, null, true));
            }
            else
            {
                DeleteFile();
            }
        }

        /// <summary>
        /// Deletion sets IsArchived and saves the file; _onDelete hands the data to the owner only
        /// after the save succeeds, and no error handler is passed.
        /// </summary>
        private void DeleteFile()
        {
            CloseDotMenu();

            _data.SharedFile.IsArchived = true;

            _data.SharedFile.AddOrUpdateDb(() =>
            {
                AppManager.SetLoadingScreen(false);

                _onDelete?.Invoke(_data);
            }, null, null);
        }

        /// <summary>
        /// A missing extension shows an error and stops. Otherwise dispatch is case-insensitive:
        /// .jpg, .jpeg and .png open the image viewer, .pdf opens the PDF viewer, and any other
        /// extension shows an error.
        /// </summary>
        private void ViewFile()
        {
            if (string.IsNullOrEmpty(_data.SharedFile.GenericFile.FileExtension))
            {
                ErrorMessagePopup errorPopup = AppManager.instance.isDesktop
                    ? DesktopStateMachine.Instance.Popup_ErrorMessagePopup
                    : AppStateMachine.Instance.Popup_ErrorMessagePopup;

                errorPopup.Display("File extension could not be found", 3f);
                return;
            }

            if (!IsFileExtensionSupportedForViewing(_data.SharedFile.GenericFile.FileExtension))
            {
                ErrorMessagePopup errorPopup = AppManager.instance.isDesktop
                    ? DesktopStateMachine.Instance.Popup_ErrorMessagePopup
                    : AppStateMachine.Instance.Popup_ErrorMessagePopup;

                errorPopup.Display("This file extension can not be shown", 3f);
            }

            switch (_data.SharedFile.GenericFile.FileExtension.ToLower())
            {
                case ".jpg":
                case ".jpeg":
                case ".png":
                    ViewImage(_data.SharedFile);
                    break;

                case ".pdf":
                    ViewPdf(_data.SharedFile);
                    break;

                default:
                    {
                        CloseDotMenu();

                        ErrorMessagePopup errorPopup = AppManager.instance.isDesktop
                            ? DesktopStateMachine.Instance.Popup_ErrorMessagePopup
                            : AppStateMachine.Instance.Popup_ErrorMessagePopup;

                        errorPopup.Display($"Extension {_data.SharedFile.GenericFile.FileExtension} is not supported for viewing", 3f);
                        break;
                    }
            }
        }

        /// <summary>
        /// Downloads the file, then opens the image popup on the local path and hides the loading
        /// screen.
        /// </summary>
        private void ViewImage(SharedFile sharedFile)
        {
            CloseDotMenu();

            StorageManager manager = AppManager.instance.isDesktop
                ? DesktopStateMachine.Instance.StorageManager
                : AppStateMachine.Instance.StorageManager;

            manager.StartCoroutine(manager.Download(sharedFile.GenericFile.GetFirebaseStoragePath(),
                sharedFile.GenericFile.GetLocalStoragePath(), sharedFile.GenericFile.FileDisplayName,
                filePath =>
                {
                    ViewerImagePopup imagePopup = AppManager.instance.isDesktop
                        ? DesktopStateMachine.Instance.Popup_ViewerImage
                        : AppStateMachine.Instance.Popup_ViewerImage;

                    imagePopup.Display(filePath);
                    AppManager.SetLoadingScreen(false);
                }, null, null, true, true));
        }

        /// <summary>
        /// Downloads the file, then opens the PDF popup on the local path, titled with the display
        /// name, and hides the loading screen.
        /// </summary>
        private void ViewPdf(SharedFile sharedFile)
        {
            CloseDotMenu();

            StorageManager manager = AppManager.instance.isDesktop
                ? DesktopStateMachine.Instance.StorageManager
                : AppStateMachine.Instance.StorageManager;

            manager.StartCoroutine(manager.Download(sharedFile.GenericFile.GetFirebaseStoragePath(),
                sharedFile.GenericFile.GetLocalStoragePath(), sharedFile.GenericFile.FileDisplayName,
                filePath =>
                {
                    ViewerPdfPopup pdfPopup = AppManager.instance.isDesktop
                        ? DesktopStateMachine.Instance.Popup_ViewerPdf
                        : AppStateMachine.Instance.Popup_ViewerPdf;

                    pdfPopup.Display(filePath, null, sharedFile.GenericFile.FileDisplayName);
                    AppManager.SetLoadingScreen(false);
                }, null, null, true, true));
        }

        /// <summary>
        /// Clicks inside the open panel are left for its buttons, and clicks on the dot toggle are
        /// left for the toggle itself, so it does not close and then reopen. Any other position
        /// closes the menu.
        /// </summary>
        private void OnClick(InputAction.CallbackContext context)
        {
            Vector2 pos = Pointer.current.position.ReadValue();

            if (RectTransformUtility.RectangleContainsScreenPoint(_panelToActivate, pos))
            {
                return;
            }

            if (RectTransformUtility.RectangleContainsScreenPoint(
                    dotMenuButton.gameObject.transform as RectTransform, pos))
            {
                return;
            }

            CloseDotMenu();
        }

        /// <summary>
        /// Only y changes: an offset of 16 puts the anchored y at -16 and keeps x.
        /// </summary>
        private void SetTopOffset(RectTransform rt, float topOffset)
        {
            Vector2 pos = rt.anchoredPosition;
            pos.y = -topOffset;
            rt.anchoredPosition = pos;
        }

        #endregion
    }
}
