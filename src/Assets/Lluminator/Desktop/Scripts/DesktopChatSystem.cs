/*
 * Runs a one-to-one chat view between a sender and a receiver. Display stores the ids, wires UI
 * listeners and loads history, and Hide unwires them and stops both live listeners. History comes
 * from two queries, one per direction, run in parallel; the results are merged, sorted by
 * timestamp and given to the scroller, and then per-direction listeners append new messages. Text
 * is sent directly as a Message, while an attached file is first uploaded to storage, then
 * recorded as a SharedFile, then referenced by an Image or File message. LateUpdate grows the
 * input field and its background as the typed text wraps.
 */
using ChatScroller;
using Cysharp.Threading.Tasks;
using Piglet;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using App;
using Aldalix;
using EnhancedUI;

namespace Desktop
{
    public class DesktopChatSystem : AppComponent
    {
        #region Variables
        public UnityEvent onChatSystemLoaded = new UnityEvent();
        public ScrollerController scroller;
        public TMPro.TMP_InputField messageInputField;
        public Button buttonSend;
        public FilePicker filePickerAttachment;
        public GameObject panelNoMessages;
        [Space]
        [Header("UploadFilePanel")]
        [SerializeField] RectTransform uploadFilePanel;
        [SerializeField] TMPro.TextMeshProUGUI fileNameLabel;
        [SerializeField] Button deleteFileButton;

        [SerializeField] private float offset;


        public RectTransform inputFieldRectTransform;
        public RectTransform backgroundRectTransform;
        public RectTransform textRect;
        public TMPro.TextMeshProUGUI textComponent;
        /// <summary>
        /// Vertical space added to the text's preferred height when sizing the input field.
        /// </summary>
        float padding = 20;
        /// <summary>
        /// Captured in Start: the input field never shrinks below baseInputHeight, and the
        /// background grows by the same amount the field does.
        /// </summary>
        float baseInputHeight;
        float baseBackgroundHeight;

        string senderFirstName;
        string senderLastName;
        string senderId;
        string receiverId;

        /// <summary>
        /// There are two listeners, one per message direction, because each query filters on a
        /// single SenderId and ReceiverId pair.
        /// </summary>
        Message messageSenderListener = new Message();
        Message messageReceiverListener = new Message();
        /// <summary>
        /// Collects both directions of history before sorting, and is cleared at the start of each
        /// load.
        /// </summary>
        List<Message> messages = new List<Message>();

        DesktopStateMachine _sm;

        string companyId;

        #region SendingAttachedFile 
        /// <summary>
        /// Set when a file is picked, and read by each step of the upload chain: SendAttachedFile,
        /// AddSharedFileToDb and AddMessageToDb.
        /// </summary>
        SharedFile lastSharedFile;
        GenericFile lastGenericFile;

        #endregion
        #endregion

        protected override void Start()
        {
            base.Start();

            // Read in Start, so the layout at that moment defines the minimum heights that
            // LateUpdate uses.
            baseInputHeight = inputFieldRectTransform.rect.height;
            baseBackgroundHeight = backgroundRectTransform.rect.height;
        }

        void OnApplicationQuit()
        {
            StopAllCoroutines();
        }

        #region Resize InputFied and Background
        Texture2D currPhotoTexture;

        /// <summary>
        /// Set by every text change and consumed once per frame in LateUpdate, so several edits in
        /// one frame cause a single resize.
        /// </summary>
        bool resizeQueued;
        RectTransform caretRect;

        void LateUpdate()
        {
            if (!resizeQueued) return;

            resizeQueued = false;

            // Forces layout so that textRect's width reflects the current frame before the text is
            // measured.
            Canvas.ForceUpdateCanvases();

            // The appended zero-width space makes an empty last line, such as one after a trailing
            // line break, still count toward the measured height.
            string value = messageInputField.text + '\u200B';
            float textWidth = textRect.rect.width;

            Vector2 inputFieldPreferredSize = textComponent.GetPreferredValues(value, textWidth, Mathf.Infinity);
            // Example: with base 40 and padding 20, text preferring 60 gives max(80, 40) = 80, so
            // overflow is 40 and the background grows by 40. A short line preferring 15 gives
            // max(35, 40) = 40 and no overflow.
            float newInputFieldHeight = Mathf.Max(inputFieldPreferredSize.y + padding, baseInputHeight);

            // InputField height
            inputFieldRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newInputFieldHeight);

            float overflow = newInputFieldHeight - baseInputHeight;

            // Background height
            backgroundRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, baseBackgroundHeight + overflow);

            // The caret is found once by name under the text's parent and cached. Zeroing its
            // offsets and textRect's keeps both filling the resized field.
            if (!caretRect)
                textRect.parent.FindDeepChild("Caret").TryGetComponent(out caretRect);

