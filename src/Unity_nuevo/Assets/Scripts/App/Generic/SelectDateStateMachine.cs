/*
 * Holds the date popup's states, canvas, calendar and back buttons. It exposes itself as a
 * singleton, so other state machines can open the popup through Instance and pass the two delegate
 * types declared here.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Aldalix.FiniteStateMachine;

namespace App
{
    public delegate void OnSelectDatePopup_SelectedDate(System.DateTime date);
    public delegate void OnSelectDatePopup_Cancel();

    /// <summary>
    /// Select Date State Machine
    /// </summary>
    public class SelectDateStateMachine : StateMachine
    {
        #region Properties
        //Singleton Instance
        private static SelectDateStateMachine _instance;
        public static SelectDateStateMachine Instance { get { return _instance; } }

        //States
        [HideInInspector] public SelectDatePopupON selectDatePopupON;
        [HideInInspector] public SelectDatePopupOFF selectDatePopupOFF;

        public Canvas Canvas;
        public CalendarPicker CalendarPicker;
        public Button BackButton1;
        public Button BackButton2;
        #endregion



        #region NonStatic Methods
        void Awake()
        {
            // A second machine destroys its own GameObject, which leaves Instance pointing at the
            // first one.
            if (_instance != null && _instance != this) { Destroy(this.gameObject); }
            else { _instance = this; }

            // Create states
            selectDatePopupON = new SelectDatePopupON(this);
            selectDatePopupOFF = new SelectDatePopupOFF(this);
        }

        /// <summary>
        /// Set the initial Step state
        /// </summary>
        protected override State GetInitialState()
        {
            // The machine starts with the popup closed; the off state does nothing on entry.
            return selectDatePopupOFF;
        }

        public void ShowHistoryInLogs()
        {
            Stack<State> history = GetHistory();
            
            Debug.Log("===>History<===");
            int i = 0;
            // Stack enumeration runs from top to bottom, so index 0 is the top of the history
            // stack.
            foreach(State aux in history)
            {
                Debug.Log($"{i}-{aux.name}");
                i++;
            }
        }
        #endregion

    }
}
