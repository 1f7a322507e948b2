/*
 * Drives a chat list in an EnhancedScroller by keeping a flat list of row entries (a spacer, date
 * headers, sender-name headers and message cells) that the scroller reads through its delegate
 * callbacks. SetList, AddNewRow and OnMessageChanged build or extend that list, work out each
 * row's height by laying out hidden measuring copies of the cell prefabs, and assign sender
 * colors. ResizeScroller then reloads the scroller with a full-viewport spacer at index 0, and
 * each jump to the last row ends in ResetSpacer. ResetSpacer shrinks the spacer so that short
 * conversations sit at the bottom of the view.
 */
using System.Collections.Generic;
using System.Linq;
using EnhancedUI.EnhancedScroller;
using UnityEngine;

namespace App
{
    public class GroupChatScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        public EnhancedScroller scroller;
        public EnhancedScrollerCellView spacerCellViewPrefab;
        /// <summary>
        /// Index order matters: GetCellView takes text, file and image cells for both sides, then
        /// service messages, from indices 0 to 6, and GetCellSize measures the copy at the index
        /// equal to the cell type's numeric value.
        /// </summary>
        public List<ChatCellView> prefabs = new List<ChatCellView>();
        /// <summary>
        /// Index 0 is the current user's color; every other contributor cycles through the
        /// remaining entries.
        /// </summary>
        public List<Color> chatColors = new List<Color>();
        public ChatCellView headerDatePrefab;
        public ChatCellView headerNamePrefab;
        /// <summary>
        /// Added to every text and service message height after the metadata allowance.
        /// </summary>
        public float messageInternalOffset;
        public float messageMetadataHeight;
        /// <summary>
        /// Used as the height of both date and name header rows.
        /// </summary>
        public float headerDateCellSize;
        /// <summary>
        /// Row entries in display order; index 0 is always read as the spacer row, whatever its
        /// cell type.
        /// </summary>
        private List<ChatData> _data;
        /// <summary>
        /// Inactive copies of each prefab, kept only to lay out text or images and read back the
        /// resulting height.
        /// </summary>
        private List<ChatCellView> _instantiatedPrefabs = new List<ChatCellView>();
        private Dictionary<string, Color> _colorMap = new Dictionary<string, Color>();
        private User _currentUser;
        /// <summary>
        /// Padding plus all non-spacer rows and the spacing between them; ResetSpacer sizes the
        /// spacer from it.
        /// </summary>
        private float _totalCellSize;
        /// <summary>
        /// Scroll position saved just before a rebuild resets it to zero; ResizeScroller uses it to
        /// restore a matching offset.
        /// </summary>
        private float _oldScrollPosition;
        private List<Message> _messages = new List<Message>();

        private void Start()
        {
            // The delegate must be set and the spacer seeded before ResizeScroller, which reloads
            // the scroller and writes _data[0].
            scroller.Delegate = this;
            _data = new List<ChatData>();
            _data.Add(new ChatData(ChatData.CellType.Spacer, null, 0));
            ResizeScroller();

            _instantiatedPrefabs.Clear();

            foreach (var prefab in prefabs)
            {
                // Copies are parented under the scroller so layout happens in the same space as
                // real cells, then hidden so they never show.
                ChatCellView instance = Instantiate(prefab, scroller.transform, false);
                _instantiatedPrefabs.Add(instance);
                instance.gameObject.SetActive(false);
            }
        }

        public void JumpAtTheEnd()
        {
            // Offsets of 1 and 1 line up the bottom of the last row with the bottom of the
            // viewport; ResetSpacer runs once the jump ends.
            scroller.JumpToDataIndex(_data.Count - 1, 1, 1, true, EnhancedScroller.TweenType.immediate, 0.001f, ResetSpacer);
        }
        
        /// <summary>
        /// Order matters: the user and color map must be set before BuildMessages, which reads
        /// _currentUser.Id and the colors for every row. The list object is kept, not copied, so
        /// later AddNewRow appends go into the caller's list.
        /// </summary>
        public void SetList(List<Message> messages, List<string> contributors, User currentUser)
        {
            _colorMap.Clear();
            _currentUser = currentUser;
            _messages = messages;
            _colorMap = BuildColorMap(contributors, _currentUser.Id);

            BuildMessages(messages);
            ResizeScroller();
            scroller.JumpToDataIndex(_data.Count - 1, 1, 1, true, EnhancedScroller.TweenType.immediate, 0.001f, ResetSpacer);
        }

