/*
 * Feeds a scroller with measurement rows. Awake registers the controller as the scroller's
 * delegate. SetList rebuilds the row items from a project's measurements and reloads, and the
 * scroller then asks for the row count, the fixed row height and a recycled cell filled with each
 * row's item.
 */
using EnhancedUI.EnhancedScroller;
using System.Collections.Generic;
using UnityEngine;

namespace ARMeasurementListScroller
{
    public class ScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        private List<Data> _data;

        public EnhancedScroller scroller;

        public CellView CellViewPrefab;
        public float cellHeight = 246f;

        private void Awake()
        {
            scroller.Delegate = this;
        }

        private void Start()
        {
            // The list is created here, so SetList and the count methods must not run before
            // Start.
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
            CellView measurementCellView = scroller.GetCellView(CellViewPrefab) as CellView;
            measurementCellView.SetData(_data[dataIndex]);
            return measurementCellView;
        }

        public void SetList(App.Project project)
        {
            _data.Clear();

            // A null project leaves the list empty, and null measurements are skipped, so row
            // indices follow only the non-null entries.
            if (project != null)
                for (int i = 0; i < project.Measurements.Count; i++)
                    if (project.Measurements[i] != null)
                        _data.Add(new Data(project.Measurements[i]));

            scroller.ReloadData();
        }
    }
}
