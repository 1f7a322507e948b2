/*
 * Binds one invitation row in a scrolling list: SetData shows the invitee's email and enables the
 * renew button only when the signed-in user may resend. Each button click reports the row's Data
 * back to the caller together with an int code.
 */
using System;
using EnhancedUI.EnhancedScroller;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InvitationsListScroller 
{
    public class CellView : EnhancedScrollerCellView 
    {
        public TMP_Text Label;
        public Button buttonDelete;
        public Button buttonRenew;
        private Data _data;
        /// <summary>
        /// Set in SetData and called with the bound Data plus 1 for delete or 0 for renew; SetData
        /// must run before either button is clicked, because both handlers invoke it directly.
        /// </summary>
        private Action<Data, int> _onButtonClicked;

        public void SetData(Data data, Action<Data, int> onButtonClicked)
        {
            _data = data;
            // The signed-in user comes from whichever state machine matches the platform flag, and
            // CanBeResend is checked against that user.
            var salesperson = App.AppManager.instance.isDesktop ?
                Desktop.DesktopStateMachine.Instance.AuthManager.User :
                App.AppStateMachine.Instance.AuthManager.User;
            
            _onButtonClicked = onButtonClicked;
            Label.text = data.invitation.InviteeEmail;
            buttonRenew.interactable = data.invitation.CanBeResend(salesperson);
        }

        #region listener

        private void OnButtonDeleteClick()
        {
            _onButtonClicked.Invoke(_data, 1);
        }
        
        private void OnButtonRenewClick()
        {
            _onButtonClicked.Invoke(_data, 0);
        }
        
        /// <summary>
        /// Listeners are added on enable and removed on disable, so a pooled cell that is toggled
        /// repeatedly keeps exactly one listener per button.
        /// </summary>
        void OnEnable()
        {
            buttonDelete.onClick.AddListener(OnButtonDeleteClick);
            buttonRenew.onClick.AddListener(OnButtonRenewClick);
        }
 
        void OnDisable()
        {
            buttonDelete.onClick.RemoveListener(OnButtonDeleteClick);
            buttonRenew.onClick.RemoveListener(OnButtonRenewClick);
        }
        #endregion
    }
    
    public class Data
    {
        public App.Invitation invitation;

        public Data(App.Invitation invitation)
        {
            this.invitation = invitation;
        }
    }
}
