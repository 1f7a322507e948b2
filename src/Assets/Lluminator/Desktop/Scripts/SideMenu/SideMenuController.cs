/*
 * Drives a desktop side menu: it shows or hides its canvas, keeps one navigation button
 * highlighted, and turns button clicks into state changes on the shared DesktopStateMachine
 * singleton. Each click handler stores its target state change in _pendingStateChange and passes
 * its button to UpdateView. UpdateView either asks for confirmation while the web view is open, or
 * it moves the highlight, closes the listed popups and panels, and then runs the stored change.
 * The company name and logo are fetched through a coroutine on the state machine, and
 * ResetCompanyInfo allows a fresh fetch. Start must run before any click handler or
 * GetCompanyInfo, since they all read _sm.
 */
using System;
using UnityEngine;

namespace Desktop.SideMenu
{
    public class SideMenuController : MonoBehaviour
    {
        [SerializeField] Canvas canvas;
        [SerializeField] TMPro.TextMeshProUGUI companyNameText;
        [SerializeField] App.DownloadImageProgressBar companyLogo;
        
        [SerializeField] SideMenuButton homeButton;
        [SerializeField] SideMenuButton clientsButton;
        [SerializeField] SideMenuButton teamsButton;
        [SerializeField] SideMenuButton projectsButton;
        [SerializeField] SideMenuButton conversationsButton;
        [SerializeField] SideMenuButton settingsButton;
        [SerializeField] TMPro.TextMeshProUGUI versionText;
        /// <summary>
        /// The one button currently marked selected. It is null until the first selection, which is
        /// why it is used with ?. calls.
        /// </summary>
        SideMenuButton _selectedButton;
        
        DesktopStateMachine _sm;
        /// <summary>
        /// This becomes true only when the logo finishes loading, not when company data arrives. A
        /// company with no Icon leaves it false, so every later GetCompanyInfo call fetches again.
        /// </summary>
        bool _isCompanyDataReceived;
        /// <summary>
        /// Holds the state change from the latest click until UpdateView runs it. While the
        /// confirmation popup is waiting, a newer click replaces it, so confirming runs the newest
        /// target.
        /// </summary>
        Action _pendingStateChange;

        public bool IsShown { get; private set; }

        void Awake()
        {
            // Hides the canvas on Awake, so the menu stays hidden until something calls ShowMenu.
            ShowMenu(false);

            // Register buttons
            homeButton.Button.onClick.AddListener(OnHomePressed);
            clientsButton.Button.onClick.AddListener(OnClientsPressed);
            teamsButton.Button.onClick.AddListener(OnTeamPressed);
            projectsButton.Button.onClick.AddListener(OnProjectsPressed);
            conversationsButton.Button.onClick.AddListener(OnConversationsPressed);
            settingsButton.Button.onClick.AddListener(OnSettingsButtonPressed);
        }

        void Start()
        {
            // Assigned in Start, and the click handlers and GetCompanyInfo rely on this reference
            // being set.
            _sm = DesktopStateMachine.Instance;
            versionText.text = "Version " + _sm.version;
        }

        public void ShowMenu(bool show = true)
        {
            IsShown = show;
            canvas.enabled = show;
        }

        /// <summary>
        /// Moves only the highlight; unlike a click, it changes no state and closes no popups.
        /// </summary>
        public void SelectHomeButton()
        {
            if (_selectedButton == homeButton) return;
            
            _selectedButton?.MarkSelected(false);
            homeButton.MarkSelected(true);
            _selectedButton = homeButton;
        }

        public void SelectTeamsButton()
        {
            if (_selectedButton == teamsButton) return;
            
            _selectedButton?.MarkSelected(false);
            teamsButton.MarkSelected(true);
            _selectedButton = teamsButton;
        }

        public void GetCompanyInfo()
        {
            if (_isCompanyDataReceived) return;

            // Get the company from the database.
            var company = new App.Company(_sm.AuthManager.User.CompanyId);
            // The coroutine is started on the state machine's component. Its callback sets the
            // name, then either shows the default icon or starts the icon download.
            _sm.StartCoroutine(company.GetWithTask<App.Company>(company =>
            {
                // Set the company name and logo in the side menu.
                companyNameText.text = company.Name;

                if (company.Icon == null)
                {
                    companyLogo.SetDefaultIcon();
                    return;
                }

                // The loaded texture is ignored; the callback only marks the company data as
                // received.
                companyLogo.SetIcon(
                    company.Icon.GetFirebaseStoragePath(),
                    company.Icon.GetLocalStoragePath(),
                    company.Icon.FileDisplayName,
                    texture => OnCompanyIconSet());
            }));
        }

        public void ResetCompanyInfo()
        {
            companyLogo.ClearIcon();
            _isCompanyDataReceived = false;
        }

        void OnCompanyIconSet()
        {
            _isCompanyDataReceived = true;
        }
        