        /// <summary>
        /// Rebuilds every row from scratch: a spacer first, then for each message any date or name
        /// header it needs, then the message itself. A null list leaves only the spacer.
        /// </summary>
        private void BuildMessages(List<Message> messages)
        {
            scroller.ClearAll();
            _data.Clear();
            // The position is saved before it is reset, so ResizeScroller can place the view
            // relative to where it was.
            _oldScrollPosition = scroller.ScrollPosition;
            scroller.ScrollPosition = 0;
            _data.Add(new ChatData(ChatData.CellType.Spacer, null, 0));
            
            if (messages != null)
            {
                for (var i = 0; i < messages.Count; i++)
                {
                    ChatData.CellType cellType = GetCellType(messages[i], _currentUser.Id);
                    float cellSize = GetCellSize(cellType, messages[i].Text);

                    // Headers are appended before the message so they appear above it, and the
                    // checks look at rows already added.
                    AddHeadersIfNeeded(messages[i]);

                    _data.Add(new ChatData(cellType, messages[i], cellSize, GetColor(messages[i].SenderId)));
                }
            }
        }

        /// <summary>
        /// A message whose Id is already listed is either ignored, if nothing visible changed, or
        /// replaced followed by a full rebuild. A new Id appends headers and a row, then animates
        /// to the end. Side is decided by comparing the sender to senderId, not to the current
        /// user.
        /// </summary>
        public void AddNewRow(Message message, string senderId)
        {
            // Check if the message already exists in the data list
            var existedChatData = _data.FirstOrDefault(item => item.message != null && message.Id == item.message.Id);

            if (existedChatData != null)
            {
                if (!IsMessageUpdated(message, existedChatData.message))
                {
                    return;
                }

                // Messages change
                int index = _messages.FindIndex(x => x.Id.Equals(existedChatData.message.Id));
                // The rebuild in OnMessageChanged reads _messages, so the new version must be in
                // place first; the offset is sized from the earlier entry's type and text.
                _messages[index] = message;
                OnMessageChanged(existedChatData.message);
            }
            else
            {
                _messages.Add(message);
                scroller.ClearAll();
                _oldScrollPosition = scroller.ScrollPosition;
                scroller.ScrollPosition = 0;

                // New Message sent
                ChatData.CellType cellType = GetCellType(message, senderId);
                float cellSize = GetCellSize(cellType, message.Text);

                AddHeadersIfNeeded(message);

                _data.Add(new ChatData(cellType, message, cellSize, GetColor(message.SenderId)));
                ResizeScroller();
                // Unlike SetList, this jump eases over half a second so a new message visibly
                // scrolls in.
                scroller.JumpToDataIndex(_data.Count - 1, 1, 1, true, EnhancedScroller.TweenType.easeInOutSine, 0.5f, ResetSpacer);
            }
        }

        /// <summary>
        /// Check if header required and adds if needed.
        /// </summary>
        private void AddHeadersIfNeeded(Message message)
        {
            if (ShouldAddDateHeader(message))
            {
                AddHeader(ChatData.CellType.HeaderDate, message);
            }

            if (ShouldAddNameHeader(message))
            {
                AddHeader(ChatData.CellType.HeaderName, message);
            }
        }

        /// <summary>
        /// Example: with rows [spacer], the first message always gets a date header. If the last
        /// timestamped row was sent late on one local day and this message early the next, the
        /// dates differ and a header is added.
        /// </summary>
        private bool ShouldAddDateHeader(Message message)
        {
            if (message == null || _data.Count == 0)
            {
                return false;
            }

            // Header is always added after spacer or when the date changes between consecutive timestamped items.
            if (_data[_data.Count - 1].cellType == ChatData.CellType.Spacer)
            {
                return true;
            }

            // Service messages count here, unlike in GetLastMessageItem, so a service message also
            // carries a date forward.
            ChatData lastTimestampedItem = GetLastTimestampedItem();
            if (lastTimestampedItem == null)
            {
                return false;
            }

            var currentMessageDate = DateTimeUtility.ToLocalTime(message.GetTimestampDateTime(_currentUser), _currentUser).Date;
            var lastMessageDate = DateTimeUtility.ToLocalTime(lastTimestampedItem.message.GetTimestampDateTime(_currentUser), _currentUser).Date;

            return currentMessageDate != lastMessageDate;
        }

