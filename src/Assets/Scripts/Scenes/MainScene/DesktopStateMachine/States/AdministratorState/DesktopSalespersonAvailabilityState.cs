using UnityEngine;
using App;

namespace Desktop
{
    /// <summary>
    /// Lets the signed-in salesperson pick which of their schedules is active, delete schedules, or
    /// move on to creating one.
    /// </summary>
    public class DesktopSalespersonAvailabilityState : Aldalix.FiniteStateMachine.State
    {
        #region Fields

        /// <summary>
        /// The state machine the state is belongs to
        /// </summary>
        private DesktopStateMachine _sm;

        /// <summary>
        /// The salesperson object, his availability schedules is supposed to be edited
        /// </summary>
        private User _salesperson;

        /// <summary>
        /// The schedule to be saved as the default one untill further ones is made by the user
        /// </summary>
        private Schedule _selectedSchedule;

        #endregion

        #region Constructors

        public DesktopSalespersonAvailabilityState(DesktopStateMachine stateMachine) : base(nameof(DesktopSalespersonAvailabilityState), stateMachine)
        {
            _sm = stateMachine;
        }

        #endregion

        #region Public Methods

        public override void Enter()
        {
            base.Enter();

            _sm.SalespersonViewsAvailability_Canvas.enabled = true;
            
            // Every listener added here is removed in Exit, so entering again does not stack
            // duplicate handlers.
            _sm.SalespersonViewsAvailability_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsAvailability_Button_AddSchedule.onClick.AddListener(OnButtonAddScheduleClicked);
            _sm.SalespersonViewsAvailability_Button_Save.onClick.AddListener(OnSaveClicked);

            // Read again on every Enter because Clear sets it to null.
            _salesperson = _sm.AuthManager.User;
            Display();
        }

        public override void Exit()
        {
            base.Exit();

            _sm.SalespersonViewsAvailability_Canvas.enabled = false;

            _sm.SalespersonViewsAvailability_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsAvailability_Button_AddSchedule.onClick.RemoveListener(OnButtonAddScheduleClicked);
            _sm.SalespersonViewsAvailability_Button_Save.onClick.RemoveListener(OnSaveClicked);
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Display()
        {
            base.Display();

            // Add list of schedules to the list of schedules
            _sm.SalespersonViewsAvailability_Scroller_Controller.SetList(_salesperson?.AvailableSchedules, _salesperson, OnScheduleSelected, OnScheduleDeleted);
        }
        
        public override void Clear()
        {
            base.Clear();

            _salesperson = null;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Event triggered when the save button is clicked
        /// </summary>
        private void OnSaveClicked()
        {
            // Nothing picked, or the pick is already active: leave without a database write.
            if (_selectedSchedule == null || _selectedSchedule == _salesperson.ActiveSchedule)
            {
                _sm.Back();
                return;
            }

            UpdateActiveSchedule(_selectedSchedule);
        }

        /// <summary>
        /// Event triggered when the add schedules button is clicked
        /// </summary>
        private void OnButtonAddScheduleClicked()
        {
            _sm.ChangeState(_sm.salespersonEditAvailabilityScheduleState);
        }

        /// <summary>
        /// Event triggered when the back button is clicked
        /// </summary>
        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        /// <summary>
        /// Event triggered when a schedule is selected from the list of schedules
        /// </summary>
        /// <param name="schedule">The schedule the user selected</param>
        private void OnScheduleSelected(Schedule schedule)
        {
            _selectedSchedule = schedule;

            _sm.SalespersonViewsAvailability_Scroller_Controller.HandleSelection(schedule);
        }

        /// <summary>
        /// Event triggered when the delete button on a schedule is clicked
        /// </summary>
        /// <param name="schedule">The schedule the user presses the delete button on</param>
        private void OnScheduleDeleted(Schedule schedule)
        {
            // Removed locally first so the user record written next no longer holds this schedule.
            _salesperson.AvailableSchedules.Remove(schedule);
            // Drop the selection too, so Save cannot make a schedule active after it was removed
            // from the list.
            if (_selectedSchedule == schedule) _selectedSchedule = null;
            _sm.StartCoroutine(_salesperson.AddOrUpdateDbWithTask(OnScheduleDeletedSuccess));
        }

        /// <summary>
        /// Updates the active Schedule for the selected schedule as the default schedule
        /// </summary>
        /// <param name="schedule">The schedule to update as the default schedule</param>
        private void UpdateActiveSchedule(Schedule schedule)
        {
            // Set before the write starts so the saved record carries the new active schedule.
            _salesperson.ActiveSchedule = schedule;
            _sm.StartCoroutine(_salesperson.AddOrUpdateDbWithTask(OnSalespersonUpdatedSuccess));
        }
        
        /// <summary>
        /// Event triggered when the salesperson is updated on the database
        /// </summary>
        private void OnSalespersonUpdatedSuccess()
        {
            AppManager.SetLoadingScreen(false);
            // Leaves only once the write has reported success.
            _sm.Back();
        }

        /// <summary>
        /// Event triggered when the schedule is deleted from the database
        /// </summary>
        private void OnScheduleDeletedSuccess()
        {
            AppManager.SetLoadingScreen(false);
            // Redraws the list from the user's schedules, which now lack the deleted one.
            Display();
        }

        #endregion
    }
}
