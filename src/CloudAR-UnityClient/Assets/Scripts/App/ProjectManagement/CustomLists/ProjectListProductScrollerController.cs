/*
 * Drives a fixed-height EnhancedScroller list of products whose first row carries no product.
 * SetList rebuilds the backing list and reloads the scroller, which then asks this controller for
 * the row count, the row size and pooled cell views. As cells become visible they get their Data
 * and a click callback, and hidden cells drop their icon. A click moves the desktop or mobile
 * state machine to its name-your-project state with the row's product id, which is null for the
 * first row.
 */
using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using UnityEngine;

namespace ProductListScroller 
{
    /// <summary>
    /// Row payload; Texture is filled in elsewhere and destroyed by ClearList unless it is the
    /// storage manager's default icon.
    /// </summary>
    public class Data 
    {
        public App.Product Product;
        public Texture2D Texture;
        public Data(App.Product product)
        {
            Product = product;
        }
    }
    
    public class ScrollerController : MonoBehaviour, IEnhancedScrollerDelegate 
    {
        [SerializeField] private float cellHeight = 293;
        
        public EnhancedScroller scroller;
        public CellView CellViewPrefab;
		
        private List<Data> _data = new List<Data> ();

        #region scroller
        private void Start()
        {
            scroller.Delegate = this;
            _data = new List<Data>();
            scroller.cellViewVisibilityChanged = CellViewVisibilityChanged;                                       
            scroller.cellViewWillRecycle = CellViewWillRecycle;    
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
            return scroller.GetCellView(CellViewPrefab) as CellView;
        }
 
        void CellViewVisibilityChanged(EnhancedScrollerCellView cellView)
        {
            CellView cellView_ = cellView as CellView;;
            
            if (cellView_.active)
            {
                // The callback reads dataIndex when the click happens, not when it is wired, so a
                // recycled cell opens the product it currently shows.
                cellView_.SetData(_data[cellView.dataIndex], () => CellViewClicked(_data[cellView.dataIndex].Product));
            }
            else
            {
                // Cells leaving view clear their icon.
                cellView_.ClearIcon();
            }
        }
        
        void CellViewWillRecycle(EnhancedScrollerCellView cellView)
        {
            (cellView as CellView).WillRecycle();
        }

        #endregion

        public void SetList(List<App.Product> products)
        {
            ClearList();

            // Leading entry with no product: clicking it passes a null id to the name-your-project
            // state, so row 0 exists even when products is null or empty.
            _data.Add(new Data(null));
            if (products != null && products.Count > 0)
            {
                for (int i = 0; i < products.Count; i++)
                {
                    _data.Add(new Data(products[i]));
                }
            }
            // Rebuilds the cells from the new list and jumps back to the start.
            scroller.ReloadData(0);
        }

        private void ClearList()
        {
            // The default icon belongs to the storage manager, so only other textures are
            // destroyed before the list is emptied.
            var storageManager = App.AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.StorageManager : App.AppStateMachine.Instance.StorageManager;

            foreach (var data in _data)
            {
                if (data.Texture && data.Texture != storageManager.DefaultIcon)
                {
                    Destroy(data.Texture);
                    data.Texture = null;
                }
            }
            _data.Clear();
        }

        private void CellViewClicked(App.Product product)
        {
            if (App.AppManager.instance.isDesktop)
            {
                DesktopHandler(product);
                return;
            }
            MobileHandle(product);
        }

        private void MobileHandle(App.Product product)
        {
            var sm = App.AppStateMachine.Instance;
            sm.ChangeState(sm.nameYourProjectState, product?.Id);
        }

        private void DesktopHandler(App.Product product)
        {
            var sm = Desktop.DesktopStateMachine.Instance;
            sm.ChangeState(sm.nameYourProjectState, product?.Id);
        }
    }
}
