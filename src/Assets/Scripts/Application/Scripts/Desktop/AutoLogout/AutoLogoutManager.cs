/*
 * Watches for user inactivity every frame and opens the auto-logout panel once the chosen idle
 * period, minus the popup lead time, has passed. StartListening turns the setting into a total in
 * seconds and arms a countdown. Any key press, mouse move, scroll or active call re-arms it. When
 * it drops below zero, listening stops and the panel is opened with the popup lead time.
 * ResetSettings zeroes the total, so nothing re-arms until StartListening runs again.
 */
using App;
using Aldalix;
using UnityEngine;

namespace Desktop
{
    public class AutoLogoutManager : MonoBehaviour
    {
        /// <summary>
        /// Lead time before logout: the countdown covers only the total minus this value, and the
        /// panel receives the remainder.
        /// </summary>
        [SerializeField] private float timeToShowPopupSeconds = 300; // 5 minutes by default.
        private bool _isListening;
        private float _timer;
        private float _totalTime;
        private Vector3 _lastMousePosition;
        
        private void Update()
        {
            CheckAutoLogoutConditions();
        }
        
        public void StartListening(AutoLogoutSettings autoLogoutSettings)
        {
            if (_isListening)
                return;

            // Ignored while already listening, so a new setting only applies after ResetSettings
            // or after the popup has stopped listening.
            _totalTime = MapSettingsToSeconds(autoLogoutSettings);
            RestartTimer();
        }

        public void ResetSettings()
        {
            StopListening();
            _totalTime = 0;
        }

        public void RestartTimer()
        {
            // A total of zero (the Never setting or after ResetSettings) leaves listening off, so
            // the popup never appears.
            if (_totalTime == 0)
                return;
            
            // Example: Minutes15 gives 900, and 900 - 300 leaves 600 idle seconds before the
            // popup. A total below the lead time gives a negative timer, so the popup opens on the
            // first idle frame.
            _timer = _totalTime - timeToShowPopupSeconds;
            _isListening = true;
        }

        private void CheckAutoLogoutConditions()
        {
            if (!_isListening) return;
            if (HasAnyUserInput() || DesktopCallState.IsOnCall)
            {
                RestartTimer();
                return;
            }
            
            _timer -= Time.deltaTime;
            if (_timer < 0)
            {
                // Stops first, so the popup opens only once until something calls RestartTimer or
                // StartListening.
                StopListening();
                DesktopStateMachine.Instance.autoLogOutPanel.Open(timeToShowPopupSeconds);
            }
        }

        private void StopListening()
        {
            _isListening = false;
        }
        
        private bool HasAnyUserInput()
        {
            if (Input.anyKeyDown) return true;
            // The stored position starts at zero, so the first check usually counts as input;
            // storing the new position means later frames report movement only when the cursor
            // moves again.
            if (Input.mousePosition != _lastMousePosition)
            {
                _lastMousePosition = Input.mousePosition;
                return true;
            }

            // The small threshold avoids treating near-zero float scroll values as activity.
            if (Mathf.Abs(Input.mouseScrollDelta.y) > 0.0001f || Mathf.Abs(Input.mouseScrollDelta.x) > 0.0001f) return true;
            return false;
        }

        private float MapSettingsToSeconds(AutoLogoutSettings autoLogoutSettings)
        {
            return autoLogoutSettings switch
            {
                AutoLogoutSettings.Never => 0,
                AutoLogoutSettings.Minutes15 => 15 * 60,
                AutoLogoutSettings.Minutes30 => 30 * 60,
                AutoLogoutSettings.Hour => 60 * 60,
                _ => 0
            };
        }
    }
}
