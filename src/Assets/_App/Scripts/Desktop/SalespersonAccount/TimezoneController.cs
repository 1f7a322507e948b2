using UnityEngine.UI;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using System.Collections.Generic;
using System;

namespace Desktop
{
    public class TimeZoneController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        public EnhancedScroller scroller;
        public TimeZoneCellView CellViewPrefab;
        public ToggleGroup ToggleGroup;

        [SerializeField] private float cellSize = 56f;

        private List<TimeZoneData> _data = new List<TimeZoneData>();
        private Action<string> _onTimeZoneSelected;
        private DesktopStateMachine _sm;
        /// <summary>
        /// SetList reads _sm, so it relies on Start having run first.
        /// </summary>
        void Start()
        {
            scroller.Delegate = this;
            _sm = DesktopStateMachine.Instance;
            scroller.cellViewVisibilityChanged = CellViewVisibilityChanged;
            scroller.cellViewWillRecycle = CellViewWillRecycle;
        }

        /// <summary>
        /// This function tells the scroller how many cells we want in
        /// it's data set. We simply return the number of elements in our List
        /// </summary>
        public int GetNumberOfCells(EnhancedScroller scroller)
        {
            return _data.Count;
        }


        /// <summary>
        /// Cells copy the callback when they bind. A later call here reaches only cells bound after
        /// it.
        /// </summary>
        public void SetDelegates(Action<string> onTimeZoneSelected)
        {
            _onTimeZoneSelected =onTimeZoneSelected;
        }

        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            return scroller.GetCellView(CellViewPrefab) as TimeZoneCellView;
        }

        public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
        {
            return cellSize;
        }

        /// <summary>
        /// Reload the data with a new set of values, the scroller
        /// will resize and anything depending on the old list will be
        /// reset.
        /// </summary>
        public void SetList(List<KeyValuePair<string, TimeZoneInfo>> timeZones)
        {
            ClearList();
            // This stays 0 when the user's time zone is not in the list, so the scroller shows the
            // top. If several keys match, the last one wins.
            int selectedIndex = 0;
            //Sets the new data for the scroller
            if (timeZones != null && timeZones.Count > 0)
            {
                for (int i = 0; i < timeZones.Count; i++)
                {
                    _data.Add(new TimeZoneData()
                    {
                        TimeZoneIndex = timeZones[i].Key,
                        Selected = timeZones[i].Key.Equals(_sm.AuthManager.User.TimeZoneId),
                        TimeZoneInfo = timeZones[i].Value
                    });
                    // _data[i] lines up with timeZones[i] only because ClearList emptied _data
                    // first.
                    if (_data[i].Selected) selectedIndex = i;
                }
            }

            //set data to the scroller
            scroller.ReloadData();

            //jumps to the specific index
            scroller.JumpToDataIndex(selectedIndex);
        }

        //clear the data
        private void ClearList()
        {
            _data.Clear();
        }

        /// <summary>
        /// Exactly the row whose key equals timeZone is selected. Toggles change without
        /// notification, so no callback fires. Rows never shown only get the Selected flag, which
        /// is applied when they bind.
        /// </summary>
        public void HandleSelection(string timeZone)
        {
            if (_data == null || _data.Count < 1) return;
            for (int i = 0; i < _data.Count; i++)
            {
                if (_data[i].TimeZoneIndex.Equals(timeZone))
                {
                    _data[i].SelectedToggle?.SetIsOnWithoutNotify(true);
                    _data[i].Selected = true;
                    _data[i].LinkedCellView?.MarkSelected(true);
                }
                else
                {
                    _data[i].SelectedToggle?.SetIsOnWithoutNotify(false);
                    _data[i].Selected = false;
                    _data[i].LinkedCellView?.MarkSelected(false);
                }
            }
        }

        void CellViewVisibilityChanged(EnhancedScrollerCellView cellView)
        {
            TimeZoneCellView c = cellView as TimeZoneCellView;

            //Check if the data row is actually inside the bounds
            if (c.active)
            {
                c.SetData(_data[c.dataIndex], c.dataIndex, _onTimeZoneSelected, ToggleGroup);
            }
            else
            {
                c.Clear();
            }
        }

        void CellViewWillRecycle(EnhancedScrollerCellView cellView)
        {
            TimeZoneCellView c = cellView as TimeZoneCellView;
            c.WillRecycle();
        }
    }
}
