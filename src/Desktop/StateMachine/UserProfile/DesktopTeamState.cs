/*
 * Shows the company's salesperson team. Enter turns on the loading screen and fetches every User
 * whose CompanyId matches the signed-in user's and whose UserType is Salesperson. It then stores
 * the list, toggles the no-members label and calls Display, which hands the list to the scroller
 * and shows the add-member and invitations buttons only to admins. A failed fetch goes back. When
 * the state is entered with a true first parameter, the back-to-admin button appears and the
 * surrounding elements shift down to make room; Exit undoes that shift.
 */
using App;
using System;
using System.Collections.Generic;
using Aldalix.FiniteStateMachine;
using UnityEngine;
using UnityEngine.UI;
using static UnityEngine.UI.Button;

namespace Desktop
{
    public class DesktopTeamState : State
    {
        private DesktopStateMachine _sm;

        /// <summary>
        /// Set from the first Enter parameter and remembered, so that Exit reverses exactly the
        /// layout shift Enter applied.
        /// </summary>
        private bool _enteredFromAdminPanel;

        private List<User> _team = new List<User>();

        /// <summary>
        /// Shift distance in layout units used when the back-to-admin button is shown or hidden.
        /// </summary>
        private float _buttonHeight = 46;

        public DesktopTeamState(DesktopStateMachine stateMachine) : base("DesktopTeamState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            AppManager.SetLoadingScreen(true);

            _sm.SalespersonViewsTeam_Canvas.enabled = true;
            _sm.SalespersonViewsTeam_Button_AddTeamMember.onClick.AddListener(OnButtonAddTeamMemberClicked);
            _sm.SalespersonViewsTeam_Button_Invitations.onClick.AddListener(OnButtonInvitationsClicked);

            // Missing, empty or null parameters mean false. When the first parameter is not null
            // it must be a bool, or the cast throws.
            _enteredFromAdminPanel = parameters != null && parameters.Length >= 1 && parameters[0] != null && (bool)parameters[0];
            if (_enteredFromAdminPanel)
                ShowBackButton(true);
            // Registered on every Enter, even when the button stays hidden; Exit removes it
            // unconditionally too.
            _sm.SalespersonViewsTeam_Button_BackToAdmin.onClick.AddListener(BackToAdminPanel);

            User user = new User();
            // The fetch runs as a coroutine, so its callback can arrive after the canvas is shown,
            // and the loading screen stays on until then.
            _sm.StartCoroutine(user.GetAllWithTask<User>(
                (List<User> users) =>
                {
                    _team = users;
                    // The label shows for a null or empty result; the list is then passed to the
                    // scroller as it is.
                    this._sm.SalespersonViewsTeam_GameObject_NoMembersLabel.gameObject.SetActive(_team == null || _team.Count == 0);
                    Display();
                    AppManager.SetLoadingScreen(false);
                },
                (string error) =>
                {
                    _sm.Back();
                },
                new Dictionary<string, string>()
                {
                    ["CompanyId"] = _sm.AuthManager.User.CompanyId,
                    ["UserType"] = Enum.GetName(typeof(User.UserTypes), User.UserTypes.Salesperson)
                }));
        }

        public override void Exit()
        {
            base.Exit();
            _sm.SalespersonViewsTeam_Canvas.enabled = false;
            // The admin-only buttons are deactivated on exit and stay hidden until the next fetch
            // completes and Display decides again.
            _sm.SalespersonViewsTeam_Button_AddTeamMember.gameObject.SetActive(false);
            _sm.SalespersonViewsTeam_Button_Invitations.gameObject.SetActive(false);
            _sm.SalespersonViewsTeam_Button_AddTeamMember.onClick.RemoveListener(OnButtonAddTeamMemberClicked);
            _sm.SalespersonViewsTeam_Button_Invitations.onClick.RemoveListener(OnButtonInvitationsClicked);
            if (_enteredFromAdminPanel)
                ShowBackButton(false);
            _sm.SalespersonViewsTeam_Button_BackToAdmin.onClick.RemoveListener(BackToAdminPanel);
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Display()
        {
            base.Display();
            _sm.TeamListScroller_Scroller_Controller.SetList(_team);
            // show buttons if admin
            _sm.SalespersonViewsTeam_Button_AddTeamMember.gameObject.SetActive(_sm.AuthManager.User.UserRole == User.UserRoles.Admin);
            _sm.SalespersonViewsTeam_Button_Invitations.gameObject.SetActive(_sm.AuthManager.User.UserRole == User.UserRoles.Admin);
        }

        public override void Clear()
        {
            base.Clear();
            _team.Clear();
        }

        private void OnButtonAddTeamMemberClicked()
        {
            _sm.ChangeState(_sm.sendInvitesEmailListState);
        }

        private void OnButtonInvitationsClicked()
        {
            _sm.ChangeState(_sm.salespersonInvitationsState, _sm.AuthManager.User.Id, User.UserTypes.Salesperson);
        }

        private void ShowBackButton(bool show)
        {
            // For example, showing subtracts 46 from each element's anchored y and from the
            // content's offsetMax.y, which lowers its top edge. Hiding adds 46 back, so a show
            // followed by a hide nets zero.
            float movement = show ? -_buttonHeight : _buttonHeight;
            _sm.SalespersonViewsTeam_Button_BackToAdmin.gameObject.SetActive(show);
            foreach (RectTransform movable in _sm.SalespersonViewsTeam_Rect_MovableElements)
            {
                Vector2 pos = movable.anchoredPosition;
                pos.y += movement;
                movable.anchoredPosition = pos;
            }
            Vector2 scrollPos = _sm.SalespersonViewsTeam_Rect_Content.offsetMax;
            scrollPos.y += movement;
            _sm.SalespersonViewsTeam_Rect_Content.offsetMax = scrollPos;
        }

        private void BackToAdminPanel()
        {
            _sm.Back();
        }
    }
}
