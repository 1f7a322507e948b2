using System;
using TMPro;
using UnityEngine.UI;

namespace App
{
    public class ViewerPdfPopup : Popup
    {
        public TMP_Text TitleLabel;
        public Button CloseButton;

        private Action _onClose;

        protected new void Start()
        {
            base.Start();

            CloseButton.onClick.AddListener(Hide);
        }

        public void Display(string filePath, Action onClose = null, string title = null)
        {
            _onClose = onClose;
            TitleLabel.text = string.IsNullOrEmpty(title) ? System.IO.Path.GetFileName(filePath) : title;

            Show();
        }

        protected override void Hide()
        {
            base.Hide();

            _onClose?.Invoke();
            _onClose = null;
        }
    }
}
