/*
 * Runs a project's group chat screen. Display binds every UI handler, fetches the project's
 * messages, shows them sorted by timestamp, and then listens for new messages one at a time; Hide
 * removes those bindings and stops listening. Typed text is saved straight away as a text message.
 * A file from the picker, the camera or the gallery is first staged in the upload panel, and on
 * send it goes through a callback chain: storage upload, then a shared-file record save, then a
 * message that points at that record. Display and Hide must alternate, because each Display adds
 * listeners that only Hide removes.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using UnityEngine.UI;
using Aldalix;

namespace App
{
    public class GroupChatSystem : AppComponent
    {
        /// <summary>
        /// Invoked twice per Display: once at the end of setup, before the fetch can have returned,
        /// and again after the fetched list is on screen.
        /// </summary>
        public UnityEvent onChatSystemLoaded = new UnityEvent();

        [Space]
        [Header("UploadFilePanel")]
        [SerializeField] private RectTransform uploadFilePanel;

        public GroupChatScrollerController scroller;
        public TMP_InputField messageInputField;
        public RectTransform RectTransform_Message_InputField;
        public Button buttonSend;
        public Button buttonCamera;
        public Button attachmentButton;
        public GameObject panelNoMessages;
        public InputFieldKeyboardSafeUtility inputFieldKeyboardUtility;
        public RectTransform bottomBarBg;
        public RectTransform messagesInputFieldHeightOffset;
        public GameObject attachmentPanel;
        public FilePicker filePickerAttachment;
        public Button panelCameraButton;
        public Button panelGalleryButton;
        public Button panelCloseButton;

        [SerializeField] private TextMeshProUGUI fileNameLabel;
        [SerializeField] private Button deleteFileButton;
        [SerializeField] private float offset;

        /// <summary>
        /// Kept for the whole session so Hide can call StopListening on the same instance that
        /// GetAndListenForIndividualUpdates started.
        /// </summary>
        private Message _messageListener = new Message();
        /// <summary>
        /// Holds only the fetched history, in timestamp order; messages that arrive live go to the
        /// scroller and are not added here.
        /// </summary>
        private List<Message> _messages = new List<Message>();
        private User _currentUser;
        private Project _project;
        /// <summary>
        /// Staged attachment, set by OnAttachmentPickerFileChanged and read by each step of the
        /// send chain.
        /// </summary>
        private SharedFile _lastSharedFile;
        private GenericFile _lastGenericFile;

        /// <summary>
        /// Layout used while the send button shows. Only the x of the size delta is applied, so the
        /// field keeps its own height. -370 against the empty layout's -432 makes the field 62
        /// units wider while the camera and picker buttons are hidden.
        /// </summary>
        private readonly Vector3 _filledLocalPosition = new Vector3(-125f, 0, 0);
        private readonly Vector2 _filledAnchoredPosition = new Vector2(-125f, 0);
        private readonly Vector2 _filledSizeDelta = new Vector2(-370f, 0);

        private readonly Vector3 _emptyLocalPosition = new Vector3(5f, 0, 0);
        private readonly Vector2 _emptyAnchoredPosition = new Vector2(5f, 0);
        private readonly Vector2 _emptySizeDelta = new Vector2(-432f, 0);

        /// <summary>
        /// Cached once in Start so the take-photo state always receives the same delegate instance.
        /// </summary>
        private Action<Texture2D> _onTakePhotoCompleted;
        private Texture2D _currPhotoTexture;
        /// <summary>
        /// Baseline height captured in Display; SetElementsBasedOnInputFieldHeight shifts the bar
        /// by how far the field has grown past it.
        /// </summary>
        private float _inputFieldInitialHeight;


        private void Start()
        {
            base.Start();
            _onTakePhotoCompleted = OnTakePhotoCompleted;
        }

        private void OnApplicationQuit()
        {
            StopAllCoroutines();
        }

        public void Display(User currentUser, Project project)
        {
            _currentUser = currentUser;
            _project = project;

            scroller.PrepareScroller();
            panelNoMessages.SetActive(false);
            uploadFilePanel.gameObject.SetActive(false);
            HideAttachmentPanel();

            messageInputField.text = "";
            buttonSend.gameObject.SetActive(false);
            buttonCamera.gameObject.SetActive(true);
            RectTransform_Message_InputField.localPosition = _emptyLocalPosition;
            RectTransform_Message_InputField.anchoredPosition = _emptyAnchoredPosition;
            // Resets to the empty layout but keeps the current height, so only the width and
            // position change.
            RectTransform_Message_InputField.sizeDelta = new Vector2(_emptySizeDelta.x, RectTransform_Message_InputField.sizeDelta.y);

            // Read after the reset, so the baseline is the height of the empty field.
            _inputFieldInitialHeight = RectTransform_Message_InputField.sizeDelta.y;

            buttonSend.onClick.AddListener(OnButtonSendClicked);
            buttonCamera.onClick.AddListener(OnButtonCameraClicked);
            panelCameraButton.onClick.AddListener(OnButtonCameraClicked);
            panelGalleryButton.onClick.AddListener(UploadPhotoFromGallery);
            panelCloseButton.onClick.AddListener(HideAttachmentPanel);
            messageInputField.onValueChanged.AddListener(OnInputFieldValueChanged);

            filePickerAttachment.gameObject.SetActive(true);
            filePickerAttachment.OnFileLoadedSuccessfully.AddListener(OnAttachmentPickerFileChanged);
            inputFieldKeyboardUtility.OnKeyboardStateChanged.AddListener(OnKeyboardStateChanged);
            deleteFileButton.onClick.AddListener(OnDeleteClicked);
            attachmentButton.onClick.AddListener(OnAttachmentButtonClicked);

            GetAllMessages();
            onChatSystemLoaded.Invoke();

            // On rotation the whole stored list is redrawn through the scroller.
            ScreenManager.onOrientationChange.AddListener(ShowMessages);
        }

        public void Hide()
        {
            uploadFilePanel.gameObject.SetActive(false);
            HideAttachmentPanel();

            buttonSend.onClick.RemoveListener(OnButtonSendClicked);
            buttonCamera.onClick.RemoveListener(OnButtonCameraClicked);
            panelCameraButton.onClick.RemoveListener(OnButtonCameraClicked);
            messageInputField.onValueChanged.RemoveListener(OnInputFieldValueChanged);
            filePickerAttachment.OnFileLoadedSuccessfully.RemoveListener(OnAttachmentPickerFileChanged);
            inputFieldKeyboardUtility.OnKeyboardStateChanged.RemoveListener(OnKeyboardStateChanged);
            deleteFileButton.onClick.RemoveListener(OnDeleteClicked);
            attachmentButton.onClick.RemoveListener(OnAttachmentButtonClicked);
            panelGalleryButton.onClick.RemoveListener(UploadPhotoFromGallery);
            panelCloseButton.onClick.RemoveListener(HideAttachmentPanel);

            scroller.Clear();

            // Also stops the fetch coroutine and any upload coroutine, since both were started on
            // this component.
            StopAllCoroutines();
            _messageListener.StopListening();
            ScreenManager.onOrientationChange.RemoveListener(ShowMessages);
        }


        private void GetAllMessages()
        {
            _messages.Clear();
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("ProjectId", _project.Id);
            // A throwaway Message instance performs the one-time fetch; the result arrives in
            // OnGetMessagesSuccess.
            StartCoroutine(new Message().GetAllWithTask<Message>(OnGetMessagesSuccess, null, parameters));
        }

        void OnGetMessagesSuccess(List<Message> foundMessages)
        {
            _messages = foundMessages;

            if (_messages.Count > 0)
            {
                User user = AppStateMachine.Instance.AuthManager.User;
                // Sorts by the timestamp that the message resolves for the signed-in user.
                _messages = _messages.OrderBy(x => x.GetTimestampDateTime(user)).ToList();
            }

            ShowMessages();

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("ProjectId", _project.Id);
            // Live listening starts only after the initial list is rendered, so new rows are
            // appended after the history.
            _messageListener.GetAndListenForIndividualUpdates<Message>(OnNewMessage, null, parameters);

            onChatSystemLoaded.Invoke();
        }


        private void ShowMessages()
        {
            // The placeholder panel shows only when the fetched list is empty.
            panelNoMessages.SetActive(_messages.Count < 1);
            scroller.SetList(_messages, _project.Contributors, _currentUser);
        }

        private void OnNewMessage(Message message)
        {
            scroller.AddNewRow(message, _currentUser.Id);
            panelNoMessages.SetActive(false);
        }

        private void OnButtonSendClicked()
        {
            // A visible upload panel means an attachment is staged. The file is sent first; any
            // typed text follows as its own message in OnFileMessageUploaded.
            if (uploadFilePanel.gameObject.activeInHierarchy)
            {
                SendAttachedFile();
            }
            else
            {
                SendMessage();
            }
        }

        private void OnButtonCameraClicked()
        {
            // Photo capture is not offered on desktop, so the click does nothing there.
            if (AppManager.instance.isDesktop) return;

            AppStateMachine stateMachine = AppStateMachine.Instance;
            HideAttachmentPanel();
            stateMachine.ChangeState(stateMachine.takePhotoState, _onTakePhotoCompleted);
        }

        private void OnInputFieldValueChanged(string value)
        {
            // Whitespace-only text counts as empty, but a staged attachment keeps the send button
            // visible anyway.
            if (messageInputField.text.Trim() == "" && !uploadFilePanel.gameObject.activeInHierarchy)
            {
                HideSendButton();
            }
            else
            {
                ShowSendButton();
            }

            // Each edit schedules a relayout, because a new line can change the field's height.
            StartCoroutine(SetElementsBasedOnInputFieldHeight());
        }

        private void ShowSendButton()
        {
            buttonSend.gameObject.SetActive(true);
            buttonCamera.gameObject.SetActive(false);
            filePickerAttachment.gameObject.SetActive(false);
            RectTransform_Message_InputField.localPosition = _filledLocalPosition;
            RectTransform_Message_InputField.anchoredPosition = _filledAnchoredPosition;
            RectTransform_Message_InputField.sizeDelta = new Vector2(_filledSizeDelta.x, RectTransform_Message_InputField.sizeDelta.y);
        }

        private void HideSendButton()
        {
            buttonSend.gameObject.SetActive(false);
            buttonCamera.gameObject.SetActive(true);
            filePickerAttachment.gameObject.SetActive(true);
            RectTransform_Message_InputField.localPosition = _emptyLocalPosition;
            RectTransform_Message_InputField.anchoredPosition = _emptyAnchoredPosition;
            RectTransform_Message_InputField.sizeDelta = new Vector2(_emptySizeDelta.x, RectTransform_Message_InputField.sizeDelta.y);
        }


        private IEnumerator SetElementsBasedOnInputFieldHeight()
        {
            // Waits for the end of the frame so the field's height reflects the edited text before
            // it is read.
            yield return new WaitForEndOfFrame();

            // Example: baseline 60 and current height 100 give 40, so the bar and the bottom of
            // the message area both move up by 40.
            float yPosChange = RectTransform_Message_InputField.sizeDelta.y - _inputFieldInitialHeight;

            bottomBarBg.anchoredPosition = new Vector2(0f, yPosChange);
            messagesInputFieldHeightOffset.offsetMin = new Vector2(messagesInputFieldHeightOffset.offsetMin.x, yPosChange);
            messagesInputFieldHeightOffset.offsetMax = new Vector2(messagesInputFieldHeightOffset.offsetMax.x, 0);

            var anchoredPosition = uploadFilePanel.anchoredPosition;
            // Keeps the upload panel just above the input field, whatever its current height, plus
            // the inspector offset.
            anchoredPosition.y = RectTransform_Message_InputField.rect.height + offset;
            uploadFilePanel.anchoredPosition = anchoredPosition;
        }

        private void OnKeyboardStateChanged(bool keyboardExpanded)
        {
            // Both opening and closing the keyboard scroll to the newest message.
            scroller.JumpAtTheEnd();
        }

        private void OnDeleteClicked()
        {
            uploadFilePanel.gameObject.SetActive(false);
            // The send button stays if text remains after the attachment is removed.
            if (messageInputField.text.Trim() == "")
            {
                HideSendButton();
            }
        }

        private void SendMessage()
        {
            // A text message has no shared-file reference, so that argument is null.
            Message newMessage = new Message(messageInputField.text, MessageCategory.Text, _currentUser, null, _project.Id);
            newMessage.AddOrUpdateDb();

            // Clearing the field raises onValueChanged. That switches back to the empty layout
            // unless an attachment is staged.
            messageInputField.text = "";
        }

        private void OnTakePhotoCompleted(Texture2D texture)
        {
            _currPhotoTexture = texture;
            NameFilePopup();
        }

        private void NameFilePopup()
        {
            // Desktop and mobile each have their own popup instance, picked by the platform flag.
            ConfirmationPopup_TitleInput popup = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.Popup_ConfirmationPopup_TitleInput : AppStateMachine.Instance.Popup_ConfirmationPopup_TitleInput;
            popup.Display(true, false, "Back", "Send", "Enter a name for your photo", "", NameFilePopupCancel, null, NameFilePopupConfirm);
        }

        private void NameFilePopupCancel()
        {
        }

        private void NameFilePopupConfirm(string value)
        {
            // A null or blank name shows an error and opens the naming popup again, until a name
            // is given or the user goes back.
            if (value == null || value.Trim() == "")
            {
                ErrorMessagePopup popup = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.Popup_ErrorMessagePopup : AppStateMachine.Instance.Popup_ErrorMessagePopup;
                popup.Display($"Please enter a name for your photo");
                NameFilePopup();
                return;
            }

            // The name gets a .jpg suffix, so "Site" becomes "Site.jpg", and then goes through the
            // same staging path as a picked file.
            byte[] fileBytes = _currPhotoTexture.EncodeToJPG();
            string fileName = value + ".jpg";
            OnAttachmentPickerFileChanged(fileName, fileBytes);
        }

        /// <summary>
        /// Stages an attachment: closes the attachment menu, switches to the send layout, shows the
        /// file name, and builds the file objects that the send chain later uploads.
        /// </summary>
        private void OnAttachmentPickerFileChanged(string newName, byte[] file)
        {
            HideAttachmentPanel();
            ShowSendButton();

            fileNameLabel.text = newName;
            uploadFilePanel.gameObject.SetActive(true);

            _lastGenericFile = new GenericFile(_currentUser.CompanyId, newName, file);
            _lastSharedFile = new SharedFile(_lastGenericFile, _currentUser.Id, string.Empty, _currentUser.CompanyId, _project.Id);
        }

        private void SendAttachedFile()
        {
            StorageManager stManager = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.StorageManager : AppStateMachine.Instance.StorageManager;
            // Runs on this component, so Hide or quitting the app stops an upload that is still in
            // progress.
            StartCoroutine(stManager.Upload(_lastGenericFile.File, _lastGenericFile.GetFirebaseStoragePath(), _lastSharedFile.GenericFile.FileDisplayName, OnFileUploadedToCloudStorageSuccess));
        }

        private void OnFileUploadedToCloudStorageSuccess()
        {
            AddSharedFileToDb();
        }

        private void AddSharedFileToDb()
        {
            // The message is created only after this record is saved, because the message stores
            // _lastSharedFile.Id.
            _lastSharedFile.AddOrUpdateDb(AddSharedFileToDbSuccessfull);
        }

        private void AddSharedFileToDbSuccessfull()
        {
            AddMessageToDb();
        }


        private void AddMessageToDb()
        {
            // The extension decides whether the chat shows an image row or a generic file row.
            MessageCategory category = IsImage(_lastSharedFile.GenericFile.FileExtension) ? MessageCategory.Image : MessageCategory.File;
            Message message = new Message(_lastSharedFile.GenericFile.FileDisplayName, category, _currentUser, _lastSharedFile.Id, _project.Id);
            message.AddOrUpdateDb(OnFileMessageUploaded);

            AppManager.SetLoadingScreen(false);
        }

        private void OnFileMessageUploaded()
        {
            // The final step of the chain: it clears the staged panel and sends any pending text
            // as a separate message.
            uploadFilePanel.gameObject.SetActive(false);
            if (messageInputField.text.Trim() == "")
            {
                HideSendButton();
            }
            else
            {
                SendMessage();
            }
        }

        private bool IsImage(string extension)
        {
            if (string.IsNullOrEmpty(extension)) return false;
            // Dots are stripped and the case is lowered, so ".JPG" becomes "jpg" and counts as an
            // image; null or empty returns false before this.
            extension = extension.Replace(".", "").ToLower();
            switch (extension)
            {
                case "png":
                case "jpg":
                case "jpeg":
                case "gif":
                case "bmp":
                case "tiff":
                case "webp":
                    return true;
                default:
                    return false;
            }
        }

        private void OnAttachmentButtonClicked()
        {
            attachmentPanel.SetActive(true);
        }

        private void HideAttachmentPanel()
        {
            attachmentPanel.SetActive(false);
        }

        private void UploadPhotoFromGallery()
        {
            HideAttachmentPanel();
            // The gallery opens only from the granted callback; a denial shows the permission
            // popup instead.
            AppStateMachine.Instance.PermissionManager.CheckGalleryReadPermission(OnPermissionGranted, OnPermissionDenied);
        }

        void OnPermissionGranted()
        {
            GalleryIOSUtility.GetImageFromGallery(OnImageGet);
        }

        void OnImageGet(Texture2D texture)
        {
            // Gallery images are scaled to at most 2048 on the longer side and copied into a
            // readable texture, because EncodeToJPG needs one.
            var jpg = CreateReadableTexture(texture, maxSize: 2048).EncodeToJPG();
            // The name is built from the day, month, hour and minute digits of the local time.
            var fileName = string.Format("photo_{0:ddMMHHmm}.jpg", DateTime.Now);
            OnAttachmentPickerFileChanged(fileName, jpg);
        }

        void OnPermissionDenied()
        {
            AppStateMachine.Instance.Popup_ConfirmationPopup_PermissionRequirement.Display(false, false, "Cancel", "Settings", $"This action requires Photos permission. Please, enable it in the settings.", null, OpenSettingsClicked);
        }

        void OpenSettingsClicked()
        {
        }

        /// <summary>
        /// Copies through the GPU, so the result can be read even when the source texture cannot be
        /// read on the CPU.
        /// </summary>
        private Texture2D CreateReadableTexture(Texture2D source, int maxSize = 2048)
        {
            // Down-scale big images
            if (source == null) return null;
            int w = source.width, h = source.height;
            // Example: 4000x3000 gives scale 2048/4000 = 0.512, so the output is 2048x1536; an
            // 800x600 source keeps scale 1 and its own size.
            float scale = Mathf.Min(1f, (float)maxSize / Mathf.Max(w, h));
            // Max(1) keeps a tiny source from rounding down to a zero-sized texture.
            int wNew = Mathf.Max(1, Mathf.RoundToInt(w * scale));
            int hNew = Mathf.Max(1, Mathf.RoundToInt(h * scale));

            // 1) Blit to a temporary RenderTexture (sRGB so colors look right)
            RenderTexture rt = RenderTexture.GetTemporary(wNew, hNew, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Blit stretches the source to fill the smaller render texture, and this is what does
            // the downscaling.
            Graphics.Blit(source, rt);

            // 2) Read back pixels into a normal Texture2D
            RenderTexture prev = RenderTexture.active;
            // ReadPixels reads from the active render texture, so the previous one is saved and
            // restored afterwards.
            RenderTexture.active = rt;

            // RGB24 drops alpha, which JPG cannot store anyway.
            Texture2D readable = new Texture2D(wNew, hNew, TextureFormat.RGB24, false, false);
            readable.ReadPixels(new Rect(0, 0, wNew, hNew), 0, 0);
            readable.Apply(/*updateMipmaps*/ false, /*makeNoLongerReadable*/ false);

            // Cleanup
            RenderTexture.active = prev;
            // Temporary render textures must be released, or the pool keeps them allocated.
            RenderTexture.ReleaseTemporary(rt);

            return readable;
        }
    }
}
