/*
 * Feeds a list of product models to an EnhancedScroller as fixed-size cells of one prefab type.
 * Start registers this as the scroller's delegate and its visibility and recycle handlers; the
 * list methods change the backing list and reload the scroller. Cells receive their model and the
 * two callbacks from SetDelegates when they become visible, so SetDelegates should run before
 * cells appear.
 */
using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using UnityEngine;

namespace App
{
    public class AdminModelScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        public EnhancedScroller scroller;
        /// <summary>
        /// Size along the scroll axis given to every cell, whatever its data index.
        /// </summary>
        [SerializeField] private float cellSize = 660.0f;

        public ModelCellView CellViewPrefab;

        private List<ProductModel> _data = new List<ProductModel>();

        private System.Action _onModelChanged;
        private System.Action<ProductModel> _onModelDelete;

        private void Start()
        {
            scroller.Delegate = this;
            scroller.cellViewVisibilityChanged = CellViewVisibilityChanged;
            scroller.cellViewWillRecycle = CellViewWillRecycle;
        }

        public void SetDelegates(System.Action onModelChanged, System.Action<ProductModel> onModelDelete)
        {
            _onModelChanged = onModelChanged;
            _onModelDelete = onModelDelete;
        }

        public int GetNumberOfCells(EnhancedScroller scroller)
        {
            return _data.Count;
        }

        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            // Data is not bound here; CellViewVisibilityChanged fills the cell using its
            // dataIndex.
            return scroller.GetCellView(CellViewPrefab) as ModelCellView;
        }

        public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
        {
            return cellSize;
        }

        public void SetList(List<ProductModel> models)
        {
            // The list is copied element by element, so later changes to the caller's list do not
            // reach the scroller.
            _data?.Clear();
            if (models != null && models.Count > 0)
            {
                for (var i = 0; i < models.Count; i++)
                {
                    _data.Add(models[i]);
                }
            }

            scroller.ReloadData();
        }

        public void AddDataToList(ProductModel model)
        {
            if (model == null)
            {
                return;
            }

            _data.Add(model);

            // Scroll position factor 1 places the view at the end of the list, where the new model
            // was appended.
            scroller.ReloadData(1f);
        }

        public void RemoveDataFromList(ProductModel model)
        {
            if (model == null)
            {
                return;
            }

            if (!_data.Remove(model))
            {
                return;
            }

            // A plain ReloadData resets the scroll to the start, so the old position is saved and
            // restored to keep the view in place after a removal.
            var oldPosition = scroller.ScrollPosition;

            scroller.ReloadData();

            scroller.SetScrollPositionImmediately(oldPosition);
        }

        private void CellViewVisibilityChanged(EnhancedScrollerCellView cellView)
        {
            var modelCell = cellView as ModelCellView;
            if (modelCell.active)
            {
                modelCell.SetData(_data[modelCell.dataIndex], modelCell.dataIndex, _onModelChanged, _onModelDelete);
            }
            else
            {
                modelCell.Clear();
            }
        }

        private void CellViewWillRecycle(EnhancedScrollerCellView cellView)
        {
            var modelCell = cellView as ModelCellView;
            modelCell.WillRecycle();
        }
    }
}
