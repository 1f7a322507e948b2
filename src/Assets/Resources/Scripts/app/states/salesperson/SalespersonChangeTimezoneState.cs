/*
 * Handles a salesperson changing their timezone by pointing the shared timezone-change state at
 * the salesperson screen's canvas, buttons and dropdown. On save, it first converts the user's
 * active and available schedules from the current timezone to the chosen one. It then saves the
 * new timezone ID and the converted schedules. If the save fails, it converts the schedules back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UpDebug = UnityEngine.Debug;

namespace App
{
    public class SalespersonChangeTimezone : ChangeTimezone
    {
        public SalespersonChangeTimezone(AppStateMachine stateMachine) : base("SalespersonChangeTimezone", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            // These are set before base.Enter() so the base state works on the salesperson view's
            // controls instead of another role's.
            changeTimezone_Canvas = _sm.SalespersonViewsChangeTimezone_Canvas;
            changeTimezone_Button_Back = _sm.SalespersonViewsChangeTimezone_Button_Back;
            changeTimezone_Button_SaveChanges = _sm.SalespersonViewsChangeTimezone_Button_SaveChanges;
            changeTimezone_Dropdown_AvailableTimezones = _sm.SalespersonViewsChangeTimezone_Dropdown;

            base.Enter();
        }

        public override void UpdateLogic()
        {
            base.UpdateLogic();
        }

        public override void Exit()
        {
            base.Exit();
        }

        public override bool Validate()
        {
            return base.Validate();
        }

        public override void Display()
        {
            base.Display();
        }

        public override void Clear()
        {
            base.Clear();
        }

        protected override void OnSaveChangesClicked()
        {
            base.OnSaveChangesClicked();

            // The active schedule is shifted from the user's current TimeZone to newTimezone, and
            // the loop skips it by reference. That way a schedule that also appears in
            // AvailableSchedules is not shifted twice.
            _sm.AuthManager.User.ActiveSchedule.ChangeScheduleTimezone(_sm.AuthManager.User.TimeZone, newTimezone);
            foreach (var schedule in _sm.AuthManager.User.AvailableSchedules)
            {
                if (schedule != _sm.AuthManager.User.ActiveSchedule)
                {
                    schedule.ChangeScheduleTimezone(_sm.AuthManager.User.TimeZone, newTimezone);
                }
            }

            // This saves the new timezone as an IANA ID together with the schedules already
            // converted above; success goes to OnUpdatedSuccess.
            _sm.AuthManager.User.UpdatePropertiesFromDb(new Dictionary<string, object>()
            {
                {"TimeZoneId", newTimezoneIANA },
                {"ActiveSchedule", _sm.AuthManager.User.ActiveSchedule },
                {"AvailableSchedules", _sm.AuthManager.User.AvailableSchedules },
            }, OnUpdatedSuccess, error =>
            {
                // On error, the same conversion runs with the two timezones swapped, which returns
                // every schedule to its previous times.
                _sm.AuthManager.User.ActiveSchedule.ChangeScheduleTimezone(newTimezone, _sm.AuthManager.User.TimeZone);
                foreach (var schedule in _sm.AuthManager.User.AvailableSchedules)
                {
                    if (schedule != _sm.AuthManager.User.ActiveSchedule)
                    {
                        schedule.ChangeScheduleTimezone(newTimezone, _sm.AuthManager.User.TimeZone);
                    }
                }
            });
        }
    }
}
