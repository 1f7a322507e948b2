/*
 * Toggles a notification canvas that remembers a user's dismissal: once closed by its close
 * button, Open keeps the canvas hidden until Reset clears the flag, while the settings button only
 * hides it for now.
 */
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class NotificationPopup : MonoBehaviour
    {
        [SerializeField] private Canvas canvas;

        [SerializeField] private Button settingsButton;
        [SerializeField] private Button closeButton;

        private bool _isClosedByUser;

        private void Start()
        {
            settingsButton.onClick.AddListener(GoToSettings);
            closeButton.onClick.AddListener(CloseByUser);
        }

        public void Open()
        {
            // Also hides an already enabled canvas if the user had closed it.
            canvas.enabled = !_isClosedByUser;
        }

        private void Close()
        {
            canvas.enabled = false;
        }

        public void Reset()
        {
            _isClosedByUser = false;
        }

        private void CloseByUser()
        {
            _isClosedByUser = true;
            Close();
        }

        private void GoToSettings()
        {
            Close();
        }
    }
}
