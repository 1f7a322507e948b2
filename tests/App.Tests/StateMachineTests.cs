/*
 * Checks the state machine with a three-level Machine (home, then login, then details) whose
 * states append each Enter, Exit and UpdateLogic call to one shared list. Started resets the frame
 * loop, builds the machine on a new GameObject and runs a single frame. The tests then change
 * states directly and read the log, the parameters, the previous state and the history. Back first
 * pops the history and, once that is empty, falls back to the current state's parent.
 */
using System.Collections.Generic;
using Aldalix.FiniteStateMachine;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests
{
    // The navigation rules every screen rests on: Aldalix.FiniteStateMachine on the frame loop.
    public class StateMachineTests
    {
        /// <summary>
        /// Enter logs before calling the base Enter, so the log order matches the order of the
        /// callbacks.
        /// </summary>
        class Screen : State
        {
            public readonly List<string> log;
            public Screen(string name, StateMachine machine, List<string> log) : base(name, machine) { this.log = log; }
            public override void Enter() { log.Add("enter " + name); base.Enter(); }
            public override void Exit() => log.Add("exit " + name);
            public override void UpdateLogic() => log.Add("update " + name);
        }

        class Machine : StateMachine
        {
            public readonly List<string> log = new List<string>();
            public Screen home, login, details;
            void Awake()
            {
                home = new Screen("home", this, log);
                // The parent links are what Back follows once the history is empty.
                login = new Screen("login", this, log) { parent = home };
                details = new Screen("details", this, log) { parent = login };
            }
            protected override State GetInitialState() => home;
        }

        static Machine Started()
        {
            // Resetting first keeps machines from earlier tests from running in this one's frames.
            FrameLoop.Reset();
            var machine = new GameObject("machine").AddComponent<Machine>();
            // One frame enters the initial state and runs one update, which gives exactly "enter
            // home" then "update home".
            FrameLoop.RunFrames(1);
            return machine;
        }

        [Fact]
        public void StartEntersTheInitialStateAndUpdateReachesIt()
        {
            var m = Started();
            Assert.Equal(new[] { "enter home", "update home" }, m.log);
            Assert.Same(m.home, m.GetCurrentState());
        }

        [Fact]
        public void ChangeStateExitsTheOldOneAndEntersTheNewWithItsParameters()
        {
            var m = Started();
            m.log.Clear();
            m.ChangeState(m.login, "a@b.c", 3);
            Assert.Equal(new[] { "exit home", "enter login" }, m.log);
            // The parameters passed to ChangeState are stored on the state being entered.
            Assert.Equal(new object[] { "a@b.c", 3 }, m.login.parameters);
            Assert.Same(m.home, m.GetPreviousState());
        }

        [Fact]
        public void BackReturnsThroughTheHistoryThenToTheParent()
        {
            var m = Started();
            m.ChangeState(m.login, "x");
            m.ChangeState(m.details);
            m.Back();
            Assert.Same(m.login, m.GetCurrentState());
            // Going back restores the parameters the state was first entered with.
            Assert.Equal(new object[] { "x" }, m.login.parameters);
            m.Back();
            Assert.Same(m.home, m.GetCurrentState());
            Assert.Empty(m.GetHistory());
            // Passing true clears the history, so the next Back has no entry to pop and goes to
            // the parent, login.
            m.ChangeState(m.details, true);
            m.Back();
            Assert.Same(m.login, m.GetCurrentState());
        }

        [Fact]
        public void ChangeStateWithClearHistoryEmptiesIt()
        {
            var m = Started();
            m.ChangeState(m.login);
            m.ChangeState(m.details);
            // Each change pushes the state it leaves, so home and login make a count of two.
            Assert.Equal(2, m.GetHistory().Count);
            m.ChangeState(m.home, true);
            Assert.Empty(m.GetHistory());
        }
    }
}
