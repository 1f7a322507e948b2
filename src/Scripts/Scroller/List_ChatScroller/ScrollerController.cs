/*
 * Builds a chat thread in an EnhancedScroller from a message list. The rows start with a spacer,
 * and a date header goes in wherever the local date changes between messages. Row heights are
 * measured in advance on hidden clones of the cell prefabs made in Start, so Start must run before
 * any messages are set. SetList rebuilds everything. AddNewRow appends one message, or rebuilds
 * through OnMessageChanged when the Id is already known. After each rebuild, ResizeScroller
 * recomputes the content height. The jump to the last row ends in ResetSpacer, which sizes the
 * spacer so that a short thread sits at the bottom of the viewport.
 */
using System.Collections.Generic;
using System.Linq;
using App;
using EnhancedUI.EnhancedScroller;
using UnityEngine;

namespace ChatScroller
{
    public class ScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        /// <summary>
        /// Row 0 is the spacer; the rows after it are date headers and message cells in display
        /// order.
        /// </summary>
        List<ChatData> _data = new List<ChatData>();
        public List<ChatCellView> prefabs = new List<ChatCellView>();
        /// <summary>
        /// Hidden copies used only to measure row heights, indexed by the integer value of the cell
        /// type.
        /// </summary>
        private List<ChatCellView> _instantiatedPrefabs = new List<ChatCellView>();
        /// <summary>
        /// The source messages, kept so that an edited message can trigger a full rebuild with the
        /// same sender id.
        /// </summary>
        private List<Message> _messages = new List<Message>();

        public EnhancedScroller scroller;

        public EnhancedScrollerCellView spacerCellViewPrefab;

        public ChatCellView HeaderDatePrefab;

        /// <summary>
        /// Padding plus the sizes and spacing of every row after the spacer, as computed by
        /// ResizeScroller.
        /// </summary>
        private float _totalCellSize;

        public float messageInternalOffset;
        public float messageMetadataHeight;
        public float headerDateCellSize;

        /// <summary>
        /// Scroll position saved before a rebuild resets it to 0, so that ResizeScroller can
        /// restore the offset.
        /// </summary>
        private float _oldScrollPosition;
        private string _senderId;

