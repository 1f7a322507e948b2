/*
 * Shows a logout countdown and either keeps the session or ends it. Open shows the canvas, binds
 * one confirm handler to the close button, the continue button and outside clicks, and starts the
 * timer, which Update lowers each frame and shows as minutes:seconds. Any of those actions
 * restarts the auto-logout manager's timer and closes the panel. Reaching zero closes it, signs
 * out and returns to the home state. Close removes the listeners Open added, so each Open should
 * be paired with a Close.
 */
using App;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Desktop
{
    public class DesktopAutoLogOutInfoPanel : MonoBehaviour
    {
        [SerializeField] private Canvas canvas;
        [SerializeField] private Button closeButton;
        [SerializeField] private Button continueButton;
        [SerializeField] private TextMeshProUGUI countdownValue;

        [SerializeField] private CheckOnOutsideClick outSideClickChecker;

        private bool _isTimeRunning = false;

        private float _remainingTime = 0;

        private DesktopStateMachine _sm;

        private void Update()
        {
            HandleTimer();
        }

        public void Open(float remainingTime)
        {
            // Cached here because UserActivityConfirm and Logout use it, so both rely on Open
            // having run first.
            _sm = DesktopStateMachine.Instance;

            // Cleared so no old value shows until the first Update writes the countdown.
            countdownValue.text = "";

            canvas.enabled = true;
            closeButton.onClick.AddListener(UserActivityConfirm);
            outSideClickChecker.AddListener(UserActivityConfirm);
            continueButton.onClick.AddListener(UserActivityConfirm);
            //Initialize variables
            _isTimeRunning = true;
            _remainingTime = remainingTime;
        }

        private void Close()
        {
            canvas.enabled = false;

            closeButton.onClick.RemoveListener(UserActivityConfirm);
            outSideClickChecker.RemoveListener(UserActivityConfirm);
            continueButton.onClick.RemoveListener(UserActivityConfirm);
            _isTimeRunning = false;
            countdownValue.text = "";
            _remainingTime = 0;
        }

        private void UserActivityConfirm()
        {
            _sm.AutoLogoutManager.RestartTimer();
            Close();
        }

        string FormatSecondsAsTimer(float totalSeconds)
        {
            // Rounds up so the last fraction of a second shows 0:01, not 0:00; e.g. 65.3 becomes
            // 66, shown as "1:06".
            int total = Mathf.CeilToInt(totalSeconds);
            int minutes = total / 60;
            int seconds = total % 60;
            return $"{minutes}:{seconds:D2}"; // e.g., 1:05, 0:45
        }

        void HandleTimer()
        {
            if (!_isTimeRunning) return;

            _remainingTime -= Time.deltaTime;
            countdownValue.text=FormatSecondsAsTimer(_remainingTime);

            // The time can drop below zero on the final frame, and that frame triggers the logout.
            if (_remainingTime <= 0)
            {
                Logout();
            }
        }

        void Logout()
        {
            // Close runs first, which stops the timer so HandleTimer cannot call Logout again on
            // later frames.
            Close();
            _sm.ResetHomeStates();
            _sm.AuthManager.RememberUserCredentials = false;
            _sm.AuthManager.SignOut();
            _sm.ChangeState(_sm.homeState, true);
            AppManager.SetLoadingScreen(false);
        }
    }
}
