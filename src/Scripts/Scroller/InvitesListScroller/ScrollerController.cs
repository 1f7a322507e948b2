/*
 * Shows pending invitations in an EnhancedScroller and handles resend and delete actions from each
 * row. SetList wraps the invitations in Data rows. Each cell gets OnButtonClicked, which sends
 * button 0 to resend and any other id to delete. Both paths write to the database first and then
 * change the local rows and reload the scroller.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using App;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using UnityEngine.UI;

namespace InvitationsListScroller
{
    public class ScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        [SerializeField] private float cellHeight = 195;

        private List<Data> _data = new List<Data>();

        public EnhancedScroller scroller;

        public CellView CellViewPrefab;

        private void Awake()
        {
            // The delegate is set in Awake, so SetList can be called before Start.
            scroller.Delegate = this;
            _data = new List<Data>();
        }


        public int GetNumberOfCells(EnhancedScroller scroller)
        {
            return _data.Count;
        }

        public int GetNumberOfCells()
        {
            return _data.Count;
        }

        public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
        {
            return cellHeight;
        }

        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            var cellView = scroller.GetCellView(CellViewPrefab) as CellView;

            cellView.SetData(_data[dataIndex], OnButtonClicked);

            return cellView;
        }

        public void SetList(List<Invitation> invitations)
        {
            _data.Clear();

            if (invitations != null && invitations.Count > 0)
            {
                for (var i = 0; i < invitations.Count; i++)
                {
                    _data.Add(new Data(invitations[i]));
                }
            }

            scroller.ReloadData();
        }

        private void OnButtonClicked(Data data, int buttonId)
        {
            // Button 0 resends the invitation; every other id, for example 1, deletes it and
            // removes its row.
            if (buttonId == 0)
            {
                ResendInvitation(data.invitation);
                UpdateData(data);
            }
            else
            {
                DeleteInvitation(data.invitation);
                DeleteData(data);
            }
        }

        /// <summary>
        /// A resend deletes the stored record under the old Id, gives the same object a new Id and
        /// saves it again. Then it hides the loading screen and shows a success message with the
        /// invitee's email on the current platform's popup.
        /// </summary>
        private void ResendInvitation(Invitation invitation)
        {
            DeleteInvitation(invitation);
            invitation.GenerateId();

            invitation.AddOrUpdateDb(null, null, null, false);
            AppManager.SetLoadingScreen(false);
            if (AppManager.instance.isDesktop)
            {
                Desktop.DesktopStateMachine.Instance.Popup_SuccessMessagePopup.Display("The invite has been successfully resent to " + invitation.InviteeEmail, 3);
            }
            else
            {
                AppStateMachine.Instance.Popup_SuccessMessagePopup.Display("The invite has been successfully resent to " + invitation.InviteeEmail, 3);
            }
        }

        private void DeleteInvitation(Invitation invitation)
        {
            // The delete goes through a new Invitation that carries only the Id, not through the
            // passed object.
            var newInvitation = new Invitation(invitation.Id);
            newInvitation.DeleteFromDb();
        }

        private void DeleteData(Data data)
        {
            // Removes the row by reference, so it must be the same Data instance that is stored in
            // the list.
            _data.Remove(data);
            scroller.ReloadData();
        }
        
        private void UpdateData(Data data)
        {
            // Finds the row by the invitation's current Id and reloads the scroller so that the
            // row redraws.
            var dataIndex = _data.FindIndex(x=>x.invitation.Id == data.invitation.Id);
            _data[dataIndex].invitation = data.invitation;
            scroller.ReloadData();
        }
    }
}
