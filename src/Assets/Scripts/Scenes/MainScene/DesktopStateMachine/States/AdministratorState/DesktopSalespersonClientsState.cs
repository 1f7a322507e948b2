using System.Collections.Generic;
using DG.Tweening;
using Newtonsoft.Json;
using UnityEngine;
using Aldalix;
using App;

namespace Desktop
{
    public class DesktopSalespersonClientsState : Aldalix.FiniteStateMachine.State
    {
        #region Fields
        
        /// <summary>
        /// Reference to the state machine that controls this application
        /// </summary>
        private DesktopStateMachine _sm;

        /// <summary>
        /// True if this state was reached from the admin panel, false if from the client state
        /// </summary>
        private bool _enteredFromAdminPanel;

        /// <summary>
        /// The list of customers loaded from the database
        /// </summary>
        private List<App.User> _customers = new List<App.User>();
        
        /// <summary>
        /// Filters applied to showing customers, spot 0 = show not archived customers; spot 1 = show archived customers
        /// </summary>
        private readonly bool[] _appliedFilters = {true, false};

        /// <summary>
        /// Pixel distance to shift the view by when the back button is beind shown
        /// </summary>
        private float _buttonHeight = 46f;
        
        #endregion

        #region Constructors
        
        public DesktopSalespersonClientsState(DesktopStateMachine stateMachine) : base(nameof(DesktopSalespersonClientsState), stateMachine)
        {
            _sm = stateMachine;
        }

        #endregion

        #region Public Methods

        public override void Enter()
        {
            base.Enter();

            App.AppManager.SetLoadingScreen(true);

            _enteredFromAdminPanel = parameters != null && parameters.Length >= 1 && parameters[0] != null && (bool) parameters[0];
            
            _sm.SalespersonViewsClients_Canvas.enabled = true;
            _sm.SalespersonViewsClients_Button_InviteClients.onClick.AddListener(OnButtonInviteClientsClicked);
            _sm.SalespersonViewsClients_Button_NoClientsInviteButton.onClick.AddListener(OnButtonInviteClientsClicked);
            _sm.SalespersonViewsClients_Button_Invitations.onClick.AddListener(OnButtonInvitationsClicked);
            
            _sm.CustomersListScroller_Scroller_Controller.transform.parent.gameObject.SetActive(true);
            
            _sm.SalespersonViewsClients_Toggle_ActiveClients.onValueChanged.AddListener(OnToggleValueChanged);
            _sm.SalespersonViewsClients_Toggle_ArchivedClients.onValueChanged.AddListener(OnToggleValueChanged);
            
            _sm.CustomersListScroller_Scroller_Controller.SetList(null, false);
            _sm.SalespersonViewsClients_GameObject_NoClientsPanel.SetActive(false);
            _sm.SalespersonViewsClients_GameObject_NoClientsSubtitle.SetActive(!_enteredFromAdminPanel);
            _sm.SalespersonViewsClients_GameObject_NoResultsPanel.SetActive(false);

            if (_enteredFromAdminPanel)
            {
                ShowBackButton(true);
            }

            _sm.SalespersonViewsClients_Button_BackToAdmin.onClick.AddListener(BackToAdminPanel);
            
            UpdateCustomerList();
        }

        public override void Exit()
        {
            UniTaskUtility.StopRun(_sm);
            base.Exit();
            
            _sm.SalespersonViewsClients_Canvas.enabled = false;
            _sm.SalespersonViewsClients_Button_InviteClients.onClick.RemoveListener(OnButtonInviteClientsClicked);
            _sm.SalespersonViewsClients_Button_NoClientsInviteButton.onClick.RemoveListener(OnButtonInviteClientsClicked);
            _sm.SalespersonViewsClients_Button_Invitations.onClick.RemoveListener(OnButtonInvitationsClicked);
            
            _sm.CustomersListScroller_Scroller_Controller.SetList(null, false);
            _sm.CustomersListScroller_Scroller_Controller.transform.parent.gameObject.SetActive(false);
            
            _sm.SalespersonViewsClients_Toggle_ActiveClients.onValueChanged.RemoveListener(OnToggleValueChanged);
            _sm.SalespersonViewsClients_Toggle_ArchivedClients.onValueChanged.RemoveListener(OnToggleValueChanged);

            // Close related panels if any is opened
            CloseRelatedPanels();

            if (_enteredFromAdminPanel)
            {
                ShowBackButton(false);
            }

            _sm.SalespersonViewsClients_Button_BackToAdmin.onClick.RemoveListener(BackToAdminPanel);
            
            _sm.SalespersonViewsClients_GameObject_NoClientsPanel.SetActive(false);
            _sm.SalespersonViewsClients_GameObject_NoResultsPanel.SetActive(false);
        }

        public override bool Validate()
        {
            return true;
        }
        
        public override void Clear()
        {
            base.Clear();
            
            _customers.Clear();
        }

        #endregion

        #region Private Methods
        
