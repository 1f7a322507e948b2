/*
 * Lets the signed-in salesperson pick an active availability schedule from a dropdown, delete
 * schedules from a list and open the schedule editor. Display rebuilds both the dropdown and the
 * scroller from the user's AvailableSchedules each time. Changing the selection or deleting a
 * schedule edits that user object and saves it, and Display runs again once the save succeeds.
 */
using App;
using System.Collections.Generic;
using TMPro;
using Aldalix.FiniteStateMachine;
using UnityEngine.Events;

public class SalespersonAvailabilityState : State
{
    AppStateMachine _sm;
    /// <summary>
    /// Set from AuthManager.User on Enter and cleared by Clear.
    /// </summary>
    User salesperson;

    public SalespersonAvailabilityState(AppStateMachine stateMachine) : base("SalespersonAvailabilityState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        _sm.SalespersonViewsAvailability_Canvas.enabled = true;
        _sm.SalespersonViewsAvailability_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonViewsAvailability_Button_AddSchedule.onClick.AddListener(OnButtonAddScheduleClicked);
        _sm.SalespersonViewsAvailability_Dropdown_Availabilities.onValueChanged.AddListener(OnDropdownValueChanged);

        salesperson = _sm.AuthManager.User;
        Display();
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        base.Exit();

        _sm.SalespersonViewsAvailability_Canvas.enabled = false;
        _sm.SalespersonViewsAvailability_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonViewsAvailability_Button_AddSchedule.onClick.RemoveListener(OnButtonAddScheduleClicked);
        _sm.SalespersonViewsAvailability_Dropdown_Availabilities.onValueChanged.RemoveListener(OnDropdownValueChanged);
    }

    public override bool Validate()
    {
        return true;
    }

    public override void Display()
    {
        base.Display();

        // Options are rebuilt in list order, so dropdown index i is AvailableSchedules[i], which
        // OnDropdownValueChanged relies on.
        _sm.SalespersonViewsAvailability_Dropdown_Availabilities.ClearOptions();

        if (salesperson != null)
        {
            salesperson.AvailableSchedules?.ForEach((Schedule schedule) =>
            {
                _sm.SalespersonViewsAvailability_Dropdown_Availabilities.options.Add(new TMP_Dropdown.OptionData() { text = schedule.Description });
            });
        }

        // Sets the selection without raising onValueChanged, so showing the screen does not
        // trigger a save; with schedules A, B, C and ActiveScheduleIndex 1, B is shown.
        // RefreshShownValue then updates the caption after the options were edited directly.
        _sm.SalespersonViewsAvailability_Dropdown_Availabilities.SetValueWithoutNotify(salesperson != null ? salesperson.ActiveScheduleIndex : 0);
        _sm.SalespersonViewsAvailability_Dropdown_Availabilities.RefreshShownValue();

        // The scroller receives the schedules, the user and a delete callback that leads to
        // OnScheduleDeleted.
        _sm.SalespersonViewsAvailability_Scroller_Controller.SetList(salesperson != null ? salesperson.AvailableSchedules : null, salesperson, (Schedule schedule) => OnScheduleDeleted(schedule));
    }

    public override void Clear()
    {
        base.Clear();

        salesperson = null;
    }

    private void OnDropdownValueChanged(int value)
    {
        // For example, picking index 2 of A, B, C makes C active and saves the user.
        UpdateActiveSchedule(salesperson.AvailableSchedules[value]);
    }

    private void OnButtonAddScheduleClicked()
    {
        _sm.ChangeState(_sm.salespersonEditAvailabilityScheduleState);
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnScheduleDeleted(Schedule schedule)
    {
        // The schedule is removed locally first, then the whole user is saved; Display refreshes
        // only on success.
        salesperson.AvailableSchedules.Remove(schedule);
        _sm.StartCoroutine(salesperson.AddOrUpdateDbWithTask(OnSalespersonUpdatedSuccess));
    }


    private void UpdateActiveSchedule(Schedule schedule)
    {
        salesperson.ActiveSchedule = schedule;
        _sm.StartCoroutine(salesperson.AddOrUpdateDbWithTask(OnSalespersonUpdatedSuccess));
    }

    private void OnSalespersonUpdatedSuccess()
    {
        AppManager.SetLoadingScreen(false);
        Display();
    }
}
