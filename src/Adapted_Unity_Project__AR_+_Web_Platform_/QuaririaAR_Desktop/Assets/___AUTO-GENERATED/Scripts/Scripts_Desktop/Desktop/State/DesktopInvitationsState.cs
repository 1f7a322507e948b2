/*
 * Lists pending invitations sent by one inviter to one invitee user type. Enter expects an inviter
 * id string, a UserTypes value and an optional next State, and Validate enforces that shape. The
 * screen first shows the cached list, then fetches through Invitation.GetAllWithTask with a filter
 * dictionary. It keeps only unaccepted invitations and updates the scroller and the empty label,
 * or goes back on error. Back goes to the supplied next state or to the machine's previous state,
 * and Clear resets the cached fields.
 */
using Desktop;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Aldalix.FiniteStateMachine;
using UnityEngine.UI;
using App;
using System.Net.Mail;
using UnityEngine.Events;

namespace Desktop
{
    public class DesktopInvitationsState : State
    {
        private DesktopStateMachine _sm;

        /// <summary>
        /// Cached list shown at the start of Enter before the fetch returns; the fetch callback
        /// replaces it with a new filtered list.
        /// </summary>
        private List<Invitation> invitations = new List<Invitation>();

        /// <summary>
        /// Set only when a non-null third parameter is passed; reset to null by Clear.
        /// </summary>
        private State nextState;
        string salespersonId;
        User.UserTypes userType;
        public DesktopInvitationsState(DesktopStateMachine stateMachine) : base("DesktopInvitationsState", stateMachine) 
        {
            _sm = stateMachine;
        }
        public override void Enter()
        {
            base.Enter();

            // Stays visible until the fetch success callback hides it.
            AppManager.SetLoadingScreen(true);

            // Validate guarantees index 0 is a string and index 1 a UserTypes, so these reads and
            // the cast do not throw.
            salespersonId = parameters[0].ToString();
            userType = (User.UserTypes)parameters[1];
            if (parameters.Length >= 3 && parameters[2] != null)
            {
                nextState = (State)parameters[2];
            }

            _sm.SalespersonViewsInvitations_Canvas.enabled = true;

            _sm.SalespersonViewsInvitations_Button_Back.onClick.AddListener(OnButtonBackClicked);

            _sm.InvitationsListScroller_Scroller_Controller.transform.parent.gameObject.SetActive(true);
            // Customer shows "Customer"; every other user type shows "Team".
            _sm.SalespersonViewsInvitations_Label_Subtitle.text = userType == User.UserTypes.Customer ? "Customer" : "Team";
            // The empty label is hidden while loading, so "no invitations" does not flash before
            // results arrive.
            _sm.InvitationsListScroller_Scroller_Controller.SetList(invitations);
            _sm.SalespersonViewsInvitations_Label_NoInvitations.gameObject.SetActive(false);

            Invitation _invitation = new Invitation();
            // Filters are sent as strings; InviteeUserType is the enum name, so UserTypes.Customer
            // becomes "Customer". Accepted ones are dropped afterwards: 5 returned with 2 accepted
            // leaves 3 in the list.
            _sm.StartCoroutine(_invitation.GetAllWithTask((List<Invitation> invitations) =>
            {
                this.invitations = invitations.Where(x => x.Accepted == false).ToList();
                _sm.InvitationsListScroller_Scroller_Controller.SetList(this.invitations);
                _sm.SalespersonViewsInvitations_Label_NoInvitations.gameObject.SetActive(this.invitations == null || this.invitations.Count == 0);
                AppManager.SetLoadingScreen(false);
            }, (string error) =>
            {
                // Any fetch error returns to the previous state.
                _sm.Back();
            }, new Dictionary<string, string>()
            {
                { "InviterId", salespersonId },
                { "InviteeUserType", Enum.GetName(typeof(User.UserTypes), userType) }
            }));
        }
        public override void Exit()
        {
            base.Exit();

            _sm.SalespersonViewsInvitations_Canvas.enabled = false;

            _sm.SalespersonViewsInvitations_Button_Back.onClick.RemoveListener(OnButtonBackClicked);

            // Emptying the scroller and hiding its container keep the old rows from showing on
            // other screens.
            _sm.InvitationsListScroller_Scroller_Controller.SetList(null);
            _sm.InvitationsListScroller_Scroller_Controller.transform.parent.gameObject.SetActive(false);
        }

        public override bool Validate()
        {
            // Accepts 2 or 3 parameters. Index 0 must be exactly a string, and index 1 exactly a
            // UserTypes, so a plain int such as 1 fails. An optional index 2 must be null or a
            // State.
            if (parameters.Length < 2 || parameters.Length > 3)
            {
                return false;
            }
            if (parameters[0] == null || parameters[0].GetType() != typeof(string))
            {                
                return false;
            }
            if (parameters[1] == null || parameters[1].GetType() != typeof(User.UserTypes))
            {
                return false;
            }
            if (parameters.Length > 2 && parameters[2] != null && !(parameters[2] is State))
            {                
                return false;
            }
            return true;
        }

        public override void Clear()
        {
            base.Clear();
            invitations.Clear();
            nextState = null;
            salespersonId = null;
        }

        // Custom methods

        private void OnButtonBackClicked()
        {
            // A supplied next state takes priority over the machine's back history.
            if (nextState != null)
            {
                _sm.ChangeState(nextState);
            }
            else
            {
                _sm.Back();
            }
        }
    }
}
