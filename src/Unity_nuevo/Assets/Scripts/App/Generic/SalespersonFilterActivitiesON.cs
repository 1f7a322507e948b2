/*
 * Runs the open state of an activity filter popup. Enter reads a filter and two callbacks from the
 * state parameters, shows the canvas, wires the buttons, toggles and date selectors, and fills the
 * view from the filter. The controls write into a working filter. Apply hands that filter to the
 * apply callback, Reset hands a new default filter, and either cancel button calls the cancel
 * callback, each then switching this machine off. Picking a date leaves this state for the shared
 * date popup and comes back through the date callbacks, carrying the working filter along.
 */
using System;
using UnityEngine.Events;
using Aldalix.FiniteStateMachine;


namespace App
{
    public class SalespersonFilterActivitiesON : State
    {
        /// <summary>
        /// Working filter edited by the controls; Enter builds it from parameters[0], and the date
        /// callbacks pass it back in when this state is re-entered.
        /// </summary>
        ActivityFilter filter;
        FilterActivities_OnFilterApplied onApplyFilter;
        FilterActivities_OnCancel onCancel;

        //Composition
        protected FilterActivitiesStateMachine _sm;



        public SalespersonFilterActivitiesON(FilterActivitiesStateMachine stateMachine)
            : base("SalespersonFilterActivitiesON", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            // The controls edit this newly built instance rather than the object passed in; after
            // a date pick, the current working filter comes back as parameters[0] and is rebuilt
            // from itself.
            filter = new ActivityFilter((ActivityFilter)parameters[0]);
            onApplyFilter = (FilterActivities_OnFilterApplied)parameters[1];
            onCancel = (FilterActivities_OnCancel)parameters[2];
            _sm.SalespersonFilterActivities_Canvas.enabled = true;

            //Subscribe events
            _sm.SalespersonFilterActivities_Button_Cancel.onClick.AddListener(ClosePopupButtonClicked);
            _sm.SalespersonFilterActivities_Button_Cancel2.onClick.AddListener(ClosePopupButtonClicked);

            _sm.SalespersonFilterActivities_Toggle_Completed.onValueChanged.AddListener(OnToggleCompletedValueChanged);
            _sm.SalespersonFilterActivities_Toggle_Uncompleted.onValueChanged.AddListener(OnToggleUncompletedValueChanged);
            _sm.SalespersonFilterActivities_Toggle_Late.onValueChanged.AddListener(OnToggleLateValueChanged);

            _sm.SalespersonFilterActivities_ButtonSelect_FromDate.OnSelect.AddListener(OnFromDateSelect);
            _sm.SalespersonFilterActivities_ButtonSelect_FromDate.OnClear.AddListener(OnFromDateClear);
            _sm.SalespersonFilterActivities_ButtonSelect_ToDate.OnSelect.AddListener(OnToDateSelect);
            _sm.SalespersonFilterActivities_ButtonSelect_ToDate.OnClear.AddListener(OnToDateClear);

            _sm.SalespersonFilterActivities_Button_Reset.onClick.AddListener(OnButtonResetClicked);
            _sm.SalespersonFilterActivities_Button_Apply.onClick.AddListener(OnButtonApplyClicked);

            // This runs after the listeners are added, so setting the toggles' isOn fires their
            // onValueChanged handlers, which only write back the values just read from the filter.
            UpdateView();
        }

        public override void UpdateLogic()
        {
            base.UpdateLogic();
        }

        public override void Exit()
        {
            base.Exit();
            // Exit removes every listener Enter added; without this, each re-entry after a date
            // pick would add the handlers again, and one click would fire them several times.
            _sm.SalespersonFilterActivities_Canvas.enabled = false;

            //Unsubscribe events
            _sm.SalespersonFilterActivities_Button_Cancel.onClick.RemoveListener(ClosePopupButtonClicked);
            _sm.SalespersonFilterActivities_Button_Cancel2.onClick.RemoveListener(ClosePopupButtonClicked);

            _sm.SalespersonFilterActivities_Toggle_Completed.onValueChanged.RemoveListener(OnToggleCompletedValueChanged);
            _sm.SalespersonFilterActivities_Toggle_Uncompleted.onValueChanged.RemoveListener(OnToggleUncompletedValueChanged);
            _sm.SalespersonFilterActivities_Toggle_Late.onValueChanged.RemoveListener(OnToggleLateValueChanged);

            _sm.SalespersonFilterActivities_ButtonSelect_FromDate.OnSelect.RemoveListener(OnFromDateSelect);
            _sm.SalespersonFilterActivities_ButtonSelect_FromDate.OnClear.RemoveListener(OnFromDateClear);
            _sm.SalespersonFilterActivities_ButtonSelect_ToDate.OnSelect.RemoveListener(OnToDateSelect);
            _sm.SalespersonFilterActivities_ButtonSelect_ToDate.OnClear.RemoveListener(OnToDateClear);

            _sm.SalespersonFilterActivities_Button_Reset.onClick.RemoveListener(OnButtonResetClicked);
            _sm.SalespersonFilterActivities_Button_Apply.onClick.RemoveListener(OnButtonApplyClicked);
        }

