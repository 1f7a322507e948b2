/*
 * Shows a team member list in an EnhancedScroller. ScrollerController wraps each user in a Data
 * row, and each CellView shows the member's name or email, shows an admin marker for admins, and
 * on click opens that member's profile state. The controller is the scroller's delegate, so the
 * scroller calls GetNumberOfCells, GetCellViewSize and GetCellView whenever SetList triggers a
 * reload. Clicks go to the desktop or the mobile state machine depending on the platform flag.
 */
using System;
using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MembersListScroller 
{
    public class CellView : EnhancedScrollerCellView 
    {
        public TMP_Text Label;
        public GameObject AdminPanel;
        public Button Button;
        
        private Data data;

        public void SetData(Data data)
        {
            this.data = data;
            // Whitespace-only names count as missing, so a FullName of "  " falls back to Email.
            bool usefullNameNotNull = !string.IsNullOrWhiteSpace(data.salesperson.FullName);
            Label.text = usefullNameNotNull ? data.salesperson.FullName : data.salesperson.Email;
            
            // The admin marker is shown only when the role is exactly Admin; every other role
            // hides it.
            AdminPanel.gameObject.SetActive(data.salesperson.UserRole == App.User.UserRoles.Admin);
        }

        private void OnClick()
        {
            // Both handlers enter a state with the same field name on different state machines and
            // pass the member's Id as the argument.
            if (App.AppManager.instance.isDesktop)
            {
                DesktopHandler();
                return;
            }
            MobileHandler();
        }
        
        void OnEnable()
        {
            Button.onClick.AddListener(OnClick);
        }
 
        void OnDisable()
        {
            Button.onClick.RemoveListener(OnClick);
        }

        private void DesktopHandler()
        {
            var sm = Desktop.DesktopStateMachine.Instance;
            sm.ChangeState(sm.salespersonAdminTeamMembersProfileState, data.salesperson.Id);
        }

        private void MobileHandler()
        {
            var sm = App.AppStateMachine.Instance;
            sm.ChangeState(sm.salespersonAdminTeamMembersProfileState, data.salesperson.Id);
        }
    }
    
    public class Data 
    {
        public App.User salesperson;

        public Data(App.User salesperson)
        {
            this.salesperson = salesperson;
        }
    }
    
    public class ScrollerController : MonoBehaviour, IEnhancedScrollerDelegate 
    {
        [SerializeField] private float cellHeight = 195;
        
        public EnhancedScroller scroller;
        public CellView CellViewPrefab;

        private List<Data> _data;

        #region scroller

        private void Start()
        {
            scroller.Delegate = this;
            // _data is created only here, so SetList and the count callbacks need Start to have
            // run first.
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
            // Every row has the same fixed height, set in the inspector and defaulting to 195.
            return cellHeight;
        }
         
        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            CellView cellView = scroller.GetCellView(CellViewPrefab) as CellView;
            // dataIndex indexes straight into _data, so it must be below the count returned by
            // GetNumberOfCells.
            cellView.SetData(_data[dataIndex]);
            return cellView;
        }

        #endregion

        public void SetList(List<App.User> salespeople)
        {
            // Rows are rebuilt from scratch on each call; a null or empty list leaves the scroller
            // with zero cells.
            _data.Clear();

            if (salespeople != null && salespeople.Count > 0)
            {
                for (int i = 0; i < salespeople.Count; i++)
                {
                    _data.Add(new Data(salespeople[i]));
                }
            }
            // Reloads the cells and puts the scroll position back at the start.
            scroller.ReloadData(0);
        }
    }
}
