/*
 * Switches a UI element's layout between two template RectTransforms, one for landscape and one
 * for portrait, by copying the template's anchors, position, size and pivot. Each instance adds
 * itself to a shared static list on Awake. One static handler, hooked to the screen manager's
 * safe-area and resolution events, reapplies the layout to every listed instance. Start applies
 * the layout once, and OnDestroy drops the instance and unhooks the handler when the list becomes
 * empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace App
{
    [RequireComponent(typeof(RectTransform))]
    public class LayoutHelper : AppComponent
    {
        /// <summary>
        /// Shared by all instances and walked by SafeAreaChanged, so an entry stays here until
        /// OnDestroy removes it.
        /// </summary>
        static List<LayoutHelper> helpers = new List<LayoutHelper>();

        [SerializeField] RectTransform _portraitTransform;
        public RectTransform PortraitTransform { get => _portraitTransform; set => _portraitTransform = value; }

        [SerializeField] RectTransform _landscapeTransform;
        public RectTransform LandscapeTransform { get => _landscapeTransform; set => _landscapeTransform = value; }

        RectTransform rectTransform;

        protected void Awake()
        {
            base.Awake();
            if (!helpers.Contains(this))
                helpers.Add(this);
            rectTransform = GetComponent<RectTransform>();
            // The handler is static, so removing it before adding keeps it registered only once
            // however many helpers wake, and one call per event then updates every helper.
            ScreenManager.onSafeAreaChange.RemoveListener(SafeAreaChanged);
            ScreenManager.onSafeAreaChange.AddListener(SafeAreaChanged);
            ScreenManager.onResolutionChange.RemoveListener(SafeAreaChanged);
            ScreenManager.onResolutionChange.AddListener(SafeAreaChanged);
        }

        void OnDestroy()
        {
            if (helpers != null && helpers.Contains(this))
                helpers.Remove(this);
            // The listeners are removed only after the last helper is gone, because the single
            // static handler serves all the others.
            if (helpers == null || helpers.Count == 0)
            {
                ScreenManager.onSafeAreaChange.RemoveListener(SafeAreaChanged);
                ScreenManager.onResolutionChange.RemoveListener(SafeAreaChanged);
            }
        }

        protected void Start()
        {
            base.Start();

            ApplyOrientation();
        }

        private void Update()
        {
            if (helpers[0] != this) return;
        }

        void ApplyOrientation()
        {
            Rect safeArea = safeArea = Screen.safeArea;

            // If either template is unassigned, the element keeps its current layout.
            if (rectTransform == null || LandscapeTransform == null || PortraitTransform == null) return;

            // A square safe area counts as portrait: 1080 by 2340 gives portrait and 2340 by 1080
            // gives landscape.
            if (safeArea.width > safeArea.height)
            {
                rectTransform.anchorMin = LandscapeTransform.anchorMin;
                rectTransform.anchorMax = LandscapeTransform.anchorMax;
                rectTransform.anchoredPosition = LandscapeTransform.anchoredPosition;
                rectTransform.sizeDelta = LandscapeTransform.sizeDelta;
                rectTransform.pivot = LandscapeTransform.pivot;
            }
            else
            {
                rectTransform.anchorMin = PortraitTransform.anchorMin;
                rectTransform.anchorMax = PortraitTransform.anchorMax;
                rectTransform.anchoredPosition = PortraitTransform.anchoredPosition;
                rectTransform.sizeDelta = PortraitTransform.sizeDelta;
                rectTransform.pivot = PortraitTransform.pivot;
            }
        }

        static void SafeAreaChanged()
        {
            for (int i = 0; i < helpers.Count; i++)
                helpers[i].ApplyOrientation();
        }
    }
}
