using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

namespace Aldalix.FiniteStateMachine
{
    public class State
    {
        #region Data

        public string name;

        protected StateMachine stateMachine;

        public State parent;

        public object[] parameters;

        #endregion

        public State(string name, StateMachine stateMachine)
        {
            this.name = name;
            this.stateMachine = stateMachine;
        }

        #region StateMethods

        /// <summary>
        /// Executed every time the StateMachine ChangeState is called.
        /// </summary>
        public virtual void Enter()
        {
            Clear();

            Display();
        }

        /// <summary>
        /// Executed in the MonoBehaviour Update method.
        /// </summary>
        public virtual void UpdateLogic()
        {

        }

        /// <summary>
        /// Executed in the MonoBehaviour LateUpdate method.
        /// </summary>
        public virtual void UpdatePhysics()
        {

        }

        /// <summary>
        /// Executed every time the StateMachine ChangeState is called.
        /// </summary>
        public virtual void Exit()
        {

        }

        /// <summary>
        /// Return true if parameters are valid
        /// </summary>
        public virtual bool Validate()
        {
            return true;
        }

        #endregion

        #region View

        /// <summary>
        /// Called in the Enter method in case you wanna a second method to switch UI, audio, etc.
        /// </summary>
        public virtual void Display()
        {

        }

        /// <summary>
        /// Called in the Enter method in case you wanna a second method to clear UI, audio, 
        /// </summary>
        public virtual void Clear()
        {

        }

        #endregion
    }

    public class StateMachine : MonoBehaviour
    {
        public bool showStateNameinGUI;

        #region State

        /// <summary>
        /// State entered when the machine starts.
        /// </summary>
        /// <returns></returns>
        protected virtual State GetInitialState()
        {
            return null;
        }

        State currentState;

        State previousState;

        public State GetPreviousState()
        {
            return previousState;
        }

        public State GetCurrentState()
        {
            return currentState;
        }

        Stack<State> history = new Stack<State>();

        public Stack<State> GetHistory()
        {
            return history;
        }

        public void SetHistory(Stack<State> history)
        {
            this.history = history;
        }

        #endregion

        #region Mono

        void Start()
        {
            currentState = GetInitialState();
            previousState = null;

            if (currentState != null)
            {
                currentState.Enter();
            }
        }

        void Update()
        {
            if (currentState != null)
            {
                currentState.UpdateLogic();
            }
        }

        void LateUpdate()
        {
            if (currentState != null)
            {
                currentState.UpdatePhysics();
            }
        }

        void OnApplicationQuit()
        {
            StopAllCoroutines();
        }

        #endregion

        #region Transition

        public void ChangeState(State newState, bool clearHistory = false, bool updateHistory = true, params object[] args)
        {
            // Remember the previous state
            previousState = currentState;

            // Switch states
            currentState.Exit();
            currentState = newState;

            // Update history: to store the prev state or to clear all the history.
            if (updateHistory)
                UpdateHistory(clearHistory);

            // Parametters & validation
            currentState.parameters = args;

            if (!currentState.Validate())
            {
                // Not valid state
                Debug.LogError("State " + currentState.name + " has invalid parameters: " + currentState.parameters);
            }

            currentState.Enter();
        }

        /// <summary>
        /// oveloaded methods
        /// </summary>
        /// <param name="newState"></param>
        /// <param name="clearHistory"></param>
        /// <param name="args"></param>
        public void ChangeState(State newState, bool clearHistory = false, params object[] args)
        {
            ChangeState(newState, clearHistory, true, args);
        }

        public void ChangeState(State newState, params object[] args)
        {
            ChangeState(newState, false, true, args);
        }
        #endregion

        #region History

        private void UpdateHistory(bool clearHistory)
        {
            if (clearHistory) ClearHistory();
            else AddToHistory(previousState);
        }

        private void ClearHistory()
        {
            history.Clear();
        }

        private void AddToHistory(State state)
        {
            history.Push(state);
        }

        public void Back()
        {
            // Back to previous states in history before other goes to parent
            if (history.Count > 0)
            {
                // Go to history
                ChangeState(history.Peek(), false, false, history.Peek().parameters);

                // Clear history
                history.Pop();
            }
            else if (currentState.parent != null)
            {
                // Go to parent state when no history is available
                ChangeState(currentState.parent, false, false, currentState.parent.parameters);
            }
            else
            {
                Debug.LogError("Missing parent state on " + currentState + " OR you have erased the history by mistake when going to the state: " + currentState);
            }
        }
        #endregion
    }
}
