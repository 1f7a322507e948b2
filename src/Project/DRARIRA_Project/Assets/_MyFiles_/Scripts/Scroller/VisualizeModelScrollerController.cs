/*
 * Runs a dropdown model picker made of two parts: a button showing the selected model's name and
 * icon, and a panel holding an EnhancedScroller list of SpawnedModel entries. SetList rebuilds the
 * data from product models and forces a layout pass. That pass sizes the panel to fit its cells,
 * up to the space below TopLimit, and allows scrolling only when the content overflows. Cells are
 * bound when the scroller reports them visible, cleared when hidden, and told to stop downloads
 * before recycling. Selection lives both in _selected and in each model's Selected flag, both set
 * by SetSelected, and cells report icon progress back so the button can mirror the selected
 * model's loading state.
 */
using System;
using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using TMPro;
using Aldalix;
using UnityEngine;
using UnityEngine.UI;
using File = System.IO.File;

namespace App
{
    public class VisualizeModelScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        private List<SpawnedModel> _data = new List<SpawnedModel>();

        public EnhancedScroller scroller;

        public VisualModelCellView CellViewPrefab;

        [SerializeField] private float cellSize = 200f;
        public float TopMargin = 16f;

        public ScrollRect ScrollRectComponent;
        public Image ScrollMaskImage;
        public GameObject RaycastBlocker;

        public Button DropdownButton;
        public TMP_Text DropdownLabel;
        public RawImage DropdownIcon;
        public GameObject DropdownLoadingBar;
        public Image DropdownLoadingBarFill;
        public RectTransform DropdownArrow;

        public CanvasGroup DropdownGroup;
        public CanvasGroup PanelGroup;
        public RectTransform PanelRect;
        public RectTransform TopLimit;

        public bool IsOpen { get; private set; }
        /// <summary>
        /// Each cell reads these two flags in RefreshCellView to set its toggle's interactable
        /// state and visibility.
        /// </summary>
        public bool IsInteractable { get; private set; } = true;
        public bool IsSelectionVisible { get; private set; } = true;

        /// <summary>
        /// True when the cells need more height than the panel may take. It is one of the three
        /// conditions ApplyScrollLock checks.
        /// </summary>
        private bool _overflow;
        private SpawnedModel _selected;

        private Action<SpawnedModel> _onModelSelected;

        private AppStateMachine _sm;

        /// <summary>
        /// Starts at -1, so the first non-forced layout pass never matches and always resizes.
        /// </summary>
        private float _lastPanelHeight = -1f;
        /// <summary>
        /// Reused buffer filled by GetWorldCorners on each layout pass.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];

        #region MonoBehaviour

        private void Awake()
        {
            _sm = AppStateMachine.Instance;
        }

        private void Start()
        {
            scroller.Delegate = this;

            // These callbacks are where cells get their data, since GetCellView only hands out a
            // pooled view.
            scroller.cellViewVisibilityChanged = CellViewVisibilityChanged;
            scroller.cellViewWillRecycle = CellViewWillRecycle;
        }

        #endregion

        #region IEnhancedScrollerDelegate

        public int GetNumberOfCells(EnhancedScroller scroller)
        {
            return _data.Count;
        }

        #endregion

        #region Panel visibility

        /// <summary>
        /// Shows or hides the picker's interactive parts: selection toggles, scrolling, the raycast
        /// blocker and the dropdown button. Disabling also closes the panel. RefreshActiveCellViews
        /// makes the visible cells reread IsSelectionVisible.
        /// </summary>
        public void EnableScroll(bool enable)
        {
            IsSelectionVisible = enable;
            ScrollRectComponent.enabled = enable;
            ApplyScrollLock();
            RaycastBlocker.SetActive(enable);

            Color maskColor = ScrollMaskImage.color;
            maskColor.a = enable ? 0.01f : 0f;
            ScrollMaskImage.color = maskColor;

            scroller.RefreshActiveCellViews();

            SetGroupVisible(DropdownGroup, enable);
            if (!enable) ClosePanel();
        }

        public void TogglePanel()
        {
            SetPanelOpen(!IsOpen);
        }

        public void ClosePanel()
        {
            SetPanelOpen(false);
        }

