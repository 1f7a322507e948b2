using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ChatScroller;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using Cysharp.Threading.Tasks;
using FiniteStateMachine = Aldalix.FiniteStateMachine;
using System.IO;

namespace App
{
    public class ChatSystem : AppComponent
    {
        public ScrollerController scroller;
        public TMP_InputField Message_InputField;
        public RectTransform RectTransform_Message_InputField;
        public Button Button_Send;
        public Button Button_Camera;
        public GameObject Panel_NoMessages;

        public RectTransform BottomBarBg = new RectTransform();

        public Aldalix.InputFieldKeyboardSafeUtility inputFieldKeyboardUtility;

        //we add a height offset to the text input field rectransform and disable autolayout,
        //in order for the text input field keep the same height when more lines of text are added
        public RectTransform MessagesInputFieldHeightOffset = new RectTransform();


        public UnityEvent OnChatSystemLoaded = new UnityEvent();

        [Space]
        [Header("UploadFilePanel")]
        [SerializeField] private RectTransform uploadFilePanel;
        [SerializeField] private TextMeshProUGUI fileNameLabel;
        [SerializeField] private Button deleteFileButton;


        [SerializeField] private float offset;

        public GameObject attachmentPanel;

        public Button attachmentButton;

        Message messageSenderListener = new Message();
        Message messageReceiverListener = new Message();

        Vector3 FilledLocalPosition = new Vector3(-125, 0f, 0f);
        Vector2 FilledAnchoredPosition = new Vector2(-125, 0f);
        Vector2 FilledSizeDelta = new Vector2(-370f, 0f);

        Vector3 EmptyLocalPosition = new Vector3(5f, 0f, 0f);
        Vector2 EmptyAnchoredPosition = new Vector2(5f, 0f);
        Vector2 EmptySizeDelta = new Vector2(-432f, 0f);

        string senderFirstName;
        string senderLastName;
        string senderId;
        string receiverId;

        AppStateMachine _sm;

        string companyId;

        private SharedFile lastSharedFile;
        private GenericFile lastGenericFile;

        private System.Action<Texture2D> onTakePhotoCompleted;

        public FilePicker FilePickerAttachment;

        private Texture2D _currPhotoTexture;
        private List<Message> messages = new List<Message>();

        float inputFieldInitialHeight;

        protected void Start()
        {
            base.Start();
            onTakePhotoCompleted = OnTakePhotoCompleted;
        }

        void OnApplicationQuit()
        {
            StopAllCoroutines();
        }

        public void Display(AppStateMachine stateMachine, string senderId, string receiverId, string companyId, string senderFirstName, string senderLastName)
        {
            _sm = stateMachine;
            this.senderId = senderId;
            this.receiverId = receiverId;
            this.companyId = companyId;
            this.senderFirstName = senderFirstName;
            this.senderLastName = senderLastName;

            scroller.PrepareScroller();
            Panel_NoMessages.SetActive(false);
            uploadFilePanel.gameObject.SetActive(false);
            HideAttachmentPanel();
            Message_InputField.text = "";
            Button_Send.gameObject.SetActive(false);
            Button_Camera.gameObject.SetActive(true);

            RectTransform_Message_InputField.localPosition = EmptyLocalPosition;
            RectTransform_Message_InputField.anchoredPosition = EmptyAnchoredPosition;
            RectTransform_Message_InputField.sizeDelta = new Vector2(EmptySizeDelta.x, Message_InputField.GetComponent<RectTransform>().sizeDelta.y);

            inputFieldInitialHeight = RectTransform_Message_InputField.sizeDelta.y;

            Button_Send.onClick.AddListener(OnButtonSendClicked);
            Button_Camera.onClick.AddListener(OnButtonCameraClicked);
            Message_InputField.onValueChanged.AddListener(OnInputFieldValueChanged);

            FilePickerAttachment.gameObject.SetActive(true);
            FilePickerAttachment.OnFileLoadedSuccessfully.AddListener(OnAttachmentPickerFileChanged);

            inputFieldKeyboardUtility.OnKeyboardStateChanged.AddListener(OnKeyboardStateChanged);
            deleteFileButton.onClick.AddListener(OnDeleteClicked);

            panelCameraButton.onClick.AddListener(OnButtonCameraClicked);
            panelGalleryButton.onClick.AddListener(UploadPhotoFromGallery);
            panelCloseButton.onClick.AddListener(HideAttachmentPanel);

            attachmentButton.onClick.AddListener(OnAttachmentButtonClicked);

            GetAllMessages();
            OnChatSystemLoaded.Invoke();
            ScreenManager.onOrientationChange.AddListener(ShowMessages);
        }

