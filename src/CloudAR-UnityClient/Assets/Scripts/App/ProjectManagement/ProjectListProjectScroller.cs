/*
 * Drives a fixed-height EnhancedScroller list of projects, with one row per entry passed to
 * SetList. The scroller pulls the row count, the row size and pooled cell views from this
 * controller, and each cell whose visibility changes is handed its Data and OnItemClicked. A click
 * on a row without a project shows an error popup. Otherwise the desktop state machine opens its
 * project overview, and the mobile one opens the customer or salesperson overview depending on the
 * signed-in user's type.
 */
using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using UnityEngine;

namespace ProjectListScroller 
{
    public class ScrollerController : MonoBehaviour, IEnhancedScrollerDelegate 
    {
        public EnhancedScroller scroller;
        public CellView CellViewPrefab;
		
        /// <summary>
        /// Every row uses this height, and the Inspector value replaces the default of 300.
        /// </summary>
        [SerializeField] 
        public float cellHeight = 300;

        private List<Data> _data = new List<Data>();

        #region scroller
        private void Start()
        {
            scroller.Delegate = this;
            scroller.cellViewVisibilityChanged = CellViewVisibilityChanged;                                       
            scroller.cellViewWillRecycle = CellViewWillRecycle;    
        }

        public int GetNumberOfCells(EnhancedScroller scroller)
        {
            if (_data == null) return 0;
            return _data.Count;
        }

        public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
        {
            return cellHeight;
        }
        
        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            return scroller.GetCellView(CellViewPrefab) as CellView;
        }

        void CellViewVisibilityChanged(EnhancedScrollerCellView cellView)
        {            
            CellView cellView_ = cellView as CellView;
            if (_data == null) return;
            if (!cellView_) return;
            if (_data.Count < 0) return;
            // Indices past the end of the list are ignored, so such a cell keeps its previous
            // contents instead of throwing.
            if (cellView_.dataIndex > _data.Count - 1) return;
            // Runs for cells both entering and leaving view, and each gets its data and the click
            // handler either way.
            cellView_.SetData(_data[cellView_.dataIndex], OnItemClicked);
        }

        void CellViewWillRecycle(EnhancedScrollerCellView cellView)
        {
            (cellView as CellView).WillRecycle();
        }
        #endregion

        public void SetList(List<App.Project> data)
        {
            // Unlike the product list, no leading empty row is added and no textures are
            // destroyed; a null or empty list leaves zero rows.
            _data.Clear();

            if (data != null && data.Count > 0)
            {
                for (int i = 0; i < data.Count; i++)
                {
                    _data.Add(new Data(data[i]));
                }
            }
            scroller.ReloadData(0);
        }

        private void OnItemClicked(Data data)
        {
            if (data == null || data.Project == null)
            {
                (App.AppManager.instance.isDesktop ? 
                    Desktop.DesktopStateMachine.Instance.Popup_ErrorMessagePopup : 
                    App.AppStateMachine.Instance.Popup_ErrorMessagePopup).Display("Could not find the project", 3);
                return;
            }
            
            if (App.AppManager.instance.isDesktop)
            {
                DesktopHandler(data);
                return;
            }
            MobileHandler(data);
        }

        private void MobileHandler(Data data)
        {
            var sm = App.AppStateMachine.Instance;
            // Customers get the customer overview, and every other user type falls through to the
            // salesperson overview.
            if (sm.AuthManager.User.UserType == App.User.UserTypes.Customer)
            {
                sm.ChangeState(sm.customerProjectOverviewNewState, data.Project.Id);
                return;
            }
            sm.ChangeState(sm.salespersonProjectOverviewNewState, data.Project.Id);
        }

        private void DesktopHandler(Data data)
        {
            var sm = Desktop.DesktopStateMachine.Instance;
            sm.ChangeState(sm.projectOverviewState, data.Project.Id);
        }
    }
}