            caretRect.offsetMin = Vector2.zero;
            caretRect.offsetMax = Vector2.zero;

            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
        }
        #endregion

        #region BASIC MEHODS
        /// <summary>
        /// Registers button, input and picker listeners that Hide removes, so calls must be paired
        /// to avoid stacking duplicate handlers. The send button starts hidden and the file picker
        /// shown.
        /// </summary>
        public void Display(DesktopStateMachine stateMachine, string senderId, string receiverId, string companyId, string senderFirstName, string senderLastName)
        {
            _sm = stateMachine;

            this.senderId = senderId;
            this.receiverId = receiverId;
            this.companyId = companyId;
            this.senderFirstName = senderFirstName;
            this.senderLastName = senderLastName;

            scroller.PrepareScroller();
            panelNoMessages.SetActive(false);

            uploadFilePanel.gameObject.SetActive(false);

            buttonSend.onClick.AddListener(OnButtonSendClicked);
            deleteFileButton.onClick.AddListener(OnDeleteClicked);
            messageInputField.onValueChanged.AddListener(OnInputFieldValueChanged);
            // Every typed '\r' is dropped, which leaves '\n' as the only line break.
            messageInputField.onValidateInput = RemoveCarriageReturn;

            filePickerAttachment.gameObject.SetActive(true);
            filePickerAttachment.OnFileLoadedSuccessfully.AddListener(OnAttachmentPickerFileChanged);

            messageInputField.text = "";

            buttonSend.gameObject.SetActive(false);

            // History loads asynchronously, so onChatSystemLoaded is raised here and again when
            // the load completes.
            GetAllMessages();

            onChatSystemLoaded.Invoke();
        }

        public void Hide()
        {
            buttonSend.onClick.RemoveListener(OnButtonSendClicked);
            deleteFileButton.onClick.RemoveListener(OnDeleteClicked);
            panelNoMessages.SetActive(false);
            messageInputField.onValueChanged.RemoveListener(OnInputFieldValueChanged);
            messageInputField.onValidateInput = null;
            
            filePickerAttachment.OnFileLoadedSuccessfully.RemoveListener(OnAttachmentPickerFileChanged);

            // Clearing the scroller and passing a null list empties the visible rows before the
            // view is reused.
            scroller.Clear();
            scroller.SetList(null, senderId);

            StopAllCoroutines();

            messageSenderListener.StopListening();
            messageReceiverListener.StopListening();
        }

        void GetAllMessages()
        {
            // First clear the messages if there are any, to avoid duplicates.
            messages.Clear();

            // Both queries are registered with AddToList and then awaited through
            // WaitAllInParallel, with OnGetAllMessagesCompleted as its completion callback.
            var m = new Message();

            m.GetAllWithTask<Message>(OnGetMessagesSuccess, null,
                new Dictionary<string, string> { { "SenderId", senderId }, { "ReceiverId", receiverId } })
                .AddToList();

            m.GetAllWithTask<Message>(OnGetMessagesSuccess, null,
                new Dictionary<string, string> { { "SenderId", receiverId }, { "ReceiverId", senderId } })
                .AddToList();

            UniTaskUtility.WaitAllInParallel(_sm, OnGetAllMessagesCompleted)
                .Forget();
        }


        void OnGetMessagesSuccess(List<Message> partialMessages)
        {
            // Called once per direction. Batches are appended in arrival order, and conversation
            // order is fixed later by sorting.
            foreach (var message in partialMessages)
                messages.Add(message);
        }

        void OnGetAllMessagesCompleted()
        {
            if (messages is { Count: > 0 })
            {
                // Sorting by timestamp interleaves the two directions into one conversation, and
                // the signed-in user is passed to the timestamp conversion.
                messages = messages.OrderBy(x => x.GetTimestampDateTime(_sm.AuthManager.User)).ToList();

                panelNoMessages.SetActive(false);
                scroller.SetList(messages, senderId);
            }
            else
            {
                panelNoMessages.SetActive(true);
            }

            // Live listeners are attached only after the history load, one per direction, and each
            // routes updates to OnNewMessage.
            messageSenderListener.GetAndListenForIndividualUpdates<Message>(OnNewMessage,
                             null,
                             new Dictionary<string, string> { { "SenderId", senderId }, { "ReceiverId", receiverId } });

            messageReceiverListener.GetAndListenForIndividualUpdates<Message>(OnNewMessage,
                             null,
                             new Dictionary<string, string> { { "SenderId", receiverId }, { "ReceiverId", senderId } });

            onChatSystemLoaded.Invoke();
        }


        #endregion

        #region Handle Button Click and Input Field Text Changed Events

        void ShowSendButton()
        {
            buttonSend.gameObject.SetActive(true);
            filePickerAttachment.gameObject.SetActive(false);
        }

        void HideSendButton()
        {
            buttonSend.gameObject.SetActive(false);
            filePickerAttachment.gameObject.SetActive(true);
        }

        void OnNewMessage(Message message)
        {
            scroller.AddNewRow(message, senderId);
            panelNoMessages.SetActive(false);
        }

        void OnButtonSendClicked()
        {
            // While the attachment panel is showing, the button uploads the file, and
            // OnFileMessageUploaded sends any typed text afterwards.
            if (uploadFilePanel.gameObject.activeInHierarchy)
            {
                SendAttachedFile();
                return;
            }

            SendMessage();
        }

        void OnInputFieldValueChanged(string value)
        {
            // The send button stays visible while a file is attached, even if the text is blank or
            // whitespace.
            if (messageInputField.text.Trim() == "" && !uploadFilePanel.gameObject.activeInHierarchy)
            {
                HideSendButton();
            }
            else
            {
                ShowSendButton();
            }

            resizeQueued = true;
        }

        private char RemoveCarriageReturn(string text, int charIndex, char addedChar)
        {
            // Returning '\0' makes the input field reject the character.
            if (addedChar == '\r') return '\0';
            return addedChar;
        }


        void SendMessage()
        {
            // Text messages carry no shared-file id.
            var message = new Message(messageInputField.text, senderId, receiverId,
                MessageCategory.Text, null, senderFirstName, senderLastName, companyId);

            message.AddOrUpdateDb();
            // Clearing the text raises onValueChanged, which hides the send button when no file is
            // attached.
            messageInputField.text = "";
        }

        #endregion

        #region Uploading file as an attachment to the client.

        #region File Picker
        void OnAttachmentPickerFileChanged(string name, byte[] file)
        {
            ShowSendButton();

            // Each pick overwrites the previous attachment, and the SharedFile wraps the
            // GenericFile together with both participant ids.
            lastGenericFile = new(companyId, name, file);
            lastSharedFile = new SharedFile(lastGenericFile, senderId, receiverId, companyId);
            fileNameLabel.text = name;
            uploadFilePanel.gameObject.SetActive(true);
        }

        void OnDeleteClicked()
        {
            // Only hides the attachment: lastGenericFile and lastSharedFile keep their values
            // until the next pick.
            uploadFilePanel.gameObject.SetActive(false);

            if (messageInputField.text.Trim() == "")
            {
                HideSendButton();
            }
        }
        #endregion

        void SendAttachedFile()
        {
            // Starts a three-step chain: upload the bytes, then store the SharedFile in
            // AddSharedFileToDb, then create a message referencing its Id in AddMessageToDb.
            StartCoroutine(
                _sm.StorageManager.Upload(
                    lastGenericFile.File,
                    lastGenericFile.GetFirebaseStoragePath(),
                    lastSharedFile.GenericFile.FileDisplayName, AddSharedFileToDb)
                );
        }

        void AddSharedFileToDb()
        {
            lastSharedFile.AddOrUpdateDb(AddMessageToDb, null, null, true);
        }

        void AddMessageToDb()
        {
            // Example: '.PNG' becomes 'png' inside IsImage and yields an Image message, while
            // 'pdf' yields a File message.
            var messageCategory = IsImage(lastSharedFile.GenericFile.FileExtension) ?
                MessageCategory.Image : MessageCategory.File;

            var message = new Message(lastSharedFile.GenericFile.FileDisplayName, senderId, receiverId,
                messageCategory, lastSharedFile.Id, senderFirstName, senderLastName, companyId);

            message.AddOrUpdateDb(OnFileMessageUploaded, null, null, true);
            // The loading screen is cleared as soon as the message write is issued, not when it
            // completes.
            AppManager.SetLoadingScreen(false);
        }

        void OnFileMessageUploaded()
        {
            uploadFilePanel.gameObject.SetActive(false);

            // Text typed alongside the attachment is sent as a separate text message after the
            // file message.
            if (messageInputField.text.Trim() == "")
            {
                HideSendButton();
            }
            else
                SendMessage();
        }

        #region File Helpers


        private bool IsImage(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }

            // Every dot is removed and the text is lowercased, so '.JPG' and 'jpg' both match,
            // while 'tar.gz' becomes 'targz' and matches nothing.
            extension = extension.Replace(".", "").ToLower();
            // Define a switch statement to check for common image extensions.
            switch (extension)
            {
                case "jpg":
                case "jpeg":
                case "png":
                case "gif":
                case "bmp":
                case "tiff":
                case "webp":
                    return true;
                default:
                    return false;
            }
        }
        #endregion

        #endregion
    }
}
