/*
 * Shows the customer's chat with their associated user, whom the rest of the screen treats as the
 * salesperson. Enter copies the signed-in user's ids and names into the inherited chat fields,
 * hides the chat widget, wires the screen's controls and then fetches the associated user. Only
 * after that fetch returns a user does Display set the title and start the chat system. The
 * loading screen raised in Enter is lowered by the chat system's loaded event, and Exit removes
 * each listener Enter added.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using HttpsCallableResult = Firebase.Functions.HttpsCallableResult;

namespace App
{
    public class CustomerChatState : ChatState
    {
        private AppStateMachine _sm;
        /// <summary>
        /// Set by the fetch started in Enter, then read by the title in Display and by the profile
        /// button.
        /// </summary>
        private User salesperson;

        public CustomerChatState(AppStateMachine stateMachine) : base("CustomerChatState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            AppManager.SetLoadingScreen(true);

            // The chat runs from the signed-in user to their associated user within the user's
            // company, and Display passes these values on to the chat system.
            SenderId = _sm.AuthManager.User.Id;
            ReceiverId = _sm.AuthManager.User.AssociatedUserId;
            CompanyId = _sm.AuthManager.User.CompanyId;
            SenderFirstName = _sm.AuthManager.User.FirstName;
            SenderLastName = _sm.AuthManager.User.LastName;
            // With no parameters the back button shows. When a parameter is passed, its first
            // entry must be a bool, because it is cast directly.
            ShowBackButton = parameters.Length >= 1 ? (bool)parameters[0] : true;

            // Kept hidden until the salesperson has loaded and Display starts the chat.
            _sm.CustomerViewsChat_ChatSystem.Hide();
            
            _sm.CustomerViewsChat_Canvas.enabled = true;

            _sm.CustomerViewsChat_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.CustomerViewsChat_ChatSystem.OnChatSystemLoaded.AddListener(OnChatSystemLoaded);
            _sm.CustomerViewsChat_Button_Back.gameObject.SetActive(ShowBackButton);
            _sm.CustomerViewsChat_MenuToggle.onValueChanged.AddListener(OnMenuToggleClicked);
            _sm.CustomerViewsChat_ProfileButton.onClick.AddListener(OnProfileClicked);

            // Set after the listener is attached, so if the toggle was left on, this change also
            // hides the menu panel.
            _sm.CustomerViewsChat_MenuToggle.isOn = false;

            User user = new User(_sm.AuthManager.User.AssociatedUserId);
            // A null result is handled like a failure: a 3-second error popup and a return to the
            // previous state. The error callback also goes back, but without a popup.
            _sm.StartCoroutine(user.GetWithTask((User user) =>
            {
                salesperson = user;
                if(salesperson == null)
                {
                    string error = "Can't find salesperson";
                    _sm.Popup_ErrorMessagePopup.Display(error, 3);
                    Debug.LogError(error);
                    _sm.Back();
                    return;
                }
                Display();

            }, (string error) =>
            {
                _sm.Back();
            }, allowStorageCache: false, printDebugMessages: false, removePatternsFromClassName: true, printErrorDelay: 3));
        }

        public override void Exit()
        {
            base.Exit();

            _sm.CustomerViewsChat_Canvas.enabled = false;
            _sm.CustomerViewsChat_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.CustomerViewsChat_ChatSystem.OnChatSystemLoaded.RemoveListener(OnChatSystemLoaded);
            _sm.CustomerViewsChat_MenuToggle.onValueChanged.RemoveListener(OnMenuToggleClicked);
            _sm.CustomerViewsChat_ProfileButton.onClick.RemoveListener(OnProfileClicked);
            _sm.CustomerViewsChat_ChatSystem.Hide();
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Display()
        {
            base.Display();
            // Shows an empty title when salesperson is null, though Enter only calls Display after
            // the fetch returns a user.
            _sm.CustomerViewsChat_Text_Title.text = (salesperson != null) ? salesperson.FullName : "";
            _sm.CustomerViewsChat_ChatSystem.Display(_sm, SenderId, ReceiverId, CompanyId, SenderFirstName, SenderLastName);
        }

        public override void Clear()
        {
            base.Clear();
        }

        private void OnChatSystemLoaded()
        {
            // Raised by the chat system after Display has started it, and turns off the loading
            // screen switched on in Enter.
            AppManager.SetLoadingScreen(false);
        }

        private void OnMenuToggleClicked(bool isOn)
        {
            _sm.CustomerViewsChat_MenuPanel.SetActive(isOn);
        }

        private void OnProfileClicked()
        {
            // Opens the salesperson's profile by id. This relies on the fetch having set
            // salesperson.
            _sm.ChangeState(_sm.customerProjectOverviewSalesProfileState, salesperson.Id);
        }
    }
}