        /// <summary>
        /// Only other users' regular messages get a name header. AddHeadersIfNeeded checks the date
        /// header first, so a new day always forces a name header for such a message.
        /// </summary>
        private bool ShouldAddNameHeader(Message message)
        {
            if (message == null || _data.Count == 0)
            {
                return false;
            }

            // Don't show headers for service messages (AI notifications, etc.)
            var isServiceMessage = string.IsNullOrEmpty(message.SenderId) && string.IsNullOrEmpty(message.ReceiverId);
            if (isServiceMessage)
            {
                return false;
            }

            // Don't show header for current user
            if (message.SenderId == _currentUser.Id)
            {
                return false;
            }

            // Header must always be added after a date header or a service message.
            ChatData lastDataItem = _data[_data.Count - 1];
            if (lastDataItem.cellType == ChatData.CellType.HeaderDate || 
                lastDataItem.cellType == ChatData.CellType.ServiceMessage)
            {
                return true;
            }

            // Name header must be added when sender changed between consecutive message items.
            ChatData lastMessageItem = GetLastMessageItem();
            if (lastMessageItem == null)
            {
                return false;
            }

            return lastMessageItem.message.SenderId != message.SenderId;
        }

        private ChatData GetLastMessageItem()
        {
            for (var i = _data.Count - 1; i >= 0; i--)
            {
                var item = _data[i];
                if (item.cellType != ChatData.CellType.Spacer &&
                    item.cellType != ChatData.CellType.HeaderDate &&
                    item.cellType != ChatData.CellType.HeaderName &&
                    item.cellType != ChatData.CellType.ServiceMessage)
                {
                    return item;
                }
            }

            return null;
        }

