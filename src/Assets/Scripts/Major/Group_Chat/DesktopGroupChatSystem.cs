/*
 * Runs a project's group chat screen. Display wires the input, send and attachment listeners and
 * loads the project's messages sorted by timestamp into the scroller, then subscribes to live
 * updates that append rows; Hide removes those listeners again, since Display adds them on each
 * call. Plain text is written straight to the database. A picked attachment is uploaded to cloud
 * storage, then recorded as a shared file, then posted as an image or file message, and only after
 * that is any typed text sent as a second message. The input bar grows with its text: each edit
 * sets a flag and LateUpdate does the resize at most once per frame.
 */
using Desktop;
using DG.Tweening;
using Firebase.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using Aldalix;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App
{
	public class DesktopGroupChatSystem : AppComponent
	{
		/// <summary>
		/// Invoked at the end of Display and again in OnGetMessagesSuccess, so listeners can run
		/// twice per Display.
		/// </summary>
		public UnityEvent onChatSystemLoaded = new();

		public GroupChatScrollerController scroller;
		public TMP_InputField messageInputField;
		public Button buttonSend;
		public FilePicker filePickerAttachment;

		[Space]
		[Header("UploadFilePanel")]
		[SerializeField] private RectTransform uploadFilePanel;
		[SerializeField] private TextMeshProUGUI fileNameLabel;
		[SerializeField] private Button deleteFileButton;

		public GameObject panelNoMessages;
		/// <summary>
		/// The only instance used for the live-update subscription, kept so Hide can stop it.
		/// </summary>
		Message _messageListener = new();

		float padding = 20f;
		[SerializeField] float offset;
		public RectTransform inputFieldRectTransform;
		public RectTransform backgroundRectTransform;
		public RectTransform textRect;
		public TextMeshProUGUI textComponent;

		User _currentUser;
		Project _project;
		List<Message> _messages = new();
		/// <summary>
		/// Set on each file pick and read by the upload chain, so a newer pick replaces the pending
		/// attachment.
		/// </summary>
		SharedFile _lastSharedFile;
		GenericFile _lastGenericFile;

		/// <summary>
		/// Captured in Start; LateUpdate grows both the field and the background by the same amount
		/// above these base heights.
		/// </summary>
		private float baseInputHeight;
		private float baseBackgroundHeight;
		private bool resizeQueued;
		private RectTransform caretRect;

		private void Start()
		{
			base.Start();
			baseInputHeight = inputFieldRectTransform.rect.height;
			baseBackgroundHeight = backgroundRectTransform.rect.height;
		}

		private void LateUpdate()
		{
			if (!resizeQueued)
				return;

			resizeQueued = false;

			// Forces layout so the rect widths measured below match the current frame.
			Canvas.ForceUpdateCanvases();

			// String to dinamically resize the textbar
			string testText = messageInputField.text + "\u200B"; // Add zero-width space
			float availableWidth = textRect.rect.width;
			// Height the wrapped text needs at the text area's width, plus 20 padding; e.g. a
			// preferred height of 58 gives 78.
			float preferredHeight = textComponent.GetPreferredValues(testText, availableWidth, Mathf.Infinity).y + padding;
			// The field never shrinks below its starting height.
			float targetHeight = Mathf.Max(preferredHeight, baseInputHeight);

			inputFieldRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, targetHeight);

			// E.g. base input 60 and target 90 give a delta of 30, so the background also grows by
			// 30.
			float delta = targetHeight - baseInputHeight;
			float newBackgroundHeight = baseBackgroundHeight + delta;
			backgroundRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newBackgroundHeight);

			if (!caretRect)
			{
				// The caret is found by name once and then cached.
				textRect.parent.FindDeepChild("Caret").TryGetComponent(out caretRect);
			}

			// Zero offsets make the caret and the text area stretch to fill the resized field.
			caretRect.offsetMin = Vector2.zero;
			caretRect.offsetMax = Vector2.zero;
			textRect.offsetMin = Vector2.zero;
			textRect.offsetMax = Vector2.zero;

		}

		/// <summary>
		/// The send button starts hidden and the attachment picker visible, until text or a file is
		/// present.
		/// </summary>
		public void Display(User currentUser, Project project)
		{
			_currentUser = currentUser;
			_project = project;

			scroller.PrepareScroller();

			panelNoMessages.SetActive(false);

			uploadFilePanel.gameObject.SetActive(false);
			messageInputField.text = "";
			messageInputField.onValueChanged.AddListener(OnInputFieldValueChanged);
			// Keeps the Enter key's carriage return out of the text.
			messageInputField.onValidateInput = RemoveCarriageReturn;

			buttonSend.gameObject.SetActive(false);
			buttonSend.onClick.AddListener(OnButtonSendClicked);

			filePickerAttachment.gameObject.SetActive(true);
			filePickerAttachment.OnFileLoadedSuccessfully.AddListener(OnAttachmentPickerFileChanged);
			deleteFileButton.onClick.AddListener(OnDeleteClicked);

			GetAllMessages();

			onChatSystemLoaded.Invoke();
		}

		public void Hide()
		{
			uploadFilePanel.gameObject.SetActive(false);
			buttonSend.onClick.RemoveListener(OnButtonSendClicked);
			messageInputField.onValueChanged.RemoveListener(OnInputFieldValueChanged);
			messageInputField.onValidateInput = null;
			filePickerAttachment.OnFileLoadedSuccessfully.RemoveListener(OnAttachmentPickerFileChanged);
			deleteFileButton.onClick.RemoveListener(OnDeleteClicked);

			scroller.Clear();
			// Also stops a pending message fetch or file upload started from this component.
			StopAllCoroutines();

			_messageListener.StopListening();

			panelNoMessages.SetActive(false);
		}

		#region Get messages
		void GetAllMessages()
		{
			_messages.Clear();

			Message messageToGet = new();

			// Fetches only messages whose ProjectId matches the current project; no error callback
			// is given.
			StartCoroutine(messageToGet.GetAllWithTask<Message>(OnGetMessagesSuccess, null, new()
			{
				{ "ProjectId", _project.Id }
			}));
		}

		void OnGetMessagesSuccess(List<Message> foundMessages)
		{
			_messages = foundMessages;

			if (_messages.Count > 0)
			{
				User user = DesktopStateMachine.Instance.AuthManager.User;

				// Sorted oldest first, with timestamps resolved for the authenticated user from
				// AuthManager rather than _currentUser.
				_messages = _messages.OrderBy(x => x.GetTimestampDateTime(user)).ToList();
			}

			ShowMessages();

			// Subscribed only after the initial list is shown; each update is handed to
			// OnNewMessage.
			_messageListener.GetAndListenForIndividualUpdates<Message>(OnNewMessage, null, new()
			{
				{ "ProjectId", _project.Id }
			});

			onChatSystemLoaded.Invoke();
		}

		void ShowMessages()
		{
			panelNoMessages.SetActive(_messages.Count < 1);

			scroller.SetList(_messages, _project.Contributors, _currentUser);
		}
		#endregion

		#region Send message
		void OnNewMessage(Message message)
		{
			// The row is appended at the end without re-sorting.
			scroller.AddNewRow(message, _currentUser.Id);

			panelNoMessages.SetActive(false);
		}

		private void OnButtonSendClicked()
		{
			// A pending attachment is sent first; any typed text follows in OnFileMessageUploaded.
			if (uploadFilePanel.gameObject.activeInHierarchy)
			{
				SendAttachedFile();
				return;
			}

			SendMessage();
		}

		private void OnInputFieldValueChanged(string value)
		{
			// Whitespace-only text counts as empty, but the send button stays visible while an
			// attachment is pending.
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

		char RemoveCarriageReturn(string text, int charIndex, char addedChar)
		{
			if (addedChar == '\r')
			{
				// A '\0' from the validator drops the typed character.
				return '\0'; // Return null character to cancel adding
			}
			else
			{
				return addedChar; // Allow all other characters
			}
		}

		/// <summary>
		/// ShowSendButton and HideSendButton swap the send button and the picker, so these two
		/// never show both.
		/// </summary>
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

		void OnDeleteClicked()
		{
			// Only hides the panel; the picked file stays in the fields until the next pick
			// replaces it.
			uploadFilePanel.gameObject.SetActive(false);

			if (messageInputField.text.Trim() == "")
			{
				HideSendButton();
			}
		}

		void SendMessage()
		{
			// Sends the raw text, including surrounding whitespace, with no attachment id.
			Message message = new(messageInputField.text, MessageCategory.Text, _currentUser, null, _project.Id);
			message.AddOrUpdateDb(null, null, null, false);

			// Clearing the field fires onValueChanged, which hides the send button again.
			messageInputField.text = "";
		}
		#endregion

		#region Send attachment
		void OnAttachmentPickerFileChanged(string newName, byte[] file)
		{
			ShowSendButton();

			fileNameLabel.text = newName;

			uploadFilePanel.gameObject.SetActive(true);

			_lastGenericFile = new GenericFile(_currentUser.CompanyId, newName, file);
			_lastSharedFile = new SharedFile(_lastGenericFile, _currentUser.Id, string.Empty, _currentUser.CompanyId, _project.Id);
		}

		void SendAttachedFile()
		{
			// The storage manager is chosen by the platform flag, the same way
			// DownloadImageProgressBar chooses it.
			StorageManager storageManager = AppManager.instance.isDesktop
				? DesktopStateMachine.Instance.StorageManager
				: AppStateMachine.Instance.StorageManager;

			// Starts the chain: storage upload, then the shared-file record, then the message; no
			// failure callbacks are passed along it.
			StartCoroutine(storageManager.Upload(_lastGenericFile.File, _lastGenericFile.GetFirebaseStoragePath(),
				_lastSharedFile.GenericFile.FileDisplayName, OnFileUploadedToCloudStorageSuccess, null, null, true));
		} 

		void OnFileUploadedToCloudStorageSuccess()
		{
			AddSharedFileToDb();
		}

		void AddSharedFileToDb()
		{
			_lastSharedFile.AddOrUpdateDb(AddSharedFileToDbSuccessfull, null);
		}

		void AddSharedFileToDbSuccessfull()
		{
			AddMessageToDb();
		}

		void AddMessageToDb()
		{
			// Image or File is chosen from the extension via IsImage.
			MessageCategory category = IsImage(_lastSharedFile.GenericFile.FileExtension) ? MessageCategory.Image : MessageCategory.File;
			Message newMessage = new(_lastSharedFile.GenericFile.FileDisplayName, category, _currentUser, _lastSharedFile.Id, _project.Id);
			newMessage.AddOrUpdateDb(OnFileMessageUploaded, null, null, true);

			// The loading screen is cleared as soon as the message write starts, not when it
			// completes.
			AppManager.SetLoadingScreen(false);
		}

		void OnFileMessageUploaded()
		{
			uploadFilePanel.gameObject.SetActive(false);

			if (messageInputField.text.Trim() == "")
			{
				HideSendButton();
				return;
			}

			// Text typed alongside the file goes out as a separate message after the file message.
			SendMessage();
		}

		bool IsImage(string extension)
		{
			if (string.IsNullOrEmpty(extension)) return false;
			// Dots are removed and case is lowered, so ".JPG" becomes "jpg" and counts as an
			// image.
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
		#endregion
	}
}
