using System;
using System.Collections.Generic;
using System.Linq;
using EnhancedUI.EnhancedScroller;
using Firebase.Firestore;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ContributorScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        [SerializeField] 
        private float cellHeight = 195;
        [SerializeField]
        private ToggleGroup toggleGroup;
        public EnhancedScroller scroller;
        public ContributorCellView CellViewPrefab;
        private List<ContributorData> _data;
        private Action<string, bool> _onUserSelected;
        #region Unity Functions
        // Start is called before the first frame update.
        private void Start()
        {
            // tell the scroller that this script will be its delegate
            scroller.Delegate = this;
            _data = new List<ContributorData>();
        }
        #endregion

        #region EnhancedScroller Handlers
        /// <summary>
        /// This tells the scroller the number of cells that should have room allocated. This should be the length of your data array.
        /// </summary>
        /// <param name="scroller">The scroller that is requesting the data size</param>
        /// <returns>The number of cells</returns>
        public int GetNumberOfCells(EnhancedScroller scroller)
        {
            return _data.Count;
        }

        public int GetNumberOfCells()
        {
            return _data.Count;
        }

        /// <summary>
        /// This tells the scroller what the size of a given cell will be. Cells can have different sizes, allowing for checkerboard, masonry or other layout logic.
        /// </summary>
        /// <param name="scroller">The scroller that is requesting the cell size</param>
        /// <param name="dataIndex">The index of the cell that the scroller is requesting the size for</param>
        /// <returns></returns>
        public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
        {
            return cellHeight;
        }
        
        /// <summary>
        /// Gets an instance of a cell view from the scroller to represent the data at the given index.
        /// </summary>
        /// <param name="scroller">The scroller requesting the cell</param>
        /// <param name="dataIndex">The index of the data that the scroller is requesting.</param>
        /// <param name="cellIndex">The index of the list. This will likely be different from the dataIndex if the scroller is looping.</param>
        /// <returns>The instance of the cell to use at this dataIndex</returns>
        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            // first, we get a cell from the scroller by passing a prefab.
            // if the scroller finds one it can recycle it will do so, otherwise
            // it will create a new cell for us from the prefab
            var cellView = scroller.GetCellView(CellViewPrefab) as ContributorCellView;

            cellView.SetData(_data[dataIndex], _onUserSelected);
            
            // return the cell to the scroller
            return cellView;
        }
        #endregion

        public void SetSelectDelegate(Action<string, bool> onUserSelected)
        {
            _onUserSelected = onUserSelected;
        }

        public void SetListForInvite(List<User> users = null, List<string> selectedContributors = null)
        {
            _data.Clear();
            if (users != null && users.Count > 0)
            {
                var currentUser = AppManager.instance.isDesktop
                    ? Desktop.DesktopStateMachine.Instance.AuthManager.User
                    : AppStateMachine.Instance.AuthManager.User;
                var addUser = currentUser.UserRole == User.UserRoles.Admin &&
                              !selectedContributors.Contains(currentUser.Id);
                for (int i = 0; i < users.Count; i++)
                {
                    if (!addUser && users[i].Id.Equals(currentUser.Id))
                    {
                        continue;
                    }
                    _data.Add(new ContributorData(users[i],selectedContributors.Contains(users[i].Id), toggleGroup));
                }
            }

            scroller.ReloadData();
        }
        
        public void SetList(List<User> users = null)
        {
            _data.Clear();
            if( users != null && users.Count > 0)
            {
                for (int i = 0; i < users.Count; i++)
                {
                    _data.Add(new ContributorData(users[i],false, toggleGroup));
                }
            }

            scroller.ReloadData();
        }
    }
}
