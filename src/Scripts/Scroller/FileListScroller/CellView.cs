/*
 * Draws one shared-file row and opens a confirmation popup for the file when the row is clicked.
 * SetData stores the file's data and two callbacks from the controller. The click picks the
 * desktop or the mobile popup. The popup receives the shared file and the rename callback. When a
 * popup button is chosen, that button's id and this row's data go back to the controller.
 */
using System;
using App;
using Cysharp.Threading.Tasks;
using EnhancedUI.EnhancedScroller;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FileListScroller
{
    public class CellView : EnhancedScrollerCellView
    {
        public TMP_Text Name;

        public TMP_Text Extension;

        public Button Button;

        private Action Clicked;

        private Data data;
        private Action<Data, int> OnButtonClickedEvent;
        private Action<string> OnFileRenamedEvent;


        public void SetData(Data data, Action<Data, int> onButtonClickedEvent, Action<string> onFileRenamed)
        {
            this.data = data;
            // Name shows the file-name part of the display name, while Extension comes from the
            // stored file name, e.g. FileName "report.pdf" gives ".pdf".
            Name.text = System.IO.Path.GetFileName(data.sharedFile.GenericFile.FileDisplayName);
            Extension.text = System.IO.Path.GetExtension(data.sharedFile.GenericFile.FileName);
            // The callbacks are replaced on each SetData, so a recycled cell reports to whichever
            // controller set it last.
            OnButtonClickedEvent = onButtonClickedEvent;
            OnFileRenamedEvent = onFileRenamed;
        }

        private void OnEnable()
        {
            // Paired with OnDisable so that a recycled cell never holds two click listeners.
            Button.onClick.AddListener(OnButtonClicked);
        }

        private void OnDisable()
        {
            Button.onClick.RemoveListener(OnButtonClicked);
        }

        private void OnButtonClicked()
        {
            var popup =
                AppManager.instance.isDesktop
                    ? Desktop.DesktopStateMachine.Instance.Popup_ConfirmationPopup_SharedFile
                    : AppStateMachine.Instance.Popup_ConfirmationPopup_SharedFile;
            
            popup.Display
            (
                true, false, "Cancel", "__notUsed__", null, null, null,
                (buttonID) => { OnFileOptionButtonClicked(data, buttonID); },
                data.sharedFile, OnFileRenamedEvent, true
            );
        }

        private void OnFileOptionButtonClicked(Data data, int buttonId)
        {
            OnButtonClickedEvent.Invoke(data, buttonId);
        }
    }
}