        private ChatData GetLastTimestampedItem()
        {
            for (var i = _data.Count - 1; i >= 0; i--)
            {
                var item = _data[i];
                if (item.cellType != ChatData.CellType.Spacer &&
                    item.cellType != ChatData.CellType.HeaderDate &&
                    item.cellType != ChatData.CellType.HeaderName)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Headers keep a reference to the message that caused them, so their cells can read its
        /// date or sender.
        /// </summary>
        private void AddHeader(ChatData.CellType cellType, Message message)
        {
            float cellSize = GetCellSize(cellType, message.Text);
            _data.Add(new ChatData(cellType, message, cellSize));
        }

        /// <summary>
        /// Recomputes the total content height, gives the spacer a full viewport height so the
        /// scroller can reach the last row, reloads, and sets a starting scroll position ahead of
        /// the jump that follows.
        /// </summary>
        private void ResizeScroller()
        {
            // Captured before the RectTransform height is changed below.
            float spacerSize = scroller.ScrollRectSize;
            // ScrollSize is read before ReloadData, so this is the saved position measured against
            // the previous content size.
            float diff = _oldScrollPosition - scroller.ScrollSize;
            RectTransform rt = scroller.GetComponent<RectTransform>();
            Vector2 sizeDelta = rt.sizeDelta;
            rt.sizeDelta = new Vector2(sizeDelta.x, float.MaxValue);

            // Example: rows of 50, 60 and 70 with padding 10 and 10 and spacing 5 give 20 + 180 +
            // 10 = 210. Only gaps between non-spacer rows are counted, and with only the spacer
            // the total is just the padding.
            _totalCellSize = scroller.padding.top + scroller.padding.bottom;

            // Start from the second element because the first one is the spacer.
            for (var i = 1; i < _data.Count; i++)
            {
                _totalCellSize += _data[i].cellSize;

                if (i < _data.Count - 1)
                {
                    _totalCellSize += scroller.spacing;
                }
            }

            _data[0].cellSize = spacerSize;
            // The original size is restored before ReloadData, so the scroller lays out against
            // its real viewport.
            rt.sizeDelta = sizeDelta;
            scroller.ReloadData();
            // Example: total 1000, last row 80, saved position 500 and old scroll size 600 give
            // 1000 - 80 - 100 = 820.
            scroller.ScrollPosition = _totalCellSize - _data[_data.Count - 1].cellSize + diff;
        }

        /// <summary>
        /// Resets spacer size and updates the scroller.
        /// </summary>
        private void ResetSpacer()
        {
            // Example: viewport 800 and content 210 give a spacer of 590, so the messages sit at
            // the bottom. Content of 900 or more gives 0.
            _data[0].cellSize = Mathf.Max(scroller.ScrollRectSize - _totalCellSize, 0);
            scroller.ReloadData(1f);
        }

        #region EnhancedScroller Callbacks
        /// <summary>
        /// This tells the scroller the number of cells that should have room allocated. This should be the length of your data array.
        /// </summary>
        /// <param name="scroller">The scroller that is requesting the data size.</param>
        /// <returns>The number of cells</returns>
        public int GetNumberOfCells(EnhancedScroller scroller)
        {
            return _data.Count;
        }

        /// <summary>
        /// This tells the scroller what the size of a given cell will be. Cells can be any size and do
        /// not have to be uniform. For vertical scrollers the cell size will be the height. For
        /// horizontal scrollers the cell size will be the width.
        /// </summary>
        /// <param name="scroller">The scroller requesting the cell size.</param>
        /// <param name="dataIndex">The index of the data that the scroller is requesting.</param>
        /// <returns>The size of the cell.</returns>
        public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
        {
            return _data[dataIndex].cellSize;
        }

        /// <summary>
        /// Gets the cell to be displayed. You can have numerous cell types, allowing variety in your list.
        /// Some examples of this would be headers, footers, and other grouping cells.
        /// </summary>
        /// <param name="scroller">The scroller requesting the cell.</param>
        /// <param name="dataIndex">The index of the data that the scroller is requesting.</param>
        /// <param name="cellIndex">The cellIndex can help identify the cell view when supporting different cell types.</param>
        /// <returns>The cell for the scroller to use.</returns>
        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            ChatCellView cellView;
            // Row 0 always uses the spacer prefab, whatever its stored cell type.
            if (dataIndex == 0)
            {
                cellView = scroller.GetCellView(spacerCellViewPrefab) as ChatCellView;
                cellView.name = "Spacer";
            }
            else
            {
                cellView = null;
                switch (_data[dataIndex].cellType)
                {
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
                    case ChatData.CellType.ServiceMessage:
                        cellView = this.scroller.GetCellView(prefabs[6]) as ChatCellView;
                        break;
                    case ChatData.CellType.HeaderDate:
                        cellView = scroller.GetCellView(headerDatePrefab) as ChatCellView;
                        break;
                    case ChatData.CellType.HeaderName:
                        cellView = scroller.GetCellView(headerNamePrefab) as ChatCellView;
                        break;
                }

                // set the cell's name
                cellView.name = System.Enum.GetName(typeof(ChatData.CellType), _data[dataIndex].cellType);

                // set the cell view's data
                cellView.SetData(_data[dataIndex], ChatFileUpdated);
            }

            return cellView;
        }
        #endregion

        /// <summary>
        /// A message with neither sender nor receiver is a service message regardless of category.
        /// Otherwise category picks file, image or text, and comparing SenderId with senderId picks
        /// the side.
        /// </summary>
        private ChatData.CellType GetCellType(Message message, string senderId)
        {
            // Check if the message is a service message (empty senderId and receiverId)
            if (string.IsNullOrEmpty(message.SenderId) && string.IsNullOrEmpty(message.ReceiverId))
            {
                return ChatData.CellType.ServiceMessage;
            }

            if (message.Category == MessageCategory.Document)
            {
                return message.SenderId == senderId ? ChatData.CellType.SenderFile : ChatData.CellType.ReceiverFile;
            }
            
            if (message.Category == MessageCategory.Image)
            {
                return message.SenderId == senderId ? ChatData.CellType.SenderImage : ChatData.CellType.ReceiverImage;
            }
            
            return message.SenderId == senderId ? ChatData.CellType.SenderText : ChatData.CellType.ReceiverText;
        }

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
                    {
                        // On non-desktop platforms the measuring copy is made square first, so the
                        // height read back matches what the shown cell will use.
                        if (!AppManager.instance.isDesktop)
                        {
                            _instantiatedPrefabs[(int)cellType].MakeMessageSquared();
                        }

                        Rect messageRect = _instantiatedPrefabs[(int)cellType].messageRectTransform.rect;
                        return messageRect.height;
                    }
                default:
                    {
                        ChatCellView c = _instantiatedPrefabs[(int)cellType];
                        // Width is set from the text before the preferred size is read, so
                        // wrapping and hence height follow the final width.
                        c.HandleMessageWidth(text, cellType);
                        Vector2 messageSize = c.message.GetPreferredValues();
                        // Example: preferred height 40, metadata 30 and internal offset 10 give 80
                        // for a text message and 40 + 10 + 10 = 60 for a service message.
                        float offset = cellType == ChatData.CellType.ServiceMessage ? messageMetadataHeight / 3 : messageMetadataHeight;
                        return messageSize.y + offset + messageInternalOffset;
                    }
            }
        }

        public void PrepareScroller()
        {
            // Restores the spacer row that Clear removes, since later code treats _data[0] as the
            // spacer.
            _data.Add(new ChatData(ChatData.CellType.Spacer, null, 0));
            scroller.ReloadData();
        }

        public void Clear()
        {
            foreach (var chatData in _data) {
                // Image rows may own a loaded texture; it is destroyed here because clearing the
                // list alone would not free it.
                if (chatData?.message?.Category == MessageCategory.Image && chatData.Texture)
                {
                    Destroy(chatData.Texture);
                    chatData.Texture = null;
                }
            }

            _data.Clear();
            scroller.ReloadData();
        }

        /// <summary>
        /// The size is measured before the rebuild from the given message, then added to the scroll
        /// position after ResizeScroller. Example: a 60-high text row moves the view by 210, while
        /// an image row moves it by its own height.
        /// </summary>
        private void OnMessageChanged(Message message)
        {
            ChatData.CellType cellType = GetCellType(message, _currentUser.Id);
            float cellSize = GetCellSize(cellType, message.Text);

            BuildMessages(_messages);
            ResizeScroller();

            if (cellType != ChatData.CellType.ReceiverImage && cellType != ChatData.CellType.SenderImage)
            {
                cellSize *= 3.5f;
            }

            scroller.ScrollPosition += cellSize;
        }

        /// <summary>
        /// Example: four colors and contributors A (current), B, C, D, E give A index 0, B 1, C 2,
        /// D 3, E 1. A repeated contributor is assigned again with the next color, and the later
        /// entry wins.
        /// </summary>
        private Dictionary<string, Color> BuildColorMap(List<string> contributors, string currentUserId)
        {
            Dictionary<string, Color> colorMap = new Dictionary<string, Color>();

            if (contributors == null || contributors.Count == 0)
            {
                return colorMap;
            }

            int nonCurrentUserCount = 0;
            int availableColors = chatColors.Count - 1;

            foreach (var contributorId in contributors)
            {
                if (contributorId == currentUserId)
                {
                    colorMap[contributorId] = chatColors[0];
                }
                else
                {
                    int colorIndex = 1 + (nonCurrentUserCount % availableColors);
                    colorMap[contributorId] = chatColors[colorIndex];
                    nonCurrentUserCount++;
                }
            }

            return colorMap;
        }

        /// <summary>
        /// Gray covers service messages, whose sender is empty, and any sender missing from the
        /// contributor list.
        /// </summary>
        private Color GetColor(string requiredId)
        {
            if (requiredId != null && _colorMap.TryGetValue(requiredId, out Color color))
            {
                return color;
            }

            return Color.gray;
        }
        
        /// <summary>
        /// The shared file Id only counts as a change when both versions have a non-blank one that
        /// differs; a file Id appearing or disappearing alone is not a change.
        /// </summary>
        private bool IsMessageUpdated(Message newMessage, Message existedMessage)
        {
            if (!newMessage.Text.Equals(existedMessage.Text)) {
                return true;
            }
                    
            if (!newMessage.Category.Equals(existedMessage.Category)) {
                return true;
            }
                    
            if (!string.IsNullOrWhiteSpace(newMessage.SharedFileId) && 
                !string.IsNullOrWhiteSpace(existedMessage.SharedFileId) && 
                !newMessage.SharedFileId.Equals(existedMessage.SharedFileId)) {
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
