/*
 * Reuses the shared timezone-change flow for customers by pointing the base state's canvas,
 * buttons and dropdown at the customer screen before the base Enter runs. On save, the base
 * handler runs first. Then the user's TimeZoneId is written to the database from newTimezoneIANA,
 * with the inherited success handler as the callback.
 */
using System.Collections.Generic;

namespace App
{
    public class CustomerChangeTimezone : ChangeTimezone
    {
        public CustomerChangeTimezone(AppStateMachine stateMachine) : base("CustomerChangeTimezone", stateMachine)
        {
            // _sm is the inherited field. It must be set here because Enter reads the customer
            // widgets through it.
            _sm = stateMachine;
        }

        public override void Enter()
        {
            changeTimezone_Canvas = _sm.CustomerViewsChangeTimezone_Canvas;
            changeTimezone_Button_Back = _sm.CustomerViewsChangeTimezone_Button_Back;
            changeTimezone_Button_SaveChanges = _sm.CustomerViewsChangeTimezone_Button_SaveChanges;
            changeTimezone_Dropdown_AvailableTimezones = _sm.CustomerViewsChangeTimezone_Dropdown;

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

            // newTimezoneIANA is read after the base handler returns, so any value the base sets
            // there is the one saved.
            _sm.AuthManager.User.UpdatePropertiesFromDb(new Dictionary<string, object>()
            {
                {"TimeZoneId", newTimezoneIANA },
            }, OnUpdatedSuccess);
        }
    }
}
