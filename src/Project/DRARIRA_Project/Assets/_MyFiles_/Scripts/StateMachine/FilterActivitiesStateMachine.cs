/*
 * Hosts the salesperson activity filter screen as a finite state machine. It holds references to
 * the screen's canvas, buttons, toggles and date or customer selectors. It creates one ON and one
 * OFF state, each handed this machine. A single static instance is kept, and a later copy destroys
 * its own GameObject. The machine starts in the OFF state, and ShowHistoryInLogs prints the state
 * history for debugging.
 */
using System.Collections.Generic;
using Aldalix.FiniteStateMachine;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace App
{
    /// <summary>
    /// Callback signatures, one for applying an ActivityFilter and one for cancelling the screen.
    /// </summary>
    public delegate void FilterActivities_OnFilterApplied(ActivityFilter filter);
    public delegate void FilterActivities_OnCancel();

    public class FilterActivitiesStateMachine : StateMachine
    {
        /// <summary>
        /// Set by the first Awake; any later instance destroys its GameObject instead of replacing
        /// it.
        /// </summary>
        private static FilterActivitiesStateMachine _instance;
        public static FilterActivitiesStateMachine Instance => _instance;

        #region Canvas

        public Canvas SalespersonFilterActivities_Canvas;

        #endregion

        #region Buttons

        public Button SalespersonFilterActivities_Button_Cancel;
        public Button SalespersonFilterActivities_Button_Cancel2;
        public Toggle SalespersonFilterActivities_Toggle_Completed;
        public Toggle SalespersonFilterActivities_Toggle_Uncompleted;
        public Toggle SalespersonFilterActivities_Toggle_Late;
        public Button SalespersonFilterActivities_Button_Reset;
        public Button SalespersonFilterActivities_Button_Apply;

        #endregion

        #region ButtonSelectors

        public ButtonSelect SalespersonFilterActivities_ButtonSelect_Customer;
        public ButtonSelect SalespersonFilterActivities_ButtonSelect_FromDate;
        public ButtonSelect SalespersonFilterActivities_ButtonSelect_ToDate;

        #endregion

        [HideInInspector]
        public SalespersonFilterActivitiesON salespersonFilterActivitiesStateON;

        [HideInInspector]
        public SalespersonFilterActivitiesOFF salespersonFilterActivitiesStateOFF;

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(this.gameObject);
            }
            else
            {
                _instance = this;
            }
            // Both states receive this machine; the OFF state keeps it as _sm.
            salespersonFilterActivitiesStateON = new SalespersonFilterActivitiesON(this);
            salespersonFilterActivitiesStateOFF = new SalespersonFilterActivitiesOFF(this);
        }

        protected override Aldalix.FiniteStateMachine.State GetInitialState()
        {
            // The machine begins in the OFF state.
            return salespersonFilterActivitiesStateOFF;
        }

        public void ShowHistoryInLogs()
        {
            Stack<Aldalix.FiniteStateMachine.State> tempStack = GetHistory();
            Debug.Log("===>History<===");
            var level = 0;
            // A Stack enumerates from its top, so level 0 is the most recently pushed state.
            foreach (var state in tempStack)
            {
                Debug.Log(level + "-" + state.name);
                level++;
            }
        }
    }

    public class SalespersonFilterActivitiesOFF : Aldalix.FiniteStateMachine.State
    {
        private ActivityFilter filter;

        protected FilterActivitiesStateMachine _sm;

        public SalespersonFilterActivitiesOFF(FilterActivitiesStateMachine stateMachine) : base("SalespersonFilterActivitiesOFF", stateMachine)
        {
            _sm = stateMachine;
        }

        /// <summary>
        /// Enter, UpdateLogic and Exit add nothing beyond the base State behaviour.
        /// </summary>
        public override void Enter()
        {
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

        /// <summary>
        /// Reports true with no condition checked.
        /// </summary>
        public override bool Validate()
        {
            return true;
        }
    }
}