        public override bool Validate()
        {
            // Enter casts parameters[0], [1] and [2] directly, so exactly three non-null items of
            // these exact types are required; subclasses fail the GetType comparison.
            if (parameters.Length != 3) { return false; }
            if (parameters[0] == null || parameters[0].GetType() != typeof(ActivityFilter)) { return false; }
            if (parameters[1] == null || parameters[1].GetType() != typeof(FilterActivities_OnFilterApplied)) { return false; }
            if (parameters[2] == null || parameters[2].GetType() != typeof(FilterActivities_OnCancel)) { return false; }

            return true;
        }



        private void ClosePopupButtonClicked()
        {
            // The callback runs before the state change.
            onCancel.Invoke();
            _sm.ChangeState(_sm.salespersonFilterActivitiesStateOFF);
        }

        private void OnButtonResetClicked()
        {
            // Reset ignores the working filter and reports a fresh default ActivityFilter through
            // the apply callback, not the cancel one.
            onApplyFilter.Invoke(new ActivityFilter());
            _sm.ChangeState(_sm.salespersonFilterActivitiesStateOFF);
        }

        private void OnButtonApplyClicked()
        {
            onApplyFilter.Invoke(filter);
            _sm.ChangeState(_sm.salespersonFilterActivitiesStateOFF);
        }

        private void OnToggleCompletedValueChanged(bool value)
        {
            filter.Completed = value;
        }

        private void OnToggleUncompletedValueChanged(bool value)
        {
            filter.Uncompleted = value;
        }

        private void OnToggleLateValueChanged(bool value)
        {
            filter.Late = value;
        }

        private void OnFromDateSelect()
        {
            // Opens the date popup with callbacks bound to this state, then switches this machine
            // off; the popup later calls OnFromDateSelected or OnSelectDateCancel, which re-enter
            // this state.
            SelectDateStateMachine.Instance.ChangeState(
                SelectDateStateMachine.Instance.selectDatePopupON,
                new OnSelectDatePopup_SelectedDate(OnFromDateSelected),
                new OnSelectDatePopup_Cancel(OnSelectDateCancel));

            _sm.ChangeState(_sm.salespersonFilterActivitiesStateOFF);
        }

        private void OnFromDateClear()
        {
            // Only the filter is cleared here; ButtonSelect resets its own display after raising
            // OnClear.
            filter.FromDate = null;
        }

        private void OnFromDateSelected(DateTime date)
        {
            filter.FromDate = date;
            // Re-entering passes the working filter and the original callbacks as the three
            // parameters Validate expects, so Enter redraws the view with the new date.
            _sm.ChangeState(_sm.salespersonFilterActivitiesStateON, filter, onApplyFilter, onCancel);
        }

        private void OnSelectDateCancel()
        {
            // Returns with the working filter unchanged, so toggle edits made before opening the
            // date picker are kept.
            _sm.ChangeState(_sm.salespersonFilterActivitiesStateON, filter, onApplyFilter, onCancel);
        }

        private void OnToDateSelect()
        {
            SelectDateStateMachine.Instance.ChangeState(
                SelectDateStateMachine.Instance.selectDatePopupON,
                new OnSelectDatePopup_SelectedDate(OnToDateSelected),
                new OnSelectDatePopup_Cancel(OnSelectDateCancel));

            _sm.ChangeState(_sm.salespersonFilterActivitiesStateOFF);
        }

        private void OnToDateClear()
        {
            filter.ToDate = null;
        }

        private void OnToDateSelected(DateTime date)
        {
            filter.ToDate = date;
            _sm.ChangeState(_sm.salespersonFilterActivitiesStateON, filter, onApplyFilter, onCancel);
        }

        private void UpdateView()
        {
            // A missing date passes null, which makes the selector show its empty panel and blank
            // text; a set date is shown in DateTimeUtility's long format.
            _sm.SalespersonFilterActivities_ButtonSelect_FromDate.Display(filter.FromDate == null ? null : DateTimeUtility.GetFormattedDate_Long(filter.FromDate.Value));
            _sm.SalespersonFilterActivities_ButtonSelect_ToDate.Display(filter.ToDate == null ? null : DateTimeUtility.GetFormattedDate_Long(filter.ToDate.Value));

            _sm.SalespersonFilterActivities_Toggle_Completed.isOn = filter.Completed;
            _sm.SalespersonFilterActivities_Toggle_Uncompleted.isOn = filter.Uncompleted;
            _sm.SalespersonFilterActivities_Toggle_Late.isOn = filter.Late;
        }

    }
}
