// Stand-in for EnhancedScroller (EnhancedUI.EnhancedScroller, echo17): a list whose rows its delegate gives.
// ReloadData asks the delegate for the count, the sizes and a cell view for every row (no virtualization:
// all rows are live objects under the scroller's Container, in order); old rows are recycled and reused.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace EnhancedUI.EnhancedScroller
{
    public delegate void CellViewVisibilityChangedDelegate(EnhancedScrollerCellView cellView);
    public delegate void CellViewWillRecycleDelegate(EnhancedScrollerCellView cellView);

    public interface IEnhancedScrollerDelegate
    {
        int GetNumberOfCells(EnhancedScroller scroller);
        float GetCellViewSize(EnhancedScroller scroller, int dataIndex);
        EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex);
    }

    public class EnhancedScrollerCellView : MonoBehaviour
    {
        [SerializeField] public string cellIdentifier;
        [NonSerialized] public int cellIndex;
        [NonSerialized] public int dataIndex;
        [NonSerialized] public bool active;

        public virtual void RefreshCellView() { }
    }

    [RequireComponent(typeof(ScrollRect))]
    public class EnhancedScroller : MonoBehaviour
    {
        public enum ScrollDirectionEnum { Vertical, Horizontal }
        public enum LoopJumpDirectionEnum { Closest, Up, Down }
        public enum TweenType { immediate, linear, easeInSine, easeOutSine, easeInOutSine }

        [SerializeField] public ScrollDirectionEnum scrollDirection;
        [SerializeField] public float spacing;
        [SerializeField] public RectOffset padding = new RectOffset();

        public CellViewVisibilityChangedDelegate cellViewVisibilityChanged;
        public CellViewWillRecycleDelegate cellViewWillRecycle;

        IEnhancedScrollerDelegate _delegate;
        bool reloadData;
        ScrollRect scrollRect;
        RectTransform container;
        Transform recycledContainer;
        readonly List<EnhancedScrollerCellView> activeCellViews = new List<EnhancedScrollerCellView>();
        readonly List<EnhancedScrollerCellView> recycledCellViews = new List<EnhancedScrollerCellView>();
        // The prefab each cell was made from: a recycled cell is reused only for its own prefab (the scene
        // gives each prefab its own cellIdentifier; here prefabs are made without one).
        readonly Dictionary<EnhancedScrollerCellView, EnhancedScrollerCellView> prefabOf = new Dictionary<EnhancedScrollerCellView, EnhancedScrollerCellView>();
        readonly List<float> cellSizes = new List<float>();
        float contentSize;
        float scrollPosition;
        int tweenId;

        // Setting the delegate reloads the data on the next Update, as in EnhancedScroller.
        public IEnhancedScrollerDelegate Delegate { get => _delegate; set { _delegate = value; reloadData = true; } }

        public ScrollRect ScrollRect { get { Setup(); return scrollRect; } }
        public RectTransform Container { get { Setup(); return container; } }

        public float ScrollRectSize
        {
            get
            {
                var r = ((RectTransform)transform).rect;
                return scrollDirection == ScrollDirectionEnum.Vertical ? r.height : r.width;
            }
        }

        public float ScrollSize => Mathf.Max(contentSize - ScrollRectSize, 0);

        public float ScrollPosition
        {
            get => scrollPosition;
            set
            {
                scrollPosition = Mathf.Clamp(value, 0, ScrollSize);
                var rect = ScrollRect;
                if (scrollDirection == ScrollDirectionEnum.Vertical) rect.verticalNormalizedPosition = 1f - NormalizedScrollPosition;
                else rect.horizontalNormalizedPosition = NormalizedScrollPosition;
            }
        }

        public float NormalizedScrollPosition => scrollPosition <= 0 ? 0 : scrollPosition / ScrollSize;

        void Awake() => Setup();

        void Update()
        {
            if (reloadData) ReloadData();
        }

        void Setup()
        {
            if (container) return;
            scrollRect = GetComponent<ScrollRect>();
            var go = new GameObject("Container");
            container = (RectTransform)go.transform;
            container.SetParent(transform, false);
            scrollRect.content = container;
            scrollRect.onValueChanged.AddListener(v => scrollPosition =
                Mathf.Clamp((scrollDirection == ScrollDirectionEnum.Vertical ? 1f - v.y : v.x) * ScrollSize, 0, ScrollSize));
            var recycled = new GameObject("Recycled Cells");
            recycled.transform.SetParent(transform, false);
            recycled.SetActive(false);
            recycledContainer = recycled.transform;
        }

        public void ReloadData(float scrollPositionFactor = 0)
        {
            reloadData = false;
            Setup();
            RecycleAllCells();
            cellSizes.Clear();
            float start = scrollDirection == ScrollDirectionEnum.Vertical ? padding.top : padding.left;
            if (_delegate != null)
            {
                int count = _delegate.GetNumberOfCells(this);
                for (int i = 0; i < count; i++) cellSizes.Add(_delegate.GetCellViewSize(this, i));
                contentSize = start + cellSizes.Sum() + spacing * Math.Max(count - 1, 0)
                    + (scrollDirection == ScrollDirectionEnum.Vertical ? padding.bottom : padding.right);
                container.sizeDelta = scrollDirection == ScrollDirectionEnum.Vertical
                    ? new Vector2(container.sizeDelta.x, contentSize) : new Vector2(contentSize, container.sizeDelta.y);
                for (int i = 0; i < count; i++) AddCellView(i);
            }
            else contentSize = 0;
            ScrollPosition = scrollPositionFactor * ScrollSize;
        }

        void AddCellView(int cellIndex)
        {
            // The data index is always the cell index here; in EnhancedScroller the two differ
            // only when looping repeats the data.
            var cellView = _delegate.GetCellView(this, cellIndex, cellIndex);
            cellView.cellIndex = cellIndex;
            cellView.dataIndex = cellIndex;
            cellView.active = true;
            var rt = (RectTransform)cellView.transform;
            rt.SetParent(container, false);
            rt.SetAsLastSibling();
            float size = cellSizes[cellIndex], position = CellStart(cellIndex);
            if (scrollDirection == ScrollDirectionEnum.Vertical)
            {
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, size);
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -position);
            }
            else
            {
                rt.sizeDelta = new Vector2(size, rt.sizeDelta.y);
                rt.anchoredPosition = new Vector2(position, rt.anchoredPosition.y);
            }
            activeCellViews.Add(cellView);
            cellViewVisibilityChanged?.Invoke(cellView);
        }

        float CellStart(int cellIndex)
        {
            float position = scrollDirection == ScrollDirectionEnum.Vertical ? padding.top : padding.left;
            for (int i = 0; i < cellIndex; i++) position += cellSizes[i] + spacing;
            return position;
        }

        // A recycled cell made from this prefab, else a new copy of it under the Container.
        public EnhancedScrollerCellView GetCellView(EnhancedScrollerCellView cellPrefab)
        {
            Setup();
            recycledCellViews.RemoveAll(c => !c);
            var cellView = recycledCellViews.FirstOrDefault(c => prefabOf.TryGetValue(c, out var p) && p == cellPrefab);
            if (cellView != null)
            {
                recycledCellViews.Remove(cellView);
                cellView.transform.SetParent(container, false);
                return cellView;
            }
            cellView = Instantiate(cellPrefab, container, false);
            cellView.transform.localPosition = Vector3.zero;
            cellView.transform.localRotation = Quaternion.identity;
            cellView.transform.localScale = Vector3.one;
            cellView.gameObject.SetActive(true);
            prefabOf[cellView] = cellPrefab;
            return cellView;
        }

        void RecycleAllCells()
        {
            foreach (var cellView in activeCellViews.ToList())
            {
                if (!cellView) continue;
                cellViewWillRecycle?.Invoke(cellView);
                recycledCellViews.Add(cellView);
                cellView.transform.SetParent(recycledContainer, false);
                cellView.dataIndex = 0;
                cellView.cellIndex = 0;
                cellView.active = false;
                cellViewVisibilityChanged?.Invoke(cellView);
            }
            activeCellViews.Clear();
        }

        public void RefreshActiveCellViews()
        {
            foreach (var cellView in activeCellViews.ToList())
                if (cellView) cellView.RefreshCellView();
        }

        // Destroys all cell views, active and recycled.
        public void ClearAll()
        {
            foreach (var cellView in activeCellViews.Concat(recycledCellViews).ToList())
                if (cellView) DestroyImmediate(cellView.gameObject);
            activeCellViews.Clear();
            recycledCellViews.Clear();
            prefabOf.Clear();
        }

        public void SetScrollPositionImmediately(float scrollPosition) => ScrollPosition = scrollPosition;

        /// <summary>
        /// loopJumpDirection and forceCalculateRange are ignored, since this stub has no looping,
        /// which EnhancedScroller offers through its Loop setting.
        /// </summary>
        public void JumpToDataIndex(int dataIndex, float scrollerOffset = 0, float cellOffset = 0, bool useSpacing = true,
            TweenType tweenType = TweenType.immediate, float tweenTime = 0f, Action jumpComplete = null,
            LoopJumpDirectionEnum loopJumpDirection = LoopJumpDirectionEnum.Closest, bool forceCalculateRange = false)
        {
            float target = 0;
            if (dataIndex >= 0 && dataIndex < cellSizes.Count)
            {
                float cellSize = cellSizes[dataIndex] + (useSpacing ? spacing : 0);
                target = CellStart(dataIndex) + cellOffset * cellSize - scrollerOffset * ScrollRectSize;
                if (scrollerOffset == 1f) target += scrollDirection == ScrollDirectionEnum.Vertical ? padding.bottom : padding.right;
            }
            target = Mathf.Clamp(target, 0, ScrollSize);
            int id = ++tweenId;
            if (tweenType == TweenType.immediate || tweenTime <= 0)
            {
                ScrollPosition = target;
                jumpComplete?.Invoke();
                return;
            }
            float from = scrollPosition, elapsed = 0;
            FrameLoop.EveryFrame(() =>
            {
                if (id != tweenId || !this) return false;
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / tweenTime);
                ScrollPosition = from + (target - from) * Ease(tweenType, t);
                if (t < 1) return true;
                jumpComplete?.Invoke();
                return false;
            });
        }

        static float Ease(TweenType type, float t)
        {
            switch (type)
            {
                case TweenType.easeInSine: return 1 - Mathf.Cos(t * Mathf.PI / 2);
                case TweenType.easeOutSine: return Mathf.Sin(t * Mathf.PI / 2);
                case TweenType.easeInOutSine: return -(Mathf.Cos(Mathf.PI * t) - 1) / 2;
                default: return t;
            }
        }
    }
}

namespace EnhancedScrollerDemos.SuperSimpleDemo
{
    // The demo's row data (the project names the demo's namespace).
    public class SimpleData
    {
    }
}
