/*
 * Lets the user remove a shared file from a chat, either from the message only or everywhere. Open
 * stores the chat data and an optional callback, then shows the canvas. The buttons wired in Start
 * lead to Close, DeleteMessage or DeleteFromSharedFiles. Deleting everywhere archives and saves
 * the shared file first, then continues into DeleteMessage, which turns the message into plain
 * text and saves it.
 */
using System;
using System.Collections.Generic;
using Desktop;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class DeleteChatShareFilePopup : MonoBehaviour
    {
        [SerializeField] private Canvas canvas;
        
        [Space]
        [Header("Labels")]
        [SerializeField] private TextMeshProUGUI titleLabel;
        
        [Space]
        [Header("Buttons")]
        [SerializeField] private Button cancelButtons;
        [SerializeField] private Button deleteInChatButton;
        [SerializeField] private Button deleteEverywhereButton;
        
        [Space]
        [Header("CheckOnOutsideClick")]
        [SerializeField] private CheckOnOutsideClick outSideClickChecker;

        /// <summary>
        /// Set by Open and nulled by Close, so the delete handlers depend on the popup being open.
        /// </summary>
        private ChatData _chatData;
        private Action<Message> _onMessageUpdated;
        
        private void Start()
        {
            cancelButtons.onClick.AddListener(Close);
            deleteInChatButton.onClick.AddListener(DeleteMessage);
            deleteEverywhereButton.onClick.AddListener(DeleteFromSharedFiles);
        }
        
        public void Open(ChatData chatData, Action<Message> onMessageChanged = null)
        {
            canvas.enabled = true;
            _chatData = chatData;
            _onMessageUpdated = onMessageChanged;
            titleLabel.text = "Delete " + _chatData.SharedFile.GenericFile.FileDisplayName;

            if (outSideClickChecker)
            {
                // Close removes this listener again, which keeps repeated opens from stacking
                // handlers.
                outSideClickChecker.AddListener(Close);
            }
        }

        private void Close()
        {
            _chatData = null;
            _onMessageUpdated = null;
            canvas.enabled = false;

            if (outSideClickChecker)
            {
                outSideClickChecker.RemoveListener(Close);
            }
            
            // Hides the loading screen on every close, whether the delete succeeded, failed or was
            // cancelled.
            AppManager.SetLoadingScreen(false);
        }

        private void DeleteFromSharedFiles()
        {
            // With no shared file there is nothing to archive, so only the message is changed.
            if (_chatData.SharedFile == null)
            {
                DeleteMessage();
                return;
            }
            
            _chatData.SharedFile.IsArchived = true;

            // DeleteMessage is the success callback, so the message changes only after the archive
            // flag is saved.
            _chatData.SharedFile.AddOrUpdateDb
            (
                DeleteMessage,
                null,
                null,
                true,
                fireForAll:false
            );
        }
        
        private void DeleteMessage()
        {
            if (_chatData.message == null)
            {
                Close();
                return;
            }

            // The message becomes a text placeholder; only these three fields are sent, with
            // Category as its enum name.
            _chatData.message.SharedFileId = string.Empty;
            _chatData.message.Category = MessageCategory.Text;
            _chatData.message.Text = "Message deleted";

            var properties = new Dictionary<string, object>
            {
                { nameof(Message.SharedFileId), _chatData.message.SharedFileId },
                { nameof(Message.Category), _chatData.message.Category.ToString()},
                { nameof(Message.Text), _chatData.message.Text}
            };
            
            _chatData.message.UpdatePropertiesFromDb(properties, OnMessageDeleted, error =>
            {
                Close();
            });
        }

        private void OnMessageDeleted()
        {
            Debug.Log("Invoked by chat file delete. Message id: " + _chatData.message.Id);
            // This must run before Close, because Close nulls _chatData and the callback.
            _onMessageUpdated?.Invoke(_chatData.message);
            Close();
        }
    }
}