        public void Hide()
        {
            uploadFilePanel.gameObject.SetActive(false);
            HideAttachmentPanel();

            Button_Send.onClick.RemoveListener(OnButtonSendClicked);
            Button_Camera.onClick.RemoveListener(OnButtonCameraClicked);

            Message_InputField.onValueChanged.RemoveListener(OnInputFieldValueChanged);
            FilePickerAttachment.OnFileLoadedSuccessfully.RemoveListener(OnAttachmentPickerFileChanged);

            inputFieldKeyboardUtility.OnKeyboardStateChanged.RemoveListener(OnKeyboardStateChanged);
            deleteFileButton.onClick.RemoveListener(OnDeleteClicked);

            attachmentButton.onClick.RemoveListener(OnAttachmentButtonClicked);
            panelGalleryButton.onClick.RemoveListener(UploadPhotoFromGallery);
            panelCloseButton.onClick.RemoveListener(HideAttachmentPanel);

            panelCameraButton.onClick.RemoveListener(OnButtonCameraClicked);

            scroller.Clear();
            ScreenManager.onOrientationChange.RemoveListener(ShowMessages);

            StopAllCoroutines();
            messageSenderListener.StopListening();
            messageReceiverListener.StopListening();
        }

        void GetAllMessages()
        {
            messages.Clear();

            Message msgSelf = new Message();

            Aldalix.UniTaskUtility.AddToList(msgSelf.GetAllWithTask<Message>(OnGetMessagesSuccess, null,
                new Dictionary<string, string>
                {
                        { "SenderId", senderId },
                        { "ReceiverId", receiverId }
                }));

            Aldalix.UniTaskUtility.AddToList(msgSelf.GetAllWithTask<Message>(OnGetMessagesSuccess, null,
                new Dictionary<string, string>
                {
                        { "SenderId", receiverId },
                        { "ReceiverId", senderId }
                }));


            Aldalix.UniTaskUtility.WaitAllInParallel(_sm, OnGetAllMessagesCompleted).Forget();
        }
        void OnGetMessagesSuccess(List<Message> partialMessages)
        {
            foreach (Message msg in partialMessages)
            {
                messages.Add(msg);
            }
        }
        void OnGetAllMessagesCompleted()
        {
            if (messages != null && messages.Count > 0)
            {
                messages = messages.OrderBy(x => x.GetTimestampDateTime(_sm.AuthManager.User)).ToList();

                Panel_NoMessages.SetActive(false);
                scroller.SetList(messages, senderId);
            }
            else
            {
                Panel_NoMessages.SetActive(true);
            }

            //listen for new messages in both directions
            messageSenderListener.GetAndListenForIndividualUpdates<Message>((message) => { OnNewMessage(message); }, null,
                new Dictionary<string, string>
                {
                        { "SenderId", senderId },
                        { "ReceiverId", receiverId }
                });

            messageReceiverListener.GetAndListenForIndividualUpdates<Message>((message) => { OnNewMessage(message); }, null,
                new Dictionary<string, string>
                {
                        { "SenderId", receiverId },
                        { "ReceiverId", senderId }
                });

            OnChatSystemLoaded.Invoke();
        }

        void ShowMessages()
        {
            if (messages != null && messages.Count > 0)
            {
                messages = messages.OrderBy(x => x.GetTimestampDateTime(_sm.AuthManager.User)).ToList();

                Panel_NoMessages.SetActive(false);
                scroller.SetList(messages, senderId);
            }
            else
            {
                Panel_NoMessages.SetActive(true);
            }
        }

        void OnNewMessage(Message message)
        {
            scroller.AddNewRow(message, senderId);
            int index = messages.FindIndex(m => m.Id == message.Id);
            if (index < 0) messages.Add(message); else messages[index] = message;
            Panel_NoMessages.SetActive(false);
        }

