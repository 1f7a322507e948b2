/*
 * Shows a one-to-one chat between the signed-in user and a partner whose id arrives as the first
 * state parameter. Enter turns on the loading screen, wires the button and chat-loaded listeners,
 * and starts a coroutine that fetches the partner. Exit removes those same listeners. The fetch
 * result lands in OnGetCustomerSuccess or OnGetCustomerFailure, which either call Display or step
 * back. Display picks the team or client panel from the partner's user type and hands the sender,
 * receiver and company ids to the chat system, whose loaded event hides the loading screen.
 */
using App;
using Aldalix.FiniteStateMachine;
using UnityEngine;
using UnityEngine.UI;
using Aldalix;

namespace Desktop
{
    public class DesktopChatState : State
    {
        private App.User chatPartner;
        private string chatPartnerId;
		protected string senderId;
        protected string receiverId;
		protected string companyId;
		protected string senderFirstName;
		protected string senderLastName;
        private DesktopStateMachine _sm;
        protected bool showBackButton;

        public DesktopChatState(DesktopStateMachine stateMachine) : base("DesktopChatState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            App.AppManager.SetLoadingScreen(true);
            _sm.SideMenu.ShowMenu(true);
            _sm.FirebaseCloudMessagingManager.UpdateBadge();
            
            //Parameters
            chatPartnerId = parameters[0].ToString();
            // The optional second parameter controls the back button, which stays visible when it
            // is absent; the cast throws if that parameter is not a bool.
            showBackButton = (parameters.Length >= 2) ? (bool)parameters[1] : true;
            //Chat system parameters
            senderId = _sm.AuthManager.User.Id;
            receiverId = chatPartnerId;
            companyId = _sm.AuthManager.User.CompanyId;
            senderFirstName = _sm.AuthManager.User.FirstName;
            senderLastName = _sm.AuthManager.User.LastName;

            // Each listener added here is removed in Exit; without that, re-entering the state
            // would stack duplicate handlers.
            _sm.SalespersonViewsChat_ChatSystem.onChatSystemLoaded.AddListener(OnChatSystemLoaded);
            _sm.SalespersonViewsChat_Canvas.enabled = true;
            _sm.SalespersonViewsChat_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsChat_CustomerProfile.onClick.AddListener(OnCustomerProfileButtonClicked);
            _sm.SalespersonViewsChat_Button_Back.gameObject.SetActive(showBackButton);

            chatPartner = new User(chatPartnerId);
            // The partner starts as a placeholder built from the id alone, and the fetched user
            // replaces it in OnGetCustomerSuccess.
            _sm.StartCoroutine(chatPartner.GetWithTask<User>(OnGetCustomerSuccess, OnGetCustomerFailure, false, false, true, 3));
        }

        public override void Exit()
        {
            base.Exit();
            _sm.SalespersonViewsChat_ChatSystem.Hide();
            _sm.SalespersonViewsChat_Canvas.enabled = false;
            _sm.SalespersonViewsChat_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsChat_CustomerProfile.onClick.RemoveListener(OnCustomerProfileButtonClicked);
            _sm.SalespersonViewsChat_ChatSystem.onChatSystemLoaded.RemoveListener(OnChatSystemLoaded);
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Display()
        {
            base.Display();
            // This is null after Clear or when the fetch returned no user. A partner whose type is
            // neither salesperson nor customer hides both panels but still shows the chat.
            if(chatPartner != null)
            {
                _sm.SalespersonViewsChat_TeamPanel.SetActive(chatPartner.UserType == User.UserTypes.Salesperson);
                _sm.SalespersonViewsChat_ClientPanel.SetActive(chatPartner.UserType == User.UserTypes.Customer);
                _sm.SalespersonViewsChat_ChatSystem.Display(_sm, senderId, receiverId, companyId, senderFirstName, senderLastName);
            }
            else
            {
                _sm.SalespersonViewsChat_ChatSystem.Hide();
                _sm.SalespersonViewsChat_TeamPanel.SetActive(false);
                _sm.SalespersonViewsChat_ClientPanel.SetActive(false);
            }
            _sm.SalespersonViewsChat_CustomerName.text = (chatPartner != null) ? chatPartner.FullNameOrEmail : "";
        }

        public override void Clear()
        {
            base.Clear();
            chatPartner = null;
        }
        private void OnCustomerProfileButtonClicked()
        {
            // Any other user type matches no case, so the click changes no state.
            switch (chatPartner.UserType)
            {
                case User.UserTypes.Salesperson:
                    {
                        _sm.ChangeState(_sm.salespersonAdminTeamMembersProfileState, chatPartner.Id);
                        break;
                    }
                case User.UserTypes.Customer:
                    {
                        _sm.ChangeState(_sm.salespersonClientProfileState, chatPartner.Id);
                    break;
                }
            }
        }

        public void OnGetCustomerSuccess(User customer)
        {
            chatPartner = customer;
            // A null customer counts as not found: an error popup is shown and the state machine
            // steps back.
            if (customer != null)
            {
                Display();
            }
            else
            {
                _sm.Popup_ErrorMessagePopup.Display("Could not find the customer with id: " + chatPartnerId, 3);
                _sm.Back();
                App.AppManager.SetLoadingScreen(false);
            }
        }
        
        public void OnGetCustomerFailure(string error)
        {
            App.AppManager.SetLoadingScreen(false);
            _sm.Back();
        }
        
        /// <summary>
        /// On the success path, only this event hides the loading screen, so the screen stays up
        /// until the chat system reports it has loaded.
        /// </summary>
        private void OnChatSystemLoaded()
        {
            App.AppManager.SetLoadingScreen(false);
        }
        
        private void OnButtonBackClicked()
        {
            _sm.Back();
        }
    }
}
