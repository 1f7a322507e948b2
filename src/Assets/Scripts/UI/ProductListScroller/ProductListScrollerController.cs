/*
 * Feeds a list of products into an EnhancedScroller as CellView rows of one fixed size. SetList
 * wraps each product in a Data, destroys the textures cached on the previous Data and reloads the
 * scroller. Scroller callbacks bind a cell to its Data when it becomes visible, blank its icon
 * when hidden and cancel its download before reuse.
 */
using App;
using EnhancedUI.EnhancedScroller;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AdminProductListScroller
{
    public class ScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        /// <summary>
        /// One Data per product, in list order, so a cell's dataIndex indexes it directly.
        /// </summary>
        private List<Data> _data = new List<Data>();

        [SerializeField]
        private float cellSize = 220f;

        public EnhancedScroller scroller;

        public CellView CellViewPrefab;

        void Start()
        {
            scroller.Delegate = this;
            // Start replaces _data with an empty list, so SetList must come after Start.
            _data = new List<Data>();

            scroller.cellViewVisibilityChanged = CellViewVisibilityChanged;
            scroller.cellViewWillRecycle = CellViewWillRecycle;
        }

        public int GetNumberOfCells(EnhancedScroller scroller)
        {
            return _data.Count;
        }

        /// <summary>
        /// Same count without the scroller argument, for callers outside the delegate interface.
        /// </summary>
        public int GetNumberOfCells()
        {
            return _data.Count;
        }

        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            return scroller.GetCellView(CellViewPrefab) as CellView;
        }

        public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
        {
            // Every row gets the same size, set in the inspector and 220 by default.
            return cellSize;
        }

        public void SetList(List<Product> products)
        {
            ClearList();

            // Null or empty input leaves _data empty, and ReloadData then shows no rows.
            if (products != null && products.Count > 0)
            {
                for (int i = 0; i < products.Count; i++)
                {
                    _data.Add(new Data { Product = products[i] });
                }
            }

            scroller.ReloadData();
        }

        private void ClearList()
        {
            StorageManager _sm = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.StorageManager : AppStateMachine.Instance.StorageManager;

            foreach (Data data in _data)
            {
                // Destroys downloaded textures to free them but never the shared default icon,
                // which cells also use as their fallback.
                if (data.Texture && data.Texture != _sm.DefaultIcon)
                {
                    GameObject.Destroy(data.Texture);
                    data.Texture = null;
                }
            }

            _data.Clear();
        }

        private void CellViewVisibilityChanged(EnhancedScrollerCellView cellView)
        {
            CellView productListCell = cellView as CellView;
            // Visible cells get their Data and start or reuse their icon; hidden ones drop back to
            // the white placeholder.
            if (productListCell.active)
            {
                productListCell.SetData(_data[productListCell.dataIndex], productListCell.dataIndex);
            }
            else
            {
                productListCell.ClearIcon();
            }
        }

        private void CellViewWillRecycle(EnhancedScrollerCellView cellView)
        {
            CellView productListCell = cellView as CellView;
            productListCell.WillRecycle();
        }

    }
}
