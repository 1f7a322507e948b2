/*
 * Displays one time-zone row in a recycling scroller, showing its display name and a checked or
 * unchecked box. SetData links the row and this cell in both directions so a controller can later
 * update the toggle and boxes, then it attaches the toggle listener. Clear detaches the listener
 * and also runs on disable.
 */
using UnityEngine.UI;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using App;
using System;
using TMPro;

namespace Desktop
{
    public class TimeZoneCellView : EnhancedScrollerCellView
    {
        [SerializeField] private TMP_Text timeZoneLabel;
        [SerializeField] private Toggle selectToggle;    
        [SerializeField] private GameObject unSelectCheckBox;
        [SerializeField] private GameObject selectCheckBox;

        private ToggleGroup _toggleGroup;
        private TimeZoneData _data;
        private Action<string> _onTimeZoneSelected;


        private void OnDisable()
        {
            Clear();
        }

        public void SetData(TimeZoneData data, int dataIndex, Action<string> onTimeZoneSelected, ToggleGroup toggleGroup)
        {
            this.dataIndex = dataIndex;
            _data = data;
            _toggleGroup = toggleGroup;
            timeZoneLabel.text = data.TimeZoneInfo.DisplayNameIOS(data.TimeZoneIndex);
            selectToggle.group = _toggleGroup;
            data.SelectedToggle = selectToggle;
            data.LinkedCellView = this;

            // Clear drops any listener left from a previous binding so a reused cell never holds
            // two. The callback is assigned after it because Clear sets it to null.
            Clear();
            selectToggle.SetIsOnWithoutNotify(data.Selected);
            selectToggle.onValueChanged.AddListener(OnSelectedChanged);
            _onTimeZoneSelected = onTimeZoneSelected;
            MarkSelected(data.Selected);
        }

        public void Clear()
        {
            _onTimeZoneSelected = null;
            selectToggle.onValueChanged.RemoveListener(OnSelectedChanged);
        }

        private void OnSelectedChanged(bool isOn)
        {
            if (isOn)
            {
                // Only turning on reports the zone. Turning off, as a toggle group does to the
                // previous choice, just updates the row and the boxes.
                _onTimeZoneSelected(_data.TimeZoneIndex);
            }
            _data.Selected = isOn;
            MarkSelected(isOn);
        }

        public void MarkSelected(bool isOn)
        {
            selectCheckBox.SetActive(isOn);
            unSelectCheckBox.SetActive(!isOn);
        }

        public void WillRecycle()
        {
        }
    }

}