        /// <summary>
        /// Loads the list of customers from the database and updates client panels
        /// </summary>
        private void UpdateCustomerList()
        {
            App.User customersListGetter = new App.User();

            // Dictionary of filters to optimize downloading from the database
            Dictionary<string, string> condition = _enteredFromAdminPanel ? 
                new Dictionary<string, string> {{"CompanyId", _sm.AuthManager.User.CompanyId},
                    {"UserType", System.Enum.GetName(typeof(App.User.UserTypes), App.User.UserTypes.Customer)}} :
                new Dictionary<string, string>
                {
                    {"CompanyId", _sm.AuthManager.User.CompanyId},
                    {"UserType", System.Enum.GetName(typeof(App.User.UserTypes), App.User.UserTypes.Customer)},
                    {"AssociatedUserId", _sm.AuthManager.User.Id}
                };
            
            _sm.StartCoroutine(customersListGetter.GetAllWithTask<App.User>(customers =>
            {
                if (customers.Count < 1)
                {
                    _sm.SalespersonViewsClients_GameObject_NoResultsPanel.SetActive(false);
                    _sm.SalespersonViewsClients_GameObject_NoClientsPanel.SetActive(true);
                    _sm.CustomersListScroller_Scroller_Controller.SetList(_customers, _enteredFromAdminPanel);
                    App.AppManager.SetLoadingScreen(false);
                    return;
                }
                
                _customers = GetFilteredList(customers);
                
                _sm.CustomersListScroller_Scroller_Controller.SetList(_customers, _enteredFromAdminPanel);
                _sm.SalespersonViewsClients_GameObject_NoResultsPanel.SetActive(_customers == null || _customers.Count < 1);

                App.AppManager.SetLoadingScreen(false);
            }, error =>
            {
                UniTaskUtility.StopRun(_sm);
                _sm.Back();
            }, condition, queried: true));
        }

        /// <summary>
        /// Gets the list of users filtered according to the selected filters
        /// </summary>
        private List<App.User> GetFilteredList(List<App.User> userList)
        {
            _sm.SalespersonViewsClients_GameObject_NoResultsPanel.SetActive(false);
            
            if (_sm.SalespersonViewsClients_Toggle_ActiveClients.isOn && _sm.SalespersonViewsClients_Toggle_ArchivedClients.isOn)
                return userList;
            if (!_sm.SalespersonViewsClients_Toggle_ActiveClients.isOn && !_sm.SalespersonViewsClients_Toggle_ArchivedClients.isOn)
                return new List<App.User>();
            if (!_sm.SalespersonViewsClients_Toggle_ActiveClients.isOn)
                return GetArchivedList(userList, true);
            
            return GetArchivedList(userList, false);
        }

        /// <summary>
        /// Creates a filtered list according to the user's archived state
        /// </summary>
        private List<App.User> GetArchivedList(List<App.User> userList, bool isArchived)
        {
            List<App.User> users = new List<App.User>();

            foreach (App.User user in userList)
            {
                if (user.IsArchived == isArchived)
                {
                    users.Add(user);
                }
            }

            return users;
        }

        /// <summary>
        /// Event triggered when the Invite Clients button is pressed
        /// </summary>
        private void OnButtonInviteClientsClicked()
        {
            _sm.salespersonInviteClientState.Open();
        }
        
        /// <summary>
        /// Event triggered when the Invitation button is pressed
        /// </summary>
        private void OnButtonInvitationsClicked()
        {
            _sm.ChangeState(_sm.salespersonInvitationsState,
                _sm.AuthManager.User.Id, App.User.UserTypes.Customer);
        }

        /// <summary>
        /// Event triggered when fitler toggles are changed
        /// </summary>
        private void OnToggleValueChanged(bool isOn)
        {
            _appliedFilters[0] = _sm.SalespersonViewsClients_Toggle_ActiveClients.isOn;
            _appliedFilters[1] = _sm.SalespersonViewsClients_Toggle_ArchivedClients.isOn;

            UpdateCustomerList();
        }
        
        /// <summary>
        /// Closes the panels that were opened from this state
        /// </summary>
        private void CloseRelatedPanels()
        {
            _sm.salespersonInviteClientState.Close();
        }

        /// <summary>
        /// Shows or hides a back button
        /// </summary>
        private void ShowBackButton(bool show)
        {
            float verticalShift = show ? -_buttonHeight : _buttonHeight;
            
            // Show or hide the back button
            _sm.SalespersonViewsClients_Button_BackToAdmin.gameObject.SetActive(show);
            
            // Shift all elements that need to be shifted down/up
            foreach (RectTransform element in _sm.SalespersonViewsClients_Rect_MovableElements)
            {
                Vector2 pos = element.anchoredPosition;
                pos.y += verticalShift;
                element.anchoredPosition = pos;
            }
            
            // Update content rect to fit shifted elements
            Vector2 offsetMax = _sm.SalespersonViewsClients_Rect_ContentRect.offsetMax;
            offsetMax.y += verticalShift;
            _sm.SalespersonViewsClients_Rect_ContentRect.offsetMax = offsetMax;
        }
        
        /// <summary>
        /// Loads the previous state - presumably Admin panel state
        /// </summary>
        private void BackToAdminPanel()
        {
            _sm.Back();
        }
        
        #endregion
    }
}
