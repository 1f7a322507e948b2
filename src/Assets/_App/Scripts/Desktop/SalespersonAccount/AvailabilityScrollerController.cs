/*
 * Feeds a salesperson's schedules into an EnhancedScroller and keeps the selection state in the
 * data rows rather than in the recycled cell views. SetList rebuilds the rows and marks the one
 * whose Id matches the salesperson's active schedule, then reloads the scroller. As cells become
 * visible they are bound to their row with the select and delete callbacks and the shared toggle
 * group, and they are cleared when hidden. HandleSelection walks every row, turning the chosen
 * schedule on and all others off.
 */
using UnityEngine;
using UnityEngine.UI;
using EnhancedUI.EnhancedScroller;
using Toggle = UnityEngine.UI.Toggle;
using System.Collections.Generic;
using System;

namespace Desktop
{
    public class AvailabilityScrollerController : MonoBehaviour,IEnhancedScrollerDelegate
    {
        [SerializeField] private EnhancedScroller scroller;
        [SerializeField] private AvailabilityCellView cellViewPrefab;
        [SerializeField] private float cellHeight = 160f;
        [SerializeField] private ToggleGroup toggleGroup;

        private List<AvailabilityData> _data = new List<AvailabilityData>();
        private Action<App.Schedule> _onScheduleDeleted;
        private Action<App.Schedule> _onScheduleSelected;

        void Start()
        {
            scroller.Delegate = this;
            scroller.cellViewVisibilityChanged = CellViewVisibilityChanged;
            scroller.cellViewWillRecycle = CellViewWillRecycle;
        }

        public int GetNumberOfCells(EnhancedScroller scroller)
        {
            return _data.Count;
        }

        /// <summary>
        /// Overload for callers outside the scroller that returns the same row count.
        /// </summary>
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
            return scroller.GetCellView(cellViewPrefab) as AvailabilityCellView;
        }

        public void SetList(List<App.Schedule> schedules, App.User salesperson,System.Action<App.Schedule> onScheduleSelected, Action<App.Schedule> onScheduleDeleted)
        {
            _onScheduleDeleted = onScheduleDeleted;
            _onScheduleSelected = onScheduleSelected;
            _data?.Clear();

            // With a null list or salesperson the rows stay empty and the scroller reloads to zero
            // cells.
            if (schedules != null && salesperson!=null)
            {
                foreach (App.Schedule schedule in schedules)
                {
                    // Rows are preselected by comparing Ids, so salesperson.ActiveSchedule must be
                    // non-null whenever schedules are given.
                    _data?.Add(new AvailabilityData()
                    {
                        Schedule= schedule,
                        Salesperson = salesperson,
                        Selected = salesperson.ActiveSchedule.Id.Equals(schedule.Id)
                    });
                }
            }

            scroller.ReloadData();
        }

        public void HandleSelection(App.Schedule schedule)
        {
            if (_data == null || _data.Count < 1) return;
            for (int i = 0; i < _data.Count; i++)
            {
                // Matches with Schedule.Equals rather than the Id comparison used in SetList. The
                // null-conditional calls skip rows that have no toggle or cell view attached, and
                // SetIsOnWithoutNotify changes the toggle without raising its change event.
                if (_data[i].Schedule.Equals(schedule))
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
            AvailabilityCellView c = cellView as AvailabilityCellView;

            //Check if the data row is actually inside the bounds
            if (c.active)
            {
                // Cells are recycled across rows, so an active cell is rebound to its row each
                // time it becomes visible, and an inactive one has its handlers removed.
                c.SetData(_data[c.dataIndex], c.dataIndex, _onScheduleSelected, _onScheduleDeleted, toggleGroup);
            }
            else
            {
                c.Clear();
            }
        }

        void CellViewWillRecycle(EnhancedScrollerCellView cellView)
        {
            AvailabilityCellView c = cellView as AvailabilityCellView;
            c.WillRecycle();
        }
    }
}
