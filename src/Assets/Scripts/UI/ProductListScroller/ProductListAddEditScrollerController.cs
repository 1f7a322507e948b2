/*
 * A row in the product add/edit list that shows a measurement's name. It keeps the row's item, its
 * index and delete and update callbacks. The edit button is wired to OnClick only while the row is
 * enabled.
 */
using System;
using App;
using EnhancedUI.EnhancedScroller;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AdminProductAddEditListScroller
{
    public class MeasurementCellView : EnhancedScrollerCellView
    {
        public TMP_Text measurement;

        public Button edit;

        private AppStateMachine _sm;

        private MeasurementData _data;
        private Action OnDelete;
        private Action<int, string, string> OnUpdate;
        private int index;

        void Start()
        {
            _sm = AppStateMachine.Instance;

        }

        /// <summary>
        /// A recycled row may be filled again; each call replaces the stored item, index and
        /// callbacks.
        /// </summary>
        public void SetData(MeasurementData data, int index, Action onDelete, Action<int, string, string> onUpdate)
        {
            _data = data;
            measurement.text = data.name;
            this.index = index;
            OnDelete = onDelete;
            OnUpdate = onUpdate;

        }

        /// <summary>
        /// The listener is added on enable and removed on disable, so a row that is reused does not
        /// stack duplicate listeners.
        /// </summary>
        private void OnEnable()
        {
            edit.onClick.AddListener(OnClick);
        }

        private void OnDisable()
        {
            edit.onClick.RemoveListener(OnClick);
        }

        private void OnClick()
        {
        }

        private void ChangeNameAndOptionallyIcon()
        {
        }

    }
}