        private void SetPanelOpen(bool open)
        {
            IsOpen = open;

            SetGroupVisible(PanelGroup, open);

            // The arrow turns 180 degrees while the panel is open.
            DropdownArrow.localEulerAngles = open ? new Vector3(0f, 0f, 180f) : Vector3.zero;

            // Layout is recomputed only on open; closing leaves the panel height as it was.
            if (open) RecalculateLayout();
        }

        private static void SetGroupVisible(CanvasGroup group, bool visible)
        {
            group.alpha = visible ? 1f : 0f;
            group.interactable = visible;
            group.blocksRaycasts = visible;
        }

        #endregion

        #region Layout

        public void RecalculateLayout()
        {
            ApplyLayout(false);
        }

        private void ApplyLayout(bool forceReload)
        {
            int count = _data.Count;
            // Example: 3 models, cellSize 200, spacing 10 and padding 8 top and bottom give 3*200
            // + 2*10 + 16 = 636. Zero models give just the padding, because the count of gaps is
            // clamped at 0.
            float contentHeight = count * cellSize + Mathf.Max(count - 1, 0) * scroller.spacing
                                  + scroller.padding.top + scroller.padding.bottom;

            // _corners[0] is TopLimit's bottom-left world corner. Converted into PanelRect's
            // space, its height above the panel's bottom edge, less TopMargin, is the most the
            // panel may grow, and never below 0.
            TopLimit.GetWorldCorners(_corners);
            float topY = PanelRect.InverseTransformPoint(_corners[0]).y;
            float maxHeight = Mathf.Max(topY - PanelRect.rect.yMin - TopMargin, 0f);

            _overflow = contentHeight > maxHeight;
            float target = _overflow ? maxHeight : contentHeight;

            // Scroll lock is reapplied on every pass, before the early return below.
            ApplyScrollLock();

            // An unchanged height skips the resize and reload unless forceReload is set, as
            // SetList does.
            if (!forceReload && Mathf.Approximately(target, _lastPanelHeight))
                return;

            _lastPanelHeight = target;

            PanelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, target);

            scroller.ReloadData();

