/*
 * Renders one chat row inside an EnhancedScroller list. Depending on the ChatData cell type, the
 * row is a date or sender header, a text or service message, or an image attachment. SetData is
 * the entry point: it marks the message as seen by the current user and fills the time and side
 * panel. It then either follows the image path (HandleImage, which may first fetch the SharedFile
 * record) or sizes the text bubble through HandleMessageWidth and UpdateWidth. A fetched
 * SharedFile or Texture is written back onto the ChatData, so a recycled view given the same data
 * skips those lookups. The desktop flag on AppManager selects the user source, the popup and the
 * width logic.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using Firebase.Firestore;
using DateTime = System.DateTime;
using Desktop;

namespace App
{
    /// <summary>
    /// This is our scroller's cell view. It has SetData that can be used to pass some
    /// data model to the cell view so that it can be displayed by the cell view.
    /// </summary>
    public class ChatCellView : EnhancedScrollerCellView
    {							
        public TMP_Text firstName;
        public Button btn;
        public TMP_Text time;
        public TMP_Text message;

        public RectTransform messageRectTransform;
        public RectOffset textBuffer;

        public Image sidePanel;
        public DownloadImageProgressBar imageContent;

        public float extraOffset;
        
        /// <summary>
        /// Lower bound for a shrunk desktop bubble, so a very short message such as "ok" still gets
        /// a bubble 94 units wide.
        /// </summary>
        private const float MinWidth = 94f;
        /// <summary>
        /// Largest bubble width as a share of the parent's width: a 1000-wide parent allows a
        /// 750-wide bubble.
        /// </summary>
        private const float MaxWidthPercent = 0.75f;
        
        private ChatData _data;
        private Action<Message> _onMessageUpdated;

        /// <summary>
        /// Setup the cell's view.
        /// </summary>
        public void SetData(ChatData data, Action<Message> onMessageUpdated)
        {
            // Cell views are recycled, so coroutines still running for the previous ChatData are
            // stopped here; their callbacks read the _data field and would otherwise write a
            // SharedFile onto this new row's data.
            StopAllCoroutines();
            _data = data;
            _onMessageUpdated = onMessageUpdated;

            var user = GetUser();
            // Runs for every cell type, headers included, before any early return; the Contains
            // check keeps the current user's id from being added twice to the same message.
            if (!_data.message.Viewers.Contains(user.Id))
            {
                UpdateViewersList();
            }
            
            if (data.cellType == ChatData.CellType.HeaderDate)
            {
                message.text = DateTimeUtility.GetFormattedDateHeader_UTCtoLocalTime(data.message.GetTimestampDateTime(user), user);
                return;
            }
            
            // Color is applied only when the ChatData was built with the color constructor.
            if (sidePanel && _data.UseColor)
            {
                SetSidePanelColor();
            }

            if (time)
            {
                time.text = DateTimeUtility.GetFormattedTime_UTCtoLocalTime(data.message.GetTimestampDateTime(user), user);
            }

            // Image messages return early on this path, so they get no sender name, text or width
            // adjustment.
            if (data.message.Category == MessageCategory.Image && imageContent)
            {
                if (!AppManager.instance.isDesktop)
                {
                    // On mobile the bubble's height is set from its width before the image loads.
                    MakeMessageSquared();
                }
                HandleImage();
                return;
            }

            if (data.cellType == ChatData.CellType.HeaderName)
            {
                message.text = _data.message.SenderFullName;
                return;
            }
            
            HandleMessageWidth(data.message.Text.Trim(), _data.cellType);
            // A service message that contains the current user's display name, and is not a
            // request or removal notice, is replaced by a greeting addressed to the user; the
            // check reads the text HandleMessageWidth has just set.
            if (data.cellType == ChatData.CellType.ServiceMessage && !message.text.Contains("requested") &&
                !message.text.Contains("removed") && message.text.Contains(GetUser().FullNameOrEmail))
            {
                message.text = "You were added to the Group Chat. Say hi!";
            }

            if (firstName)
            {
                firstName.text = data.message.SenderFullName;
            }
        }

        /// <summary>
        /// Resolves the image in three steps. A cached Texture is used directly. Otherwise the
        /// known SharedFile is loaded, and OnTextureGot caches the result. Otherwise the SharedFile
        /// record is fetched first and this method runs again, now taking the second branch.
        /// </summary>
        private void HandleImage()
        {
            if (_data.Texture is not null)
            {
                imageContent.SetTexture(_data.Texture);
                return;
            }
            if (_data.SharedFile != null)
            {
                imageContent.SetIcon(_data.SharedFile.GenericFile.GetFirebaseStoragePath(),
                    _data.SharedFile.GenericFile.GetLocalStoragePath(), _data.SharedFile.GenericFile.FileDisplayName, OnTextureGot);
                return;
            }
            
            DownloadSharedFile();
        }

        private void DownloadSharedFile()
        {
            // Looks the record up by the message's SharedFileId; the coroutine belongs to this
            // view, so SetData and OnDisable cancel it.
            var gf = new SharedFile(_data.message.SharedFileId);
            StartCoroutine(gf.GetWithTask<SharedFile>(sharedFile =>
            {
                _data.SharedFile = sharedFile;
                HandleImage();
            }, null, false, false, true));
        }

        /// <summary>
        /// Caches the loaded texture on the ChatData so the next SetData for this message uses it
        /// without loading again.
        /// </summary>
        private void OnTextureGot(Texture texture)
        {
            _data.Texture = texture;
        }

        public void MakeMessageSquared()
        {
            // Height becomes 90% of the current width: a 400-wide bubble becomes 360 tall.
            var newWidth = messageRectTransform.rect.width*.9f;
            messageRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newWidth);
        }

        /// <summary>
        /// The listener is added here and removed in OnDisable, so a pooled view that is enabled
        /// again never holds the handler twice.
        /// </summary>
        private void OnEnable()
        {
            if (btn)
            {
                btn.onClick.AddListener(OnButtonClicked);
            }
        }

        private void OnDisable()
        {
            if (imageContent)
            {
                // Clears the image content and stops any pending lookup so no callback runs while
                // the view is inactive.
                imageContent.ClearIcon();
            }

            if (btn)
            {
                btn.onClick.RemoveListener(OnButtonClicked);
            }
            
            StopAllCoroutines();
        }

        private void OnButtonClicked()
        {
            // Uses the already fetched SharedFile when present; otherwise it looks the file up by
            // id first and opens the popup in the callback, hiding the loading screen there.
            var popup = AppManager.instance.isDesktop ? DesktopStateMachine.Instance.deleteDownloadViewPopup : AppStateMachine.Instance.deleteDownloadViewPopup;
            if (_data.SharedFile != null)
            {
                popup.OpenChatFile(_data, _onMessageUpdated);
                return;
            }

            var gf = new SharedFile(_data.message.SharedFileId);
            StartCoroutine(gf.GetWithTask<SharedFile>(sharedFile =>
            {
                AppManager.SetLoadingScreen(false);
                _data.SharedFile = sharedFile;
                popup.OpenChatFile(_data, _onMessageUpdated);
            }, null));
        }

        private void SetSidePanelColor()
        {
            sidePanel.color = _data.Color;
        }

        private User GetUser()
        {
            return AppManager.instance.isDesktop ? DesktopStateMachine.Instance.AuthManager.User : AppStateMachine.Instance.AuthManager.User;
        }

        /// <summary>
        /// Applies only to sender and receiver text rows. The stored "Message removed" text is
        /// shown as "Message deleted" in italics, and any other text uses the normal style. The
        /// style is set both ways because views are reused.
        /// </summary>
        private void HandleDeletedMessage(ChatData.CellType cellType)
        {
            if (cellType is not (ChatData.CellType.ReceiverText or ChatData.CellType.SenderText)) return;
            
            if (message.text.Equals("Message removed"))
            {
                message.text = "Message deleted";
            }

            message.fontStyle = message.text.Equals("Message deleted") ? FontStyles.Italic : FontStyles.Normal;
        }
        
        public void HandleMessageWidth(string text, ChatData.CellType cellType)
        {
            // On mobile the bubble keeps its layout width; only the text and the deleted-message
            // styling are set.
            if (!AppManager.instance.isDesktop)
            {
                message.text = text;
                HandleDeletedMessage(cellType);
                return;
            }

            // Other cell types that reach this point, such as Spacer, leave the text unchanged on
            // desktop.
            switch (cellType)
            {
                case ChatData.CellType.SenderText:
                case ChatData.CellType.ReceiverText:
                case ChatData.CellType.SenderFile:
                case ChatData.CellType.ReceiverFile:
                    UpdateWidth(text, cellType);
                    break;
                case ChatData.CellType.ServiceMessage:
                    message.text = text;
                    break;
            }
        }

        private void UpdateWidth(string text, ChatData.CellType cellType)
        {
            // The layout is rebuilt first so the parent's rect width is current before the maximum
            // is computed from it.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(messageRectTransform); // rectTransform - message's rt
            var maxWidth = messageRectTransform.parent.GetComponent<RectTransform>().rect.width * MaxWidthPercent;
            // The bubble is widened to the maximum before the text is set, so the measured natural
            // width and line count reflect wrapping at full width.
            SetMessageWidth(maxWidth);

            message.text = text;
            HandleDeletedMessage(cellType);
            message.ForceMeshUpdate();
            float naturalWidth = message.rectTransform.rect.width;
            
            // Get the preferred width of each individual line
            var lines = text.Split('\n');
            // Widest single line measured without wrapping; the text is split at explicit newlines
            // so each line is measured on its own.
            float maxLineWidth = 0f;

            foreach (var line in lines)
            {
                var lineSize = message.GetPreferredValues(line);
                maxLineWidth = Mathf.Max(maxLineWidth, lineSize.x);
            }

            // Check if there are more lines than expected
            int expectedLines = lines.Length;
            bool hasExtraLines = message.textInfo.lineCount > expectedLines; // theoretically, it's enough, but to make sure, added the comparison above

            // Don't shrink if there's more than one line
            if (maxLineWidth >= naturalWidth || hasExtraLines) return;

            // Shrink
            var newWidth = Mathf.Clamp(maxLineWidth + extraOffset, MinWidth, maxWidth);
            // Example: a 1000-wide parent gives a maxWidth of 750. A widest line of 200 with an
            // extraOffset of 20 gives 220, while a 50-wide line gives 70, which is raised to 94.
            // No shrink happens when a line reaches the full width or the text wrapped onto more
            // lines than it has newline-separated lines.
            SetMessageWidth(newWidth);
        }
        
        private void SetMessageWidth(float width)
        {
            Vector2 size = messageRectTransform.sizeDelta;
            size.x = width;
            messageRectTransform.sizeDelta = size;
        }

        /// <summary>
        /// The local list is changed first, so later Contains checks see the user at once; the
        /// whole list is then sent under the "Viewers" key.
        /// </summary>
        private void UpdateViewersList()
        {
            _data.message.Viewers.Add(GetUser().Id);
            var data = new Dictionary<string, object>
            {
                {"Viewers", _data.message.Viewers}
            };
            _data.message.UpdatePropertiesFromDb(data);
        }
    }
}
