/*
 * Shows a captured texture with an editable file name and share, save and close buttons. Display
 * stores the three callbacks and fills in the image and a default name. Each button hides the
 * popup and calls its callback with the current name, and share and save first raise the loading
 * screen.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ScreenshotPopup : Popup
    {
        public RawImage Image;
        public AspectRatioFitter aspectRatioFitter;
        public TMP_InputField InputField_FileName;
        public Button ShareButton;
        public Button SaveButton;
        public Button CloseButton;

        private Action<string> _onShare;
        private Action<string> _onSave;
        private Action _onClose;

        /// <summary>
        /// Hides the base Start, so base.Start is called explicitly before the buttons are wired.
        /// </summary>
        protected new void Start()
        {
            base.Start();

            ShareButton.onClick.AddListener(OnShareButtonClicked);
            SaveButton.onClick.AddListener(OnSaveButtonClicked);
            CloseButton.onClick.AddListener(OnCloseButtonClicked);
        }

        public void Display(Texture2D texture, Action<string> onShare, Action<string> onSave, Action onClose = null)
        {
            _onShare = onShare;
            _onSave = onSave;
            _onClose = onClose;

            Image.texture = texture;
            // Keeps the texture's shape; a 1920x1080 capture gives 1.777.
            aspectRatioFitter.aspectRatio = (float)texture.width / texture.height;
            // The default name uses local time, for example Screenshot_20240131_142500 style with
            // date then time.
            InputField_FileName.text = "Screenshot_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

            Show();
        }

        private void OnShareButtonClicked()
        {
            Hide();
            // The loading screen stays up after the popup closes. The share or save callback must
            // hide it.
            AppManager.SetLoadingScreen(true);
            _onShare?.Invoke(InputField_FileName.text);
        }

        private void OnSaveButtonClicked()
        {
            Hide();
            AppManager.SetLoadingScreen(true);
            _onSave?.Invoke(InputField_FileName.text);
        }

        private void OnCloseButtonClicked()
        {
            Hide();
            _onClose?.Invoke();
        }
    }
}
