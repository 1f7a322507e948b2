using System;
using System.Collections.Generic;
using System.Linq;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    /// <summary>
    /// Supplies rows to the scroller. Cells are bound in the visibility callback, not in
    /// GetCellView.
    /// </summary>
    public class PreferredModelScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        [SerializeField] 
        private float cellSize = 300;
        public EnhancedScroller scroller;
        public PreferredModelCellView CellViewPrefab;
        public ToggleGroup ToggleGroup;
        private List<ModelData> _data = new();
        private Action<ProductModel> _onModelSelected;
        
        #region Unity Functions
        // Start is called before the first frame update.
        private void Start()
        {
            // tell the scroller that this script will be its delegate
            scroller.Delegate = this;
            // SetData and Clear happen in this handler, so cells get no data without it.
            scroller.cellViewVisibilityChanged = CellViewVisibilityChanged;
            // Lets a cell cancel its icon download before it is reused for another row.
            scroller.cellViewWillRecycle = CellViewWillRecycle;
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

        /// <summary>
        /// The callback is handed to a cell only when that cell is bound. Cells already visible
        /// keep the old one until they rebind.
        /// </summary>
        public void SetDelegates(Action<ProductModel> onModelSelected)
        {
            _onModelSelected = onModelSelected;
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
            return scroller.GetCellView(CellViewPrefab) as PreferredModelCellView;
        }

        /// <summary>
        /// This tells the scroller what the size of a given cell will be. Cells can have different sizes, allowing for checkerboard, masonry or other layout logic.
        /// </summary>
        /// <param name="scroller">The scroller that is requesting the cell size</param>
        /// <param name="dataIndex">The index of the cell that the scroller is requesting the size for</param>
        /// <returns></returns>
        public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
        {
            return cellSize;
        }
        
        /// <summary>
        /// With a project, row 0 is always the Undecided entry, followed by one row per model.
        /// Without a project the list stays empty even if models are given.
        /// </summary>
        public void SetList(List<ProductModel> models, Project project= null)
        {
            ClearList();
            if (project != null)
            {
                _data.Add(new ModelData{Project = project});
            }
            if(project != null &&  models != null && models.Count > 0)
            {
                for (int i = 0; i < models.Count; i++)
                {
                    _data.Add(new ModelData{ProductModel = models[i], Project = project});
                }
            }

            // Index 0 scrolls the list back to the start.
            scroller.ReloadData(0);
        }

        /// <summary>
        /// Destroys the textures loaded for the rows but never the shared default icon, which
        /// OnTextureGot may store in a row.
        /// </summary>
        private void ClearList()
        {
            var defaultIcon = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.StorageManager.DefaultIcon : AppStateMachine.Instance.StorageManager.DefaultIcon;
            foreach (var data in _data)
            {
                if (data.Texture && data.Texture != defaultIcon)
                {
                    Destroy(data.Texture);
                    data.Texture = null;
                }
            }
            _data.Clear();
        }

        public void SelectFirstCellView()
        {
            if (_data == null || _data.Count < 1)
            {
                return;
            }
            // Index 0 is the Undecided row.
            var cellView = _data[0];
            if (cellView.SelectedToggle)
            {
                // Setting isOn with notification runs the cell's listener, which reports the
                // selection.
                cellView.SelectedToggle.isOn = true;
            }

            cellView.LinkedCellView?.MarkSelected(true);
            cellView.Selected = true;
            DeselectAllExceptFirst();
        }

        private void DeselectAllExceptFirst()
        {
            if (_data == null || _data.Count < 1)
            {
                return;
            }
            for (var index = 1; index < _data.Count; index++)
            {
                _data[index].SelectedToggle?.SetIsOnWithoutNotify(false);
                _data[index].LinkedCellView?.MarkSelected(false);
                _data[index].Selected = false;
            }
        }
        /// <summary>
        /// A null model selects the Undecided row. If no row's Id matches, nothing stays selected.
        /// </summary>
        public void HandleSelection(ProductModel model)
        {
            if (model == null)
            {
                SelectFirstCellView();
                return;
            }
            
            if (_data == null || _data.Count < 1)
            {
                return;
            }

            // These updates skip notification, so applying an outside selection never calls the
            // selection callback again.
            _data[0].SelectedToggle?.SetIsOnWithoutNotify(false);
            _data[0].Selected = false;
            _data[0].LinkedCellView?.MarkSelected(false);

            // The loop starts at 1 because row 0 has no ProductModel, and reading its Id would
            // throw.
            for (var index = 1; index < _data.Count; index++)
            {
                if (_data[index].ProductModel.Id.Equals(model.Id))
                {
                    _data[index].SelectedToggle?.SetIsOnWithoutNotify(true);
                    _data[index].Selected = true;
                    _data[index].LinkedCellView?.MarkSelected(true);
                }
                else
                {
                    _data[index].SelectedToggle?.SetIsOnWithoutNotify(false);
                    _data[index].Selected = false;
                    _data[index].LinkedCellView?.MarkSelected(false);
                }
            }
        }

        #endregion

        #region Scroller events

        private void CellViewVisibilityChanged(EnhancedScrollerCellView cellView)
        {
            var cell = cellView as PreferredModelCellView;
            if (cell.active)
            {
                // cell.dataIndex indexes _data directly, so _data must not change without a
                // ReloadData.
                cell.SetData(_data[cell.dataIndex],cell.dataIndex, _onModelSelected, ToggleGroup);
            }
            else
            {
                cell.Clear();
            }
        }
        
        private void CellViewWillRecycle(EnhancedScrollerCellView cellView)
        {
            var cell = cellView as PreferredModelCellView;
            cell.WillRecycle();
        }

        #endregion
    }
}