        void OnHomePressed()
        {
            // Home, Conversations and Settings skip only when their state is already current.
            // Clients, Teams and Projects also require their own button to be highlighted, so a
            // matching state with another button highlighted still reselects and calls ChangeState
            // again.
            if (_sm.GetCurrentState() == _sm.salespersonHomeState)
                return;

            _pendingStateChange = () => _sm.ChangeState(_sm.salespersonHomeState);
            UpdateView(homeButton);
        }

        void OnClientsPressed()
        {
            if (_selectedButton == clientsButton && _sm.GetCurrentState() == _sm.salespersonClientsState)
                return;

            _pendingStateChange = () => _sm.ChangeState(_sm.salespersonClientsState);
            UpdateView(clientsButton);
        }

        void OnTeamPressed()
        {
            if (_selectedButton == teamsButton && _sm.GetCurrentState() == _sm.salespersonTeamState)
                return;

            _pendingStateChange = () => _sm.ChangeState(_sm.salespersonTeamState);
            UpdateView(teamsButton);
        }

        void OnProjectsPressed()
        {
            if (_selectedButton == projectsButton && _sm.GetCurrentState() == _sm.salespersonProjectsState)
                return;

            _pendingStateChange = () => _sm.ChangeState(_sm.salespersonProjectsState);
            UpdateView(projectsButton);
        }

        void OnConversationsPressed()
        {
            if (_sm.GetCurrentState() == _sm.salespersonChatListState)
                return;

            _pendingStateChange = () => _sm.ChangeState(_sm.salespersonChatListState);
            UpdateView(conversationsButton);
        }

        void OnSettingsButtonPressed()
        {
            if (_sm.GetCurrentState() == _sm.salespersonUserSettingsState)
                return;

            _pendingStateChange = () => _sm.ChangeState(_sm.salespersonUserSettingsState);
            UpdateView(settingsButton);
        }

        void UpdateView(SideMenuButton pressedButton)
        {
            // While the web view is open, nothing is selected yet. Choosing "Leave" hides the
            // browser and re-enters UpdateView, which shows this popup again if the web view still
            // reports being shown.
            if (_sm.WebViewManager.isShown)
            {
                _sm.Popup_ConfirmationPopup_Title.Display(
                    false,
                    false,
                    "Leave",
                    "Cancel",
                    "If you leave this page, your progress will be lost",
                    () => OnWebViewClose(pressedButton));
                
                return;
            }
            
            _selectedButton?.MarkSelected(false);
            pressedButton.MarkSelected(true);
            _selectedButton = pressedButton;
            // Popups close before the state change, so the new state starts with none of them
            // open.
            CloseAllPopups();
            // The change is cleared before it is invoked, so it runs at most once, even if
            // invoking it leads back into UpdateView.
            var stateChange = _pendingStateChange;
            _pendingStateChange = null;
            stateChange?.Invoke();
        }

        void OnWebViewClose(SideMenuButton pressedButton)
        {
            _sm.WebViewManager.HideBrowser();
            
            UpdateView(pressedButton);
        }

        /// <summary>
        /// Closes or force-hides every listed popup and panel on the state machine, whether it is
        /// open or not.
        /// </summary>
        void CloseAllPopups()
        {
            _sm.Popup_ConfirmationPopup_Title.Close();
            _sm.Popup_ConfirmationPopup_TitleSubtitle.Close();
            _sm.Popup_ViewerPdf.ForceHide();
            _sm.Popup_ConfirmationPopup_Title_ColorsReverted.Close();
            _sm.Popup_ConfirmationPopup_TitleInput.Close();
            _sm.Popup_ConfirmationPopup_TitleSubtitleDatetime.Close();
            _sm.Popup_ConfirmationPopup_SharedFile.Close();
            _sm.Popup_ViewerImage.ForceHide();
            _sm.Popup_ViewerPdf.ForceHide();
            _sm.GotIt_Popup.ForceHide();
            _sm.Popup_ConfirmationPopup_Title.Close();
            _sm.ChangeUserInformationPanel.Close();
            _sm.ChangeUserPasswordPanel.Close();
            _sm.ChangeEmailPanel.Close();
            _sm.ChangePhoneNumberPanel.Close();
            _sm.Popup_ConfirmationPopup_TitleTimeslot.Close();
            _sm.SalespersonViewsAdminProductMeasurement_Popup.Close();
            _sm.SalespersonViewsAdminProductModels_Panel.ForceClose();
            _sm.salespersonSendQuoteState.ForceClose();
            _sm.YoutubeEmbedLink_Popup.ForceHide();
            _sm.SelectPrefferedProjectModelPanel.Close();
            _sm.SelectProjectGroupCallParticipantsPanel.Close();
            _sm.AR_Popup_MeasurementDescription.Close();
            _sm.ProjectInfoPanel.Close();
            _sm.ProjectInviteContributorPanel.Close();
            _sm.deleteDownloadViewPopup.Close();
            _sm.PhotoInfoPanel.Close();
            _sm.FileInfoPanel.Close();
            _sm.ProjectRequestToSignPanel.Close();
            _sm.CheckEmailPopup.ForceHide();
            _sm.Popup_ConfirmationPopup_AudioRecording.Close();
        }
    }
}
