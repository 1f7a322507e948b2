/*
 * Runs a watchdog over one load cycle. Begin cancels any earlier cycle, makes a fresh token and
 * starts a loop that checks each frame whether the real-time deadline has passed. KeepAlive pushes
 * that deadline out, Complete or Invalidate end the cycle quietly, and Fail or a timeout end it
 * and call the failure callback, once per cycle.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Desktop
{
    // Guards one load cycle of a screen: hands out its cancellation token, fails the cycle when no step
    // proves liveness (KeepAlive) within the timeout, and reports the first failure once.
    public class LoadGuard
    {
        private readonly float _timeoutSeconds;
        private readonly Action<string, string, bool> _onFailed;
        private readonly Action _onKeepAlive;
        private CancellationTokenSource _cycle;
        private float _deadline;

        /// <summary>
        /// Outside a cycle this is CancellationToken.None, which never cancels, so the guard cannot
        /// stop work started then.
        /// </summary>
        public CancellationToken Token => _cycle?.Token ?? CancellationToken.None;

        public LoadGuard(float timeoutSeconds, Action<string, string, bool> onFailed, Action onKeepAlive)
        {
            _timeoutSeconds = timeoutSeconds;
            _onFailed = onFailed;
            _onKeepAlive = onKeepAlive;
        }

        public void Begin()
        {
            // Cancels the old watcher first, so an earlier cycle cannot time out the new one.
            Invalidate();
            _cycle = new CancellationTokenSource();
            _deadline = Time.realtimeSinceStartup + _timeoutSeconds;
            Watch(_cycle.Token).Forget();
        }

        public void KeepAlive()
        {
            if (_cycle == null) return;
            // Example: with a 10 s timeout, a KeepAlive at 4 s moves the deadline to 14 s;
            // realtimeSinceStartup ignores Time.timeScale, so a time scale of zero does not halt
            // the countdown.
            _deadline = Time.realtimeSinceStartup + _timeoutSeconds;
            _onKeepAlive?.Invoke();
        }

        public void Complete()
        {
            Invalidate();
        }

        public void Invalidate()
        {
            _cycle?.Cancel();
            _cycle = null;
        }

        public void Fail(string step, string message, bool showPopup)
        {
            if (_cycle == null) return;
            // Clearing the cycle before the callback makes later Fail calls return early, and lets
            // the callback call Begin for a new cycle.
            Invalidate();
            _onFailed?.Invoke(step, message, showPopup);
        }

        private async UniTaskVoid Watch(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                if (Time.realtimeSinceStartup > _deadline)
                {
                    Fail("timeout", $"No progress within {_timeoutSeconds} seconds", true);
                    return;
                }
                await UniTask.Yield();
            }
        }
    }

    public class LoadStepException : Exception
    {
        public string Step { get; }
        public bool ShowPopup { get; }

        public LoadStepException(string step, string message, bool showPopup = false) : base(message)
        {
            Step = step;
            ShowPopup = showPopup;
        }
    }
}
