using System;
using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace App
{
    public class CompaniesScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        [SerializeField] private EnhancedScroller scroller;
        [SerializeField] private CompanyCellView CellViewPrefab;
        /// <summary>
        /// Every row uses this fixed height regardless of its data.
        /// </summary>
        private float cellHeight = 293f;

        private List<CompanyCellViewData> _data;

        private AppStateMachine _sm;
        private void Start()
        {
            _sm = AppStateMachine.Instance;
            
            // Tell the scroller that this script will be its delegate
            scroller.Delegate = this;
		
            // initialize any data (this example data could come from anywhere)
            _data = new List<CompanyCellViewData>();
            
            // setup the events
            scroller.cellViewVisibilityChanged = CellViewVisibilityChanged;
            scroller.cellViewWillRecycle = CellViewWillRecycle;
        }

        /// <summary>
        /// The scroller calls this to retrieve the number of cells that should be displayed
        /// in the scroller.
        /// </summary>
        public int GetNumberOfCells(EnhancedScroller scroller) { return _data.Count; } // just return the number we have in our example data list

        public int GetNumberOfCells()
        {
            return _data.Count;
        }

        /// <summary>
        /// Our scroller will call this method when it needs to know the size of a cell.
        /// </summary>
        public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
        {
            return cellHeight;
        }

        /// <summary>
        /// Our scroller calls this method when it needs the cell itself. We need to return
        /// a EnhancedScrollerCellView which has been initialized with the appropriate cell view
        /// prefab and has had its properties set.
        /// 
        /// Parameters: dataIndex is the index into our internal data, and cellIndex is the index of the
        /// GameObject in the scroller. So, if we are using a standard list, we can get the cell's data
        /// with _data[dataIndex]
        /// </summary>
        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            // get a cell from the scroller
            // returns a cell configured to be the row type ID we specified in GetCellView
            return scroller.GetCellView(CellViewPrefab) as CompanyCellView;
        }
        
        private void CellViewVisibilityChanged(EnhancedScrollerCellView cellView)
        {
            var cell = cellView as CompanyCellView;
            if (cell.active)
            {
                // The click callback reads _data by dataIndex when clicked, not when bound, so a
                // recycled view opens whatever row it currently shows.
                cell.SetData(_data[cellView.dataIndex], () => CellViewClicked(_data[cellView.dataIndex].User));
            }
            else
            {
                // Hidden views drop their icon.
                cell.ClearIcon();
            }
        }
        
        private void CellViewWillRecycle(EnhancedScrollerCellView cellView)
        {
            var cell = cellView as CompanyCellView;
            cell.WillRecycle();
        }

        public void SetList(List<(User, Company)> data)
        {
            // Old textures are released before the rows are rebuilt; null or empty input leaves an
            // empty list.
            ClearList();
            
            if (data != null && data.Count > 0)
            {
                for (var i = 0; i < data.Count; i++)
                {
                    _data.Add(new CompanyCellViewData(data[i].Item1, data[i].Item2, _sm.StorageManager));
                }
            }
            
            // The scroller only re-reads the count and cells on reload, including when the list
            // became empty.
            scroller.ReloadData();
        }

        private void ClearList()
        {
            // SetList can run before Start has cached the state machine, so it is fetched here on
            // demand.
            if (!_sm)
            {
                _sm = AppStateMachine.Instance;
            }
            foreach (var cell in _data)
            {
                // DefaultIcon is shared by rows without their own image and must survive; only
                // per-row textures are destroyed here, and the reference is nulled so it is not
                // reused.
                if (cell.Texture && cell.Texture != _sm.StorageManager.DefaultIcon)
                {
                    Destroy(cell.Texture);
                    cell.Texture = null;
                }
            }
            _data.Clear();
        }

        // This func is responsible for "clicking" on the company
        private void CellViewClicked(User user)
        {
            if (_sm.AuthManager.User != null)
            {
                // A signed-in user's device token is removed before switching, but SetUser runs on
                // failure too, so the switch always happens.
                _sm.FirebaseCloudMessagingManager.RemoveDevice(
                    OnSuccess: () => SetUser(user),
                    OnFailure: exception => OnFailure(exception, () => SetUser(user)));
            }
            else
            {
                SetUser(user);
            }
        }

        private void SetUser(User user)
        {
            _sm.AuthManager.SetUser(user);
            // GoToState runs only once InitialChecks calls it back.
            _sm.InitialChecks(GoToState);
        }

        private void GoToState()
        {
            // Home states are reset before entering the new user's home state.
            _sm.ResetHomeStates();

            if (_sm.AuthManager.User.UserType == User.UserTypes.Salesperson)
            {
                _sm.ChangeState(_sm.salespersonHomeState);
            }
            else
            {
                _sm.ChangeState(_sm.customerHomeState);
            }
        }
        
        private void OnFailure(string exception, Action onFailure = null)
        {
            // There is no point to log an error here
            Debug.Log($"[FCM] Failed to remove device token: {exception}");

            onFailure?.Invoke();
        }
    }
}