        void Start()
        {
            scroller.Delegate = this;
            _data = new List<ChatData>();
            _data.Add(new ChatData(ChatData.CellType.Spacer));
            ResizeScroller();
            _instantiatedPrefabs.Clear();

            // Each clone is parented to the scroller and deactivated, so it can be laid out for
            // measuring without being seen.
            foreach (var prefab in prefabs)
            {
                var clonePrefab = Instantiate(prefab, scroller.transform, false);
                _instantiatedPrefabs.Add(clonePrefab);
                clonePrefab.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Jumps at once to the last row and resizes the spacer when the jump completes.
        /// </summary>
        public void JumpAtTheEnd()
        {
            scroller.JumpToDataIndex(_data.Count - 1, 1f, 1f, true, EnhancedScroller.TweenType.immediate, 0.001f,
                ResetSpacer, EnhancedScroller.LoopJumpDirectionEnum.Closest, false);
        }

        public void SetList(List<Message> messages, string senderId)
        {
            // Keeps an empty list instead of null, so that later appends and lookups work.
            _messages = messages ?? new List<Message>();
            _senderId = senderId;
            BuildMessages(messages, senderId);
            ResizeScroller();

            scroller.JumpToDataIndex(_data.Count - 1, 1f, 1f, true, EnhancedScroller.TweenType.immediate, 0.001f,
                ResetSpacer, EnhancedScroller.LoopJumpDirectionEnum.Closest, false);
        }

        /// <summary>
        /// Clears the rows and the scroller's views, saves the scroll position and resets it to 0,
        /// then adds the spacer. A null list leaves only the spacer. Otherwise each message gets a
        /// header when it is the first or when its local date differs from the previous message's,
        /// e.g. messages on Mon, Mon and Tue give the rows spacer, header, msg, msg, header, msg.
        /// </summary>
        private void BuildMessages(List<Message> messages, string senderId)
        {
            _data.Clear();
            scroller.ClearAll();
            _oldScrollPosition = scroller.ScrollPosition;
            scroller.ScrollPosition = 0;
            _data.Add(new ChatData(ChatData.CellType.Spacer));

            if (messages == null)
            {
                return;
            }

            for (var i = 0; i < messages.Count; i++)
            {
                var messageCellType = GetCellType(messages[i], senderId);
                var messgaeSize = GetCellSize(messageCellType, messages[i].Text);
                // The user is passed to the timestamp and local-time conversions.
                var user = GetUser();

                if (i == 0 || (i != 0 && DateTimeUtility.ToLocalTime(messages[i].GetTimestampDateTime(user).Date, user) !=
                    DateTimeUtility.ToLocalTime(messages[i - 1].GetTimestampDateTime(user).Date, user)))
                {
                    _data.Add(new ChatData(ChatData.CellType.HeaderDate, messages[i],
                        GetCellSize(ChatData.CellType.HeaderDate, messages[i].Text)));
                }

                _data.Add(new ChatData(messageCellType, messages[i], messgaeSize));
            }
        }

        public void AddNewRow(Message message, string senderId)
        {
            // A message whose Id is already on screen is treated as an edit, not as a new row.
            var existedChatData = _data.FirstOrDefault(item => item.message != null && message.Id == item.message.Id);
            //To check if we're updating a message
            if (existedChatData != null)
            {
                // Nothing is redrawn unless the text, the category or a set file id has changed.
                if (!IsMessageUpdated(message, existedChatData.message))
                {
                    return;
                }

                // The stored message is replaced so that the rebuild in OnMessageChanged uses the
                // new content.
                var index = _messages.FindIndex(x => x.Id.Equals(existedChatData.message.Id));
                _messages[index] = message;
                OnMessageChanged(existedChatData.message);
            }
            else
            {
                _messages.Add(message);
                scroller.ClearAll();
                _oldScrollPosition = scroller.ScrollPosition;
                scroller.ScrollPosition = 0;
                var messageCellType = GetCellType(message, senderId);
                var messgaeSize = GetCellSize(messageCellType, message.Text);

                // No header is added when the last row is already a header, or when there are no
                // rows at all. After the spacer, a header is always added; after a message, one is
                // added only if the date differs.
                if (_data.Count != 0 && _data.Last().cellType != ChatData.CellType.HeaderDate)
                {
                    var user = GetUser();

                    if (_data.Last().cellType == ChatData.CellType.Spacer ||
                        DateTimeUtility.ToLocalTime(message.GetTimestampDateTime(user).Date, user) !=
                        DateTimeUtility.ToLocalTime(_data.Last().message.GetTimestampDateTime(user).Date, user))
                    {
                        _data.Add(new ChatData(ChatData.CellType.HeaderDate, message,
                            GetCellSize(ChatData.CellType.HeaderDate, message.Text)));
                    }
                }


                _data.Add(new ChatData(messageCellType, message, messgaeSize));


                ResizeScroller();

                // A new message eases into view over 0.5, unlike the immediate jump that SetList
                // uses.
                scroller.JumpToDataIndex(_data.Count - 1, 1f, 1f, true, EnhancedScroller.TweenType.easeInOutSine, 0.5f,
                    ResetSpacer, EnhancedScroller.LoopJumpDirectionEnum.Closest, false);
            }
        }

        /// <summary>
        /// Sets the spacer to the previous viewport size, sums padding, row sizes and spacing
        /// between rows (none after the last), reloads, and scrolls so that the last row starts at
        /// the top edge plus the saved offset. With padding 10 and 10, rows of 40, 100 and 80, and
        /// spacing 5, the total is 20+40+5+100+5+80 = 250, and the position is 250-80 plus the
        /// offset.
        /// </summary>
        private void ResizeScroller()
        {
            var oldScrollRectSize = scroller.ScrollRectSize;
            // Offset of the saved position from the current scroll size, measured before the
            // reload changes that size.
            var scrollPrositiveDiff = _oldScrollPosition - scroller.ScrollSize;
            var rectTransform = scroller.GetComponent<RectTransform>();
            var tempSizeDelta = rectTransform.sizeDelta;
            // The height is set to float.MaxValue only during the sum below and put back before
            // the reload.
            rectTransform.sizeDelta = new Vector2(tempSizeDelta.x, float.MaxValue);
            _totalCellSize = scroller.padding.top + scroller.padding.bottom;

            for (var i = 1; i < _data.Count; i++)
            {
                _totalCellSize += _data[i].cellSize + (i < _data.Count - 1 ? scroller.spacing : 0);
            }

            _data[0].cellSize = oldScrollRectSize;

            rectTransform.sizeDelta = tempSizeDelta;

            scroller.ReloadData();

            scroller.ScrollPosition = _totalCellSize - _data[_data.Count - 1].cellSize + scrollPrositiveDiff;
        }

        private void ResetSpacer()
        {
            // Fills whatever viewport space the content does not use, e.g. a viewport of 800 with
            // a total of 250 gives 550, while a total of 1000 gives 0, so the messages sit at the
            // bottom.
            _data[0].cellSize = Mathf.Max(scroller.ScrollRectSize - _totalCellSize, 0);
            scroller.ReloadData(1f);
        }

        public int GetNumberOfCells(EnhancedScroller scroller)
        {
            return _data.Count;
        }

        public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
        {
            return _data[dataIndex].cellSize;
        }

        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            ChatCellView cellView;
            // Row 0 always uses the spacer prefab, whatever its type says.
            if (dataIndex == 0 || _data[dataIndex].cellType == ChatData.CellType.Spacer)
            {
                cellView = scroller.GetCellView(spacerCellViewPrefab) as ChatCellView;
                cellView.name = "Spacer";
            }
            else
            {
                cellView = null;
                switch (_data[dataIndex].cellType)
                {
                    // The prefabs list must hold the sender text, receiver text, sender file,
                    // receiver file, sender image and receiver image cells in that order.
                    case ChatData.CellType.SenderText:
                        cellView = scroller.GetCellView(prefabs[0]) as ChatCellView;
                        break;
                    case ChatData.CellType.ReceiverText:
                        cellView = scroller.GetCellView(prefabs[1]) as ChatCellView;
                        break;
                    case ChatData.CellType.SenderFile:
                        cellView = scroller.GetCellView(prefabs[2]) as ChatCellView;
                        break;
                    case ChatData.CellType.ReceiverFile:
                        cellView = scroller.GetCellView(prefabs[3]) as ChatCellView;
                        break;
                    case ChatData.CellType.SenderImage:
                        cellView = scroller.GetCellView(prefabs[4]) as ChatCellView;
                        break;
                    case ChatData.CellType.ReceiverImage:
                        cellView = scroller.GetCellView(prefabs[5]) as ChatCellView;
                        break;
                    case ChatData.CellType.HeaderDate:
                        cellView = scroller.GetCellView(HeaderDatePrefab) as ChatCellView;
                        break;
                }

                // The cell type's name becomes the GameObject name, and the cell gets
                // ChatFileUpdated so that it can report a changed message.
                cellView.name = System.Enum.GetName(typeof(ChatData.CellType), _data[dataIndex].cellType);
                cellView.SetData(_data[dataIndex], ChatFileUpdated);
            }

            return cellView;
        }

        private ChatData.CellType GetCellType(Message message, string senderId)
        {
            // A message with neither a sender nor a receiver id is a service message, whatever its
            // category.
            if (string.IsNullOrEmpty(message.SenderId) && string.IsNullOrEmpty(message.ReceiverId))
            {
                return ChatData.CellType.ServiceMessage;
            }

            if (message.Category == MessageCategory.Document)
            {
                // The side is chosen by comparing the message's SenderId with the id passed in, so
                // matching ids give the sender layout.
                return message.SenderId == senderId ? ChatData.CellType.SenderFile : ChatData.CellType.ReceiverFile;
            }
            else if (message.Category == MessageCategory.Image)
            {
                return message.SenderId == senderId ? ChatData.CellType.SenderImage : ChatData.CellType.ReceiverImage;
            }
            else
            {
                return message.SenderId == senderId ? ChatData.CellType.SenderText : ChatData.CellType.ReceiverText;
            }
        }


        /// <summary>
        /// Headers use a fixed size. An image uses the height of its clone's message rect, squared
        /// first on mobile. Any other type lays out the text on its clone and adds metadata and
        /// offset, e.g. a preferred height of 60 with 20 metadata and 15 offset gives 95.
        /// </summary>
        private float GetCellSize(ChatData.CellType cellType, string text)
        {
            switch (cellType)
            {
                case ChatData.CellType.HeaderDate:
                    return headerDateCellSize;
                case ChatData.CellType.HeaderName:
                    return headerDateCellSize;
                case ChatData.CellType.SenderImage:
                case ChatData.CellType.ReceiverImage:
                    if (!AppManager.instance.isDesktop)
                    {
                        _instantiatedPrefabs[(int)cellType].MakeMessageSquared();
                    }

                    return _instantiatedPrefabs[(int)cellType].messageRectTransform.rect.height;
                default:
                    ChatCellView clonePrefab = _instantiatedPrefabs[(int)cellType];
                    clonePrefab.HandleMessageWidth(text, cellType);
                    return clonePrefab.message.GetPreferredValues().y + messageMetadataHeight +
                           messageInternalOffset;
            }
        }

        /// <summary>
        /// Adds a spacer row and reloads without measuring anything.
        /// </summary>
        public void PrepareScroller()
        {
            _data.Add(new ChatData(ChatData.CellType.Spacer));
            scroller.ReloadData();
        }

        /// <summary>
        /// Destroys the textures of image rows before dropping the rows. The stored messages and
        /// the scroller views are left as they are.
        /// </summary>
        public void Clear()
        {
            foreach (ChatData chatData in _data)
            {
                if (chatData?.message?.Category == MessageCategory.Image && chatData.Texture)
                {
                    Destroy(chatData.Texture);
                    chatData.Texture = null;
                }
            }

            _data.Clear();
        }

        /// <summary>
        /// The size is measured from the passed message before the rebuild. After the rebuild and
        /// resize, the scroll position moves down by that size, and a non-image size is scaled by
        /// 3.5 first, e.g. a 100-unit text row moves it by 350.
        /// </summary>
        private void OnMessageChanged(Message message)
        {
            var messageCellType = GetCellType(message, _senderId);
            var messgaeSize = GetCellSize(messageCellType, message.Text);
            BuildMessages(_messages, _senderId);
            ResizeScroller();
            if (!(messageCellType == ChatData.CellType.ReceiverImage ||
                  messageCellType == ChatData.CellType.SenderImage))
            {
                float messageToImageSizeRatio = 3.5f;
                messgaeSize *= messageToImageSizeRatio;
            }

            scroller.ScrollPosition += messgaeSize;
        }

        private User GetUser()
        {
            return AppManager.instance.isDesktop
                ? Desktop.DesktopStateMachine.Instance.AuthManager.User
                : AppStateMachine.Instance.AuthManager.User;
        }

        private bool IsMessageUpdated(Message newMessage, Message existedMessage)
        {
            // An edit counts only if the text or the category differs, or if both file ids are set
            // and differ; a file id going from blank to set does not count.
            if (!newMessage.Text.Equals(existedMessage.Text))
            {
                return true;
            }

            if (!newMessage.Category.Equals(existedMessage.Category))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(newMessage.SharedFileId) &&
                !string.IsNullOrWhiteSpace(existedMessage.SharedFileId) &&
                !newMessage.SharedFileId.Equals(existedMessage.SharedFileId))
            {
                return true;
            }

            return false;
        }

        private void ChatFileUpdated(Message message)
        {
            OnMessageChanged(message);
        }
    }
}
