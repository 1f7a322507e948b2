/*
 * Supplies an EnhancedScroller with fixed-height measurement rows built from one project. SetList
 * destroys the cached thumbnails, rebuilds the row data by pairing each project measurement with
 * the product's required measurement at the same index, and reloads the scroller. Cells get their
 * data when they become visible and are cleared when hidden, and their download is stopped before
 * the scroller recycles them. Opening one row's dot menu closes the menus of the other rows and
 * locks vertical scrolling until it is closed.
 */
using System;
using System.Collections.Generic;
using Desktop;
using EnhancedUI.EnhancedScroller;
using UnityEngine;

namespace App
{
    public class MeasurementsScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        [SerializeField] private EnhancedScroller scroller;
        [SerializeField] private MeasurementsCellView сellViewPrefab;
        [SerializeField] private float cellHeight = 200f;
        
        private List<MeasurementsCellViewData> _data = new List<MeasurementsCellViewData>();
        private Action _onDotMenuClicked;
        private Action _onDelete;

        private void Start()
        {
            scroller.Delegate = this;
            // Any entries added to the list before Start are discarded here.
            _data = new List<MeasurementsCellViewData>();
            scroller.cellViewVisibilityChanged = CellViewVisibilityChanged;
            scroller.cellViewWillRecycle = CellViewWillRecycle;
        }

        public int GetNumberOfCells(EnhancedScroller scroller)
        {
            return _data.Count;
        }
        
        /// <summary>
        /// The same count for callers outside the scroller.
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
            // Returns a pooled or new cell from the prefab; it gets its data later in
            // CellViewVisibilityChanged.
            return scroller.GetCellView(сellViewPrefab) as MeasurementsCellView;
        }
        
        private void CellViewVisibilityChanged(EnhancedScrollerCellView cellView)
        {
            MeasurementsCellView mcellView = cellView as MeasurementsCellView;
            if (mcellView.active)
            {
                // The cell gets this controller's OnDotMenuClicked, which wraps the outside
                // callback with the closing of other rows and the scroll lock.
                mcellView.SetData(_data[cellView.dataIndex], OnDotMenuClicked, _onDelete);
            }
            else
            {
                mcellView.Clear();
            }
        }
        
        private void CellViewWillRecycle(EnhancedScrollerCellView cellView)
        {
            (cellView as MeasurementsCellView).WillRecycle();
        }

        public void SetList(Project project = null, Action onDotMenuClicked = null, Action onDelete = null)
        {
            ClearList();
            _onDotMenuClicked = onDotMenuClicked;
            _onDelete = onDelete;
            
            // A null project leaves the list empty, so the scroller shows no rows.
            if (project != null)
            {
                StorageManager sm = AppManager.instance.isDesktop ? DesktopStateMachine.Instance.StorageManager : AppStateMachine.Instance.StorageManager;
                for (int i = 0; i < project.Measurements.Count; i++)
                {
                    // Pairs by index. With 5 project measurements and 3 required product
                    // measurements, rows 3 and 4 get null and so offer no description.
                    ProductMeasurement pm = project.Product != null && i < project.Product.RequiredMeasurements.Count
                                                ? project.Product.RequiredMeasurements[i]
                                                : null;
                    
                    _data.Add(new MeasurementsCellViewData(project, project.Measurements[i], pm, sm));    
                }
            }
            
            scroller.ReloadData();
        }

        private void ClearList()
        {
            StorageManager sm = AppManager.instance.isDesktop ? DesktopStateMachine.Instance.StorageManager : AppStateMachine.Instance.StorageManager;

            foreach (MeasurementsCellViewData d in _data)
            {
                // Destroys the cached thumbnails, but not the storage manager's shared
                // DefaultIcon.
                if (d.Texture && d.Texture != sm.DefaultIcon)
                {
                    UnityEngine.Object.Destroy(d.Texture);
                    d.Texture = null;
                }
            }
            
            _data.Clear();
        }
        
        private void OnDotMenuClicked(MeasurementsCellViewData clickedCellViewData, bool isOn)
        {
            _onDotMenuClicked?.Invoke();
            if (!isOn)
            {
                scroller.ScrollRect.vertical = true;
                return;
            }
            
            for (int i = 0; i < _data.Count; i++)
            {
                // Matches rows by measurement Id; rows that were never shown have no cell, and ?.
                // skips them.
                if (!_data[i].Measurement.Id.Equals(clickedCellViewData.Measurement.Id))
                {
                    _data[i].RelatedCellView?.ClosePanels();
                }
            }

            scroller.ScrollRect.vertical = false;
        }
    }
}
