/*
 * Chat screen for a salesperson talking with another user, either a customer or a fellow
 * salesperson. Enter reads the partner's id and an optional show-back flag from the state
 * parameters, fills the sender and receiver details, hooks listeners and starts loading the
 * partner as a User. A successful load runs Display, which opens the chat system with those ids,
 * while a missing partner shows an error and goes back. The loading screen raised in Enter is
 * cleared when the chat system reports it has loaded, or on the paths where no partner is
 * available.
 */
using UnityEngine;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace App
{
    public class SalespersonChatState : ChatState
    {
        AppStateMachine _sm; //state machine is mainly used to reference the script that stores all the screens. ie. our app state machine

        private User chatPartner;
        private string chatPartnerId;

        public SalespersonChatState(AppStateMachine stateMachine) : base("SalespersonChatState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            AppManager.SetLoadingScreen(true);

            chatPartnerId = parameters[0].ToString();
            // The second parameter is optional: with only the id given the back button is shown,
            // and with two parameters the second is cast to bool and decides it.
            ShowBackButton = parameters.Length >= 2 ? (bool)parameters[1] : true;

            _sm.SalespersonViewsChat_ChatSystem.Hide();

            SenderId = _sm.AuthManager.User.Id;
            ReceiverId = chatPartnerId;
            CompanyId = _sm.AuthManager.User.CompanyId;
            SenderFirstName = _sm.AuthManager.User.FirstName;
            SenderLastName = _sm.AuthManager.User.LastName;

            _sm.SalespersonViewsChat_ChatSystem.OnChatSystemLoaded.AddListener(OnChatSystemLoaded);
            // The input field height offset object is kept inactive while the chat loads and is
            // reactivated in OnChatSystemLoaded.
            _sm.SalespersonViewsChat_ChatSystem.MessagesInputFieldHeightOffset.gameObject.SetActive(false);
            _sm.SalespersonViewsChat_Canvas.enabled = true;

            _sm.SalespersonViewsChat_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsChat_CustomerProfile.onClick.AddListener(OnCustomerProfileButtonClicked);
            _sm.SalespersonViewsChat_Button_Back.gameObject.SetActive(ShowBackButton);

            _sm.SalespersonViewsChat_MenuToggle.onValueChanged.AddListener(OnMenuClicked);
            // The menu toggle is reset to off on every entry, and OnMenuClicked mirrors the toggle
            // onto the menu panel's active state.
            _sm.SalespersonViewsChat_MenuToggle.isOn = false;

            chatPartner = new User(chatPartnerId);
            _sm.StartCoroutine(chatPartner.GetWithTask<User>(OnGetCustomerSuccess, OnGetCustomerFailure));
        }

        public override void UpdateLogic()
        {
            base.UpdateLogic();
        }

        public override void Exit()
        {
            UniTaskUtility.StopRun(_sm);

            base.Exit();

            _sm.SalespersonViewsChat_Canvas.enabled = false;

            _sm.SalespersonViewsChat_ChatSystem.Hide();

            _sm.SalespersonViewsChat_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsChat_CustomerProfile.onClick.RemoveListener(OnCustomerProfileButtonClicked);

            _sm.SalespersonViewsChat_ChatSystem.OnChatSystemLoaded.RemoveListener(OnChatSystemLoaded);
            _sm.SalespersonViewsChat_MenuToggle.onValueChanged.RemoveListener(OnMenuClicked);
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Display()
        {
            base.Display();

            // With a partner, the chat system is shown and OnChatSystemLoaded later clears the
            // loading screen; without one, the chat stays hidden and the loading screen is cleared
            // here.
            if (chatPartner != null)
                _sm.SalespersonViewsChat_ChatSystem.Display(_sm, SenderId, ReceiverId, CompanyId, SenderFirstName, SenderLastName);
            else
            {
                _sm.SalespersonViewsChat_ChatSystem.Hide();
                AppManager.SetLoadingScreen(false);
            }
            _sm.SalespersonViewsChat_CustomerName.text = chatPartner != null ? chatPartner.FullName : "";
        }

        public override void Clear()
        {
            base.Clear();
            chatPartner = null;
        }

        private void OnCustomerProfileButtonClicked()
        {
            // Opens the partner's profile state with their id: salespeople go to the team member
            // profile, customers go to the client profile, and any other user type does nothing.
            switch (chatPartner.UserType)
            {
                case User.UserTypes.Salesperson: _sm.ChangeState(_sm.salespersonAdminTeamMembersProfileState, chatPartner.Id); break;
                case User.UserTypes.Customer: _sm.ChangeState(_sm.salespersonClientProfileState, chatPartner.Id); break;
            }
        }

        public void OnGetCustomerSuccess(User customer)
        {
            this.chatPartner = customer;
            // A null result means no user was found for the id; the error popup names that id and
            // the screen returns to the previous state.
            if (customer != null)
                Display();
            else
            {
                _sm.Popup_ErrorMessagePopup.Display($"Could not find the customer with id: {chatPartnerId}");
                _sm.Back();
                AppManager.SetLoadingScreen(false);
            }
        }

        public void OnGetCustomerFailure(string error)
        {
            _sm.Back();
        }
        private void OnChatSystemLoaded()
        {
            _sm.SalespersonViewsChat_ChatSystem.MessagesInputFieldHeightOffset.gameObject.SetActive(true);
            AppManager.SetLoadingScreen(false);
        }

        private void OnMenuClicked(bool isOn)
        {
            _sm.SalespersonViewsChat_MenuPanel.SetActive(isOn);
        }
    }
}
