/*
 * Shows one customer in a scrolling list and opens that customer's profile when the row's button
 * is clicked. SetData stores the row and sets the label. The click listener exists only while the
 * cell is enabled. On desktop the click goes to the desktop state machine and passes the
 * admin-panel flag. On mobile the target state depends on which state is current.
 */
using App;
using Desktop;
using EnhancedUI.EnhancedScroller;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CustomersListScroller
{
    public class CellView : EnhancedScrollerCellView
    {
        private Data data;

        public TMP_Text Label;

        public Button button;

        public void SetData(Data data)
        {
            // Shows the full name, but falls back to the email when the name is null, empty or
            // whitespace only.
            Label.text = string.IsNullOrWhiteSpace(data.customer.FullName)
                ? data.customer.Email
                : data.customer.FullName;
            // Keeps the row so that a later click can read the customer Id and the admin-panel
            // flag.
            this.data = data;
        }

        private void OnClick()
        {
            if (AppManager.instance.isDesktop)
            {
                DesktopHandler();
            }
            else
            {
                MobileHandler();
            }
        }

        /// <summary>
        /// Adding here and removing in OnDisable keeps exactly one listener while the cell is
        /// active, even when recycled cells are toggled on and off.
        /// </summary>
        private void OnEnable()
        {
            button.onClick.AddListener(OnClick);
        }

        private void OnDisable()
        {
            button.onClick.RemoveListener(OnClick);
        }

        private void DesktopHandler()
        {
            DesktopStateMachine.Instance.ChangeState(DesktopStateMachine.Instance.salespersonClientProfileState,
                data.customer.Id, true, data.openedFromAdminPanel);
        }

        private void MobileHandler()
        {
            // From the salesperson clients list it opens the normal client profile; from any other
            // state it opens the admin client profile.
            if (AppStateMachine.Instance.GetCurrentState() == AppStateMachine.Instance.salespersonClientsState)
            {
                AppStateMachine.Instance.ChangeState(AppStateMachine.Instance.salespersonClientProfileState,
                    data.customer.Id);
            }
            else
            {
                AppStateMachine.Instance.ChangeState(
                    AppStateMachine.Instance.salespersonAdminClientsProfileState,
                    data.customer.Id);
            }
        }
    }
}