        void OnButtonSendClicked()
        {
            if (uploadFilePanel.gameObject.activeInHierarchy)
            {
                SendAttachedFile();
            }
            else
            {
                SendMessage();
            }
        }
        void OnButtonCameraClicked()
        {
            HideAttachmentPanel();
            _sm.ChangeState(_sm.takePhotoState, onTakePhotoCompleted);
        }

        void OnInputFieldValueChanged(string value)
        {
            if (Message_InputField.text.Trim() != "" || uploadFilePanel.gameObject.activeInHierarchy)
            {
                ShowSendButton();
            }
            else
            {
                HideSendButton();
            }

            StartCoroutine(SetElementsBasedOnInputFieldHeight());
        }

        void ShowSendButton()
        {
            Button_Send.gameObject.SetActive(true);
            Button_Camera.gameObject.SetActive(false);
            FilePickerAttachment.gameObject.SetActive(false);

            RectTransform_Message_InputField.localPosition = FilledLocalPosition;
            RectTransform_Message_InputField.anchoredPosition = FilledAnchoredPosition;
            RectTransform_Message_InputField.sizeDelta = new Vector2(FilledSizeDelta.x, RectTransform_Message_InputField.sizeDelta.y);
        }
        void HideSendButton()
        {
            Button_Send.gameObject.SetActive(false);
            Button_Camera.gameObject.SetActive(true);
            FilePickerAttachment.gameObject.SetActive(true);

            RectTransform_Message_InputField.localPosition = EmptyLocalPosition;
            RectTransform_Message_InputField.anchoredPosition = EmptyAnchoredPosition;
            RectTransform_Message_InputField.sizeDelta = new Vector2(EmptySizeDelta.x, RectTransform_Message_InputField.sizeDelta.y);
        }

        IEnumerator SetElementsBasedOnInputFieldHeight()
        {
            yield return new WaitForEndOfFrame();

            float heightAmount = RectTransform_Message_InputField.sizeDelta.y - inputFieldInitialHeight;

            BottomBarBg.anchoredPosition = new Vector2(0, heightAmount);
            MessagesInputFieldHeightOffset.offsetMin = new Vector2(MessagesInputFieldHeightOffset.offsetMin.x, heightAmount);
            MessagesInputFieldHeightOffset.offsetMax = new Vector2(MessagesInputFieldHeightOffset.offsetMax.x, 0);

            Vector2 pos = uploadFilePanel.anchoredPosition;
            pos.y = RectTransform_Message_InputField.rect.height + offset;
            uploadFilePanel.anchoredPosition = pos;
        }

        void OnKeyboardStateChanged(bool keyboardExpanded)
        {
            scroller.JumpAtTheEnd();
        }

        void OnDeleteClicked()
        {
            uploadFilePanel.gameObject.SetActive(false);
            if (Message_InputField.text.Trim() == "")
            {
                HideSendButton();
            }
        }

        void SendMessage()
        {
            Message message = new Message(Message_InputField.text, senderId, receiverId, MessageCategory.Text, null, senderFirstName, senderLastName, companyId);
            message.AddOrUpdateDb();

            Message_InputField.text = "";
        }

        void OnTakePhotoCompleted(Texture2D texture)
        {
            _currPhotoTexture = texture;
            NameFilePopup();
        }

        void NameFilePopup()
        {
            _sm.Popup_ConfirmationPopup_TitleInput.Display(
                true,
                false,
                "Back",
                "Send",
                "Enter a name for your photo",
                "",
                () => { NameFilePopupCancel(); },
                null, (value) => { NameFilePopupConfirm(value); },
                true
            );
        }

        void NameFilePopupCancel()
        {
        }

        void NameFilePopupConfirm(string value)
        {
            if (value == null || value.Trim() == "")
            {
                _sm.Popup_ErrorMessagePopup.Display("Please enter a name for your photo", 3f);
                NameFilePopup();
                return;
            }

            byte[] imageBytes = _currPhotoTexture.EncodeToJPG();
            string valueWithExtension = value + ".jpg";

            OnAttachmentPickerFileChanged(valueWithExtension, imageBytes);
        }

        void OnAttachmentPickerFileChanged(string name, byte[] file)
        {
            HideAttachmentPanel();
            ShowSendButton();
            lastGenericFile = new GenericFile(companyId, name, file);
            lastSharedFile = new SharedFile(lastGenericFile, senderId, receiverId, companyId);
            fileNameLabel.text = name;
            uploadFilePanel.gameObject.SetActive(true);
        }

