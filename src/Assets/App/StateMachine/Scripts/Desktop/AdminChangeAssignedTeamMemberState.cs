/*
 * Lets an admin reassign a customer to a different salesperson. Enter reads the customer id from
 * the first parameter, shows the canvas and hooks up the buttons, then fetches the customer. Once
 * the customer arrives, it fetches the users of that customer's company whose type is Salesperson,
 * fills the scroller and writes the customer's name. Picking a row stores the chosen salesperson,
 * and Save sends the customer and salesperson ids to UpdateAssociatedUser. Exit unhooks the
 * buttons, and Clear drops the cached data and empties the scroller.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using App;

namespace Desktop
{
    public class DesktopAdminChangeAssignedTeamMemberState : Aldalix.FiniteStateMachine.State
    {
        private DesktopStateMachine _sm;

        /// <summary>
        /// Read from parameters[0] on each Enter; Validate has already checked that it is a string.
        /// </summary>
        private string _customerId;
        private User _customer;
        /// <summary>
        /// Replaced as a whole by the fetch result and emptied in Clear.
        /// </summary>
        private List<User> _salespersons = new List<User>();
        /// <summary>
        /// Set only by OnSalespersonSelected, so it stays null until a row is picked, and Clear
        /// resets it.
        /// </summary>
        private User _selectedSalesperson;

        public DesktopAdminChangeAssignedTeamMemberState(DesktopStateMachine stateMachine) : base("DesktopAdminChangeAssignedTeamMemberState", stateMachine)
        {
            _sm = stateMachine;
        }

        #region State machine callbacks
        public override void Enter()
        {
            base.Enter();

            // The loading screen stays up through both nested fetches and is hidden only after the
            // salesperson list is shown.
            AppManager.SetLoadingScreen(true);

            _customerId = parameters[0].ToString();

            _sm.SalespersonViewsAdminChangeAssignedTeamMember_Canvas.enabled = true;
            _sm.SalespersonViewsAdminChangeAssignedTeamMember_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminChangeAssignedTeamMember_Button_SaveChanges.onClick.AddListener(OnButtonSaveChangesClicked);

            User userCache = new User(_customerId);
            // The salesperson query is nested inside this callback because its filter needs the
            // customer's CompanyId.
            _sm.StartCoroutine(userCache.GetWithTask<User>(
                delegate (User user) {
                    // A missing customer logs the error, shows a popup and returns to the previous
                    // state, so no list is loaded.
                    if (user == null)
                    {
                        string error = "Could not find user";
                        Debug.LogError(error);
                        _sm.Popup_ErrorMessagePopup.Display(error);
                        _sm.Back();
                        return;
                    }
                    _customer = user;

                    User salesperson = new User();
                    _sm.StartCoroutine(salesperson.GetAllWithTask<User>(
                        delegate (List<User> salespeople) {
                            _salespersons = salespeople;

                            // The scroller gets the customer and OnSalespersonSelected, so a
                            // tapped row reports back to this state.
                            _sm.SalespersonViewsAdminChangeAssignedTeamMember_ScrollerController.SetList(_salespersons, _customer, OnSalespersonSelected);
                            Display();
                            AppManager.SetLoadingScreen(false);
                        },
                        delegate (string error) {
                            // A failed fetch at either step goes back without showing a popup.
                            _sm.Back();
                        }, new Dictionary<string, string>() { { "CompanyId", _customer.CompanyId }, { "UserType", Enum.GetName(typeof(User.UserTypes), User.UserTypes.Salesperson) } }
                    ));
                },
                delegate (string error) {
                    _sm.Back();
                })
            );
        }

        public override void Exit()
        {
            base.Exit();

            // Removing the same listeners that Enter added keeps a later re-entry from registering
            // each handler twice.
            _sm.SalespersonViewsAdminChangeAssignedTeamMember_Canvas.enabled = false;
            _sm.SalespersonViewsAdminChangeAssignedTeamMember_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminChangeAssignedTeamMember_Button_SaveChanges.onClick.RemoveListener(OnButtonSaveChangesClicked);
        }

        public override bool Validate()
        {
            // For example, no parameters, a null first parameter or an int id all fail, and the
            // state is not entered with them.
            if (parameters.Length == 0 || parameters[0] == null || parameters[0].GetType() != typeof(string))
                return false;

            return true;
        }

        public override void Display()
        {
            base.Display();

            // Shows an empty string while _customer is null, for instance before the fetch
            // completes or after Clear.
            _sm.SalespersonViewsAdminChangeAssignedTeamMember_Text_CustomerName.text = _customer != null ? "<b>" + _customer.FullNameOrEmail + "</b> is assigned to" : "";
        }

        public override void Clear()
        {
            base.Clear();
            _customer = null;
            _salespersons.Clear();
            _selectedSalesperson = null;
            // Passing nulls empties the scroller, so the previous customer's rows are not shown on
            // the next entry.
            _sm.SalespersonViewsAdminChangeAssignedTeamMember_ScrollerController.SetList(null, null, null);
        }
        #endregion

        #region Methods
        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnButtonSaveChangesClicked()
        {
            // If the chosen salesperson is already the customer's associated user, no server call
            // is made.
            if (_selectedSalesperson.Id.Equals(_customer.AssociatedUserId))
            {
                AppManager.SetLoadingScreen(false);
                return;
            }
            // Both outcomes hide the loading screen, and a failure also logs the error and shows
            // it in a popup.
            _sm.FirebaseFunctionsManager.UpdateAssociatedUser(_customer.Id, _selectedSalesperson.Id, OnCustomerUpdatedSalespersonIdSuccess, OnCustomerUpdatedSalespersonIdFailure);
        }

        private void OnCustomerUpdatedSalespersonIdSuccess()
        {
            AppManager.SetLoadingScreen(false);
        }

        private void OnCustomerUpdatedSalespersonIdFailure(string error)
        {
            AppManager.SetLoadingScreen(false);
            Debug.LogError(error);
            _sm.Popup_ErrorMessagePopup.Display(error);
        }

        private void OnSalespersonSelected(User salesperson)
        {
            _selectedSalesperson = salesperson;
            _sm.SalespersonViewsAdminChangeAssignedTeamMember_ScrollerController.HandleSelection(salesperson);
        }

        #endregion
    }
}