            // When the list overflows, the selected entry is brought into view after the reload.
            int selectedDataIndex = _selected != null ? _data.IndexOf(_selected) : -1;
            if (_overflow && selectedDataIndex >= 0)
                scroller.JumpToDataIndex(selectedDataIndex);
        }

        #endregion

        #region Dropdown button

        private void RefreshDropdownButton()
        {
            // Fetches the state machine here if Awake has not set it yet.
            if (!_sm)
            {
                _sm = AppStateMachine.Instance;
            }
            
            UpdateDropdownLoading();

            if (_selected == null)
            {
                DropdownLabel.text = string.Empty;
                DropdownIcon.texture = Texture2D.whiteTexture;
                return;
            }

            DropdownLabel.text = string.IsNullOrEmpty(_selected.ProductModel.ModelName)
                ? "Model Name Not Specified"
                : _selected.ProductModel.ModelName;

            // Icon priority runs in this order. A loading icon shows white, and a cached texture
            // shows itself. A model with no icon record shows the default icon, and an icon that
            // is not yet loaded shows white.
            if (_selected.IsIconLoading)
            {
                DropdownIcon.texture = Texture2D.whiteTexture;
            }
            else if (_selected.Texture)
            {
                DropdownIcon.texture = _selected.Texture;
            }
            else if (_selected.ProductModel.Icon == null)
            {
                DropdownIcon.texture = _sm.StorageManager.DefaultIcon;
            }
            else
            {
                DropdownIcon.texture = Texture2D.whiteTexture;
            }
        }

        private void UpdateDropdownLoading()
        {
            bool loading = _selected != null && _selected.IsIconLoading;
            DropdownLoadingBar.SetActive(loading);
            
            if (loading)
                DropdownLoadingBarFill.fillAmount = _selected.IconProgress;
        }

        /// <summary>
        /// Cells call these two methods for every model they show; only the selected model changes
        /// the button.
        /// </summary>
        public void OnCellIconLoaded(SpawnedModel model)
        {
            if (model == _selected) RefreshDropdownButton();
        }

        public void OnCellIconProgress(SpawnedModel model)
        {
            if (model == _selected)
                UpdateDropdownLoading();
        }

        public void SetInteractable(bool value)
        {
            IsInteractable = value;
            ApplyScrollLock();
            scroller.RefreshActiveCellViews();
        }

        /// <summary>
        /// Scrolling is allowed only when the picker is visible, interactable and overflowing, and
        /// then only along the scroller's own direction.
        /// </summary>
        private void ApplyScrollLock()
        {
            bool allowed = IsSelectionVisible && IsInteractable && _overflow;
            bool horizontal = scroller.scrollDirection == EnhancedScroller.ScrollDirectionEnum.Horizontal;
            ScrollRectComponent.horizontal = allowed && horizontal;
            ScrollRectComponent.vertical = allowed && !horizontal;
        }

        #endregion

        #region Data

        /// <summary>
        /// Models are compared by reference. Passing null clears every flag and empties the button.
        /// </summary>
        public void SetSelected(SpawnedModel model)
        {
            foreach (SpawnedModel spawnedModel in _data)
                spawnedModel.Selected = spawnedModel == model;

            _selected = model;
            RefreshDropdownButton();
            scroller.RefreshActiveCellViews();
        }

        public SpawnedModel GetModel(int index)
        {
            // Out-of-range indices return null instead of throwing.
            return index < 0 || index >= _data.Count ? null : _data[index];
        }

        public void SetDelegates(Action<SpawnedModel> onModelSelected)
        {
            _onModelSelected = onModelSelected;
        }

        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            // No data is bound here; CellViewVisibilityChanged binds the cell when it becomes
            // active.
            return scroller.GetCellView(CellViewPrefab) as VisualModelCellView;
        }

        public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
        {
            return cellSize;
        }

        /// <summary>
        /// Models with a null FileName are skipped, so _data indices can differ from models
        /// indices. indexToJump is used as an index into _data.
        /// </summary>
        public void SetList(List<ProductModel> models, int? indexToJump = null)
        {
            ClearList();

            if (models != null && models.Count > 0)
            {
                for (int i = 0; i < models.Count; i++)
                {
                    if (models[i].FileName == null)
                        continue;

                    _data.Add(new SpawnedModel { ProductModel = models[i] });
                }
            }
            RefreshDropdownButton();
            // The forced pass reloads the scroller even if the panel height did not change.
            ApplyLayout(true);

            if (indexToJump != null)
                scroller.JumpToDataIndex(indexToJump.Value);
        }

        private void ClearList()
        {
            if (!_sm)
            {
                _sm = AppStateMachine.Instance;
            }
            foreach (SpawnedModel spawnedModel in _data)
            {
                // Textures made for icons are destroyed. The shared default icon is left alone,
                // since models without their own icon point at it.
                if (spawnedModel.Texture && spawnedModel.Texture != _sm.StorageManager.DefaultIcon)
                {
                    Destroy(spawnedModel.Texture);
                    spawnedModel.Texture = null;
                }
            }

            _data.Clear();
            _selected = null;
            // Resetting IsInteractable here means a new list starts interactable, whatever earlier
            // SetInteractable calls set.
            IsInteractable = true;
        }

        /// <summary>
        /// Returns true if any model before index has the same FileName. It logs the fields of each
        /// model it compares.
        /// </summary>
        private bool CheckIfModelDuplicated(ProductModel model, List<ProductModel> models, int index)
        {
            for (int i = 0; i < index; i++)
            {
                Debug.Log("FileName " + models[i].FileName);
                Debug.Log("FileDisplayName " + models[i].FileDisplayName);
                Debug.Log("Id " + models[i].Id);
                Debug.Log("ModelName " + models[i].ModelName);
                if (model.FileName.Equals(models[i].FileName))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region UI_Delegates

        /// <summary>
        /// When active is true, the cell has just come into view and is bound to the data at its
        /// dataIndex. When false, its toggle listener and icon are cleared.
        /// </summary>
        private void CellViewVisibilityChanged(EnhancedScrollerCellView cellView)
        {
            VisualModelCellView visualModelCellView = cellView as VisualModelCellView;
            if (visualModelCellView.active)
            {
                visualModelCellView.SetData(_data[visualModelCellView.dataIndex], visualModelCellView.dataIndex,
                    _onModelSelected, this);
            }
            else
            {
                visualModelCellView.Clear();
            }
        }

        /// <summary>
        /// Stops the cell's icon download and texture load before the scroller reuses it for
        /// another index.
        /// </summary>
        private void CellViewWillRecycle(EnhancedScrollerCellView cellView)
        {
            VisualModelCellView visualModelCellView = cellView as VisualModelCellView;
            visualModelCellView.WillRecycle();
        }

        #endregion
    }
}