        private void SendAttachedFile()
        {
            StartCoroutine(_sm.StorageManager.Upload(lastGenericFile.File,
                        lastGenericFile.GetFirebaseStoragePath(),
                        lastSharedFile.GenericFile.FileDisplayName,
                        OnFileUploadedToCloudStorageSuccess, null, null));
        }

        private void OnFileUploadedToCloudStorageSuccess()
        {
            AddSharedFileToDb();
        }

        private void AddSharedFileToDb()
        {
            lastSharedFile.AddOrUpdateDb(AddSharedFileToDbSuccessful);
        }

        private void AddSharedFileToDbSuccessful()
        {
            AddMessageToDb();
        }

        private void AddMessageToDb()
        {
            MessageCategory category = IsImage(lastSharedFile.GenericFile.FileExtension) ? MessageCategory.Image : MessageCategory.File;
            var file = new Message(lastSharedFile.GenericFile.FileDisplayName, senderId, receiverId, category, lastSharedFile.Id, senderFirstName, senderLastName, companyId);
            file.AddOrUpdateDb(OnFileMessageUploaded);
            AppManager.SetLoadingScreen(false);
        }

        private void OnFileMessageUploaded()
        {
            uploadFilePanel.gameObject.SetActive(false);
            if (Message_InputField.text.Trim() == "")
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
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }
            extension = extension.Replace(".", "").ToLower();

            return extension switch
            {
                "png" => true,
                "jpg" => true,
                "jpeg" => true,
                "gif" => true,
                "bmp" => true,
                "tiff" => true,
                "webp" => true,
                _ => false
            };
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
            AppStateMachine.Instance.PermissionManager.CheckGalleryReadPermission(OnPermissionGranted, OnPermissionDenied);
        }

        private void OnPermissionGranted()
        {
            GalleryIOSUtility.GetImageFromGallery(OnImageGet);
        }

        private void OnImageGet(Texture2D texture)
        {
            string value = string.Format("photo_{0:ddMMHHmm}.jpg", System.DateTime.Now);

            Texture2D readableSource = CreateReadableTexture(texture);
            byte[] imageBytes = readableSource.EncodeToJPG();

            OnAttachmentPickerFileChanged(value, imageBytes);
        }

        private void OnPermissionDenied()
        {
            AppStateMachine.Instance.Popup_ConfirmationPopup_PermissionRequirement.Display(
                false,
                false,
                "Cancel",
                "Settings",
                "This action requires Photos permission. Please, enable it in the settings.",
                null,
                () => { OpenSettingsClicked(); },
                false
            );
        }

        private void OpenSettingsClicked()
        {
            #if !UNITY_EDITOR && UNITY_IOS
                            string deviceLanguage = AppStateMachine.Instance.ConfigurationManager.GetDeviceLanguage();
                            string deviceCountry = AppStateMachine.Instance.ConfigurationManager.GetDeviceCountry();
                            OpenAppSettings.OpenApplicationSettings(deviceLanguage, deviceCountry);
            #elif UNITY_EDITOR && UNITY_IOS
                            OpenAppSettings.OpenApplicationSettings();
            #elif UNITY_ANDROID
                            OpenAppSettings.OpenApplicationSettings();
            #elif UNITY_STANDALONE_OSX
                            OpenAppSettings.OpenApplicationSettings();
            #endif
        }
        private Texture2D CreateReadableTexture(Texture2D source, int maxSize = 2048)
        {
            if (source == null) return null;
            int originalWidth = source.width;
            int originalHeight = source.height;

            float scale = Mathf.Min(1f, (float)maxSize / Mathf.Max(originalWidth, originalHeight));
            int newWidth = Mathf.Max(1, Mathf.RoundToInt(originalWidth * scale));
            int newHeight = Mathf.Max(1, Mathf.RoundToInt(originalHeight * scale));

            RenderTexture rt = RenderTexture.GetTemporary(newWidth, newHeight, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);

            Graphics.Blit(source, rt);

            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D readable = new Texture2D(newWidth, newHeight, TextureFormat.RGB24, false, false);
            readable.ReadPixels(new Rect(0, 0, newWidth, newHeight), 0, 0);
            readable.Apply(false);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            return readable;
        }
        public Button panelCameraButton;
        public Button panelGalleryButton;
        public Button panelCloseButton;
    }
}
