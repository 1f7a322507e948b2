/*
 * Shows the list of salesperson users in the signed-in user's company. Enter raises the loading
 * screen, enables the canvases, wires the three buttons and starts a coroutine on the state
 * machine that fetches users filtered by company and user type. On success the callback stores the
 * result in _team, calls Display and lowers the loading screen; on failure the machine steps back.
 * Exit undoes the canvas, button and listener setup that Enter made.
 */
using System.Collections.Generic;
using Aldalix.FiniteStateMachine;

namespace App
{
    public class SalespersonTeamListState : SalespersonMainState
    {
        private AppStateMachine _sm;
        /// <summary>
        /// Holds the fetched team; it starts empty and is replaced, not appended to, on each
        /// successful fetch.
        /// </summary>
        private List<User> _team = new List<User>();

        public SalespersonTeamListState(AppStateMachine stateMachine) : base("SalespersonTeamListState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            AppManager.SetLoadingScreen(true);

            _sm.SalespersonViewsTeamList_Canvas.enabled = true;
            _sm.SalespersonViewsMain_Canvas_TeamSelected.enabled = true;

            // Listeners are added on every Enter and removed in Exit; without that pairing each
            // re-entry would stack another handler, and one click would run it several times.
            _sm.SalespersonViewsTeamList_Button_Back.onClick.AddListener(OnBackButtonClicked);
            _sm.SalespersonViewsTeamList_Button_AddTeamMember.onClick.AddListener(OnButtonAddTeamMemberClicked);
            _sm.SalespersonViewsTeamList_Button_Invitations.onClick.AddListener(OnButtonInvitationsClicked);

            // The filter sends the enum member's name rather than its numeric value, so the user
            // type goes out as the text Salesperson.
            _sm.StartCoroutine(new User().GetAllWithTask<User>(
                users =>
                {
                    _team = users;
                    Display();
                    AppManager.SetLoadingScreen(false);
                },
                error =>
                {
                    _sm.Back();
                },
                new Dictionary<string, string>()
                {
                    { nameof(User.CompanyId), _sm.AuthManager.User.CompanyId },
                    { nameof(User.UserType), System.Enum.GetName(typeof(User.UserTypes), User.UserTypes.Salesperson) },
                }, 
                null));
        }

        public override void UpdateLogic()
        {
            base.UpdateLogic();
        }

        public override void Exit()
        {
            base.Exit();

            _sm.SalespersonViewsTeamList_Canvas.enabled = false;
            _sm.SalespersonViewsMain_Canvas_TeamSelected.enabled = false;

            // The admin-only buttons are hidden here so that on the next Enter they stay hidden
            // until Display, which runs after the fetch, sets them from the user's role.
            _sm.SalespersonViewsTeamList_Button_AddTeamMember.gameObject.SetActive(false);
            _sm.SalespersonViewsTeamList_Button_Invitations.gameObject.SetActive(false);

            _sm.SalespersonViewsTeamList_Button_AddTeamMember.onClick.RemoveListener(OnButtonAddTeamMemberClicked);
            _sm.SalespersonViewsTeamList_Button_Invitations.onClick.RemoveListener(OnButtonInvitationsClicked);
            _sm.SalespersonViewsTeamList_Button_Back.onClick.RemoveListener(OnBackButtonClicked);
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Display()
        {
            base.Display();

            _sm.TeamListScroller_Scroller_Controller.SetList(_team);

            // The empty-state label shows when the fetch gave null or no users, for example a
            // company with zero salespeople.
            _sm.SalespersonViewsTeamList_GameObject_NoMembersLabel.gameObject.SetActive(_team == null || _team.Count == 0);

            _sm.SalespersonViewsTeamList_Button_AddTeamMember.gameObject.SetActive(_sm.AuthManager.User.UserRole == User.UserRoles.Admin);
            _sm.SalespersonViewsTeamList_Button_Invitations.gameObject.SetActive(_sm.AuthManager.User.UserRole == User.UserRoles.Admin);
        }

        public override void Clear()
        {
            base.Clear();
            // Uses the null-conditional form because _team is assigned from the fetch callback and
            // may be null.
            _team?.Clear();
        }

        private void OnBackButtonClicked()
        {
            _sm.Back();
        }

        private void OnButtonAddTeamMemberClicked()
        {
            _sm.ChangeState(_sm.sendInvitesEmailListState);
        }

        private void OnButtonInvitationsClicked()
        {
            _sm.ChangeState(_sm.salespersonInvitationsState, _sm.AuthManager.User.Id, User.UserTypes.Salesperson);
        }
    }
}
