/*
 * Shows one availability schedule as a scroller row that can be selected, edited or deleted.
 * `SetData` binds the row to its `AvailabilityData` and stores this toggle and this cell back in
 * that data, so the list can reach them. The shared `ToggleGroup` allows only one row to be on at
 * a time. `OnDisable` runs `Clear`, which removes every listener; the button listeners are added
 * again by `OnEnable`.
 */
using UnityEngine.UI;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using TMPro;

namespace Desktop
{
    public class AvailabilityCellView : EnhancedScrollerCellView
    {
        [SerializeField] private TMP_Text label;
        [SerializeField] private Button delete;
        [SerializeField] private Button edit;
        [SerializeField] private Toggle selectToggle;
        [SerializeField] private GameObject unSelectCheckBox;
        [SerializeField] private GameObject selectCheckBox;
        
        private AvailabilityData _data;
        private ToggleGroup _toggleGroup;
        private System.Action<App.Schedule> _onDeleteSchedule;
        private System.Action<App.Schedule> _onScheduleSelected;
        
        /// <summary>
        /// The toggle listener is added before `SetIsOnWithoutNotify`, which does not fire it, so
        /// binding a row that is already selected does not call `onSelectSchedule`; `MarkSelected`
        /// then matches the checkbox images to the flag.
        /// </summary>
        public void SetData(AvailabilityData data, int dataIndex, System.Action<App.Schedule> onSelectSchedule, System.Action<App.Schedule> onDeleteSchedule, ToggleGroup toggleGroup)
        {
            _data = data;
            this.dataIndex = dataIndex;
            _onDeleteSchedule = onDeleteSchedule;
            _onScheduleSelected = onSelectSchedule;
            _toggleGroup = toggleGroup;
            label.text = data.Schedule.Description;
            // Delete is hidden for the salesperson's active schedule, so that schedule cannot be
            // removed from this row.
            delete.gameObject.SetActive(data.Salesperson.ActiveSchedule.Id!=data.Schedule.Id);
            selectToggle.group = _toggleGroup;
            data.SelectedToggle = selectToggle;
            data.LinkedCellView = this;
            selectToggle.onValueChanged.AddListener(OnSelectedChanged);
            selectToggle.SetIsOnWithoutNotify(data.Selected);
            MarkSelected(data.Selected);
        }

        /// <summary>
        /// The listener is removed before `isOn` is set to false, so the reset does not call back
        /// or change `_data.Selected`, and the checkbox images keep their last state.
        /// </summary>
        public void Clear()
        {
            _onScheduleSelected = null;
            selectToggle.onValueChanged.RemoveListener(OnSelectedChanged);
            delete.onClick.RemoveListener(OnButtonDeleteClick);
            edit.onClick.RemoveListener(OnButtonEditClick);
            selectToggle.isOn = false;
        }

        /// <summary>
        /// Only turning the toggle on reports a selection; turning it off, for example when another
        /// toggle in the group turns on, just updates the flag and the checkboxes.
        /// </summary>
        private void OnSelectedChanged(bool isOn)
        {
            if (isOn)
            {
                _onScheduleSelected.Invoke(_data.Schedule);
            }
            _data.Selected = isOn;
            MarkSelected(isOn);
        }

        public void MarkSelected(bool isOn)
        {
            selectCheckBox.SetActive(isOn);
            unSelectCheckBox.SetActive(!isOn);
        }

        private void OnButtonDeleteClick()
        {
            _onDeleteSchedule?.Invoke(_data.Schedule);
        }

        /// <summary>
        /// Opens the edit state with this row's data index as its argument.
        /// </summary>
        private void OnButtonEditClick()
        {
            DesktopStateMachine sm = DesktopStateMachine.Instance;
            sm.ChangeState(sm.salespersonEditAvailabilityScheduleState,dataIndex);
        }
        private void OnEnable()
        {
            delete.onClick.AddListener(OnButtonDeleteClick);
            edit.onClick.AddListener(OnButtonEditClick);
        }

        private void OnDisable()
        {
            Clear();
        }

        public void WillRecycle()
        {
            //Do nothing
        }
    }
}
