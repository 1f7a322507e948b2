/*
 * Feeds a list of customers to an EnhancedScroller as fixed-height rows, each drawn by a recycled
 * CellView. SetList replaces the rows and reloads the scroller. The scroller then calls back for
 * the row count, the row size and each cell, and GetCellView hands each cell its Data.
 */
using System.Collections.Generic;
using App;
using EnhancedUI.EnhancedScroller;
using UnityEngine;

namespace CustomersListScroller
{
    public class ScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        /// <summary>
        /// Every row uses this height, for example 195 units per customer.
        /// </summary>
        [SerializeField] private float cellHeight = 195;

        private List<Data> _data;

        public EnhancedScroller scroller;

        public CellView CellViewPrefab;

        private void Awake()
        {
            // Registering the delegate in Awake lets SetList work even when it is called before
            // Start.
            scroller.Delegate = this;
            _data = new List<Data>();
        }

        private void Start()
        {
        }


        public int GetNumberOfCells(EnhancedScroller scroller)
        {
            return _data.Count;
        }

        /// <summary>
        /// Gives the same count as the delegate overload, for callers that have no scroller
        /// reference.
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
            // The scroller reuses a pooled view of the prefab when it has one, so SetData must
            // overwrite every shown value.
            var cellView = scroller.GetCellView(CellViewPrefab) as CellView;

            cellView.SetData(_data[dataIndex]);

            return cellView;
        }

        /// <summary>
        /// Null or empty input leaves the list empty, and the scroller still reloads to show no
        /// rows. Each user gets the same openedFromAdminPanel value.
        /// </summary>
        public void SetList(List<User> customers, bool openedFromAdminPanel = false)
        {
            _data?.Clear();

            if (customers != null && customers.Count > 0)
            {
                for (int i = 0; i < customers.Count; i++)
                {
                    _data.Add(new Data(customers[i], openedFromAdminPanel));
                }
            }

            scroller.ReloadData();
        }
    }
}
