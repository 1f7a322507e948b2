/*
 * Shows a PDF popup with a title and a close button. The byte overload writes the PDF to the
 * temporary cache and then uses the path overload. Hide calls the stored close callback once and
 * clears it.
 */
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

            // The close button goes through the overridden Hide, so it also fires the close
            // callback.
            CloseButton.onClick.AddListener(Hide);
        }

        public void Display(string filePath, Action onClose = null, string title = null)
        {
            _onClose = onClose;
            // Without a title, the file name is shown, for example "report.pdf" for
            // ".../docs/report.pdf".
            TitleLabel.text = string.IsNullOrEmpty(title) ? System.IO.Path.GetFileName(filePath) : title;

            Show();
        }

        public void Display(byte[] pdf, Action onClose = null, string title = null)
        {
            // The file name is the title or "Document" plus ".pdf". An existing file with that
            // name is overwritten.
            var filePath = System.IO.Path.Combine(UnityEngine.Application.temporaryCachePath, (title ?? "Document") + ".pdf");
            System.IO.File.WriteAllBytes(filePath, pdf);

            Display(filePath, onClose, title);
        }

        /// <summary>
        /// The callback is cleared after use, so a second Hide does not fire it again.
        /// </summary>
        protected override void Hide()
        {
            base.Hide();

            _onClose?.Invoke();
            _onClose = null;
        }
    }
}
