/*
 * Shows one conversation row: the partner's name or the project name, a one-line preview of the
 * message and its local timestamp. Name and preview use bold fonts when the current user has not
 * viewed the message. Only salespeople see role tags, which mark a partner as a teammate or a
 * client, while project rows get a project tag. Tapping the row switches the desktop or mobile
 * state machine to the matching chat state, keyed by project id or partner id.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using System;
using EnhancedUI.EnhancedScroller;
using System.Linq;
using System.Text.RegularExpressions;
using Desktop;

namespace App
{
    /// <summary>
    /// This is our scroller's cell view. It has SetData that can be used to pass some
    /// data model to the cell view so that it can be displayed by the cell view.
    /// </summary>
    public class ConversationCellView : EnhancedScrollerCellView
    {
        /// <summary>
        /// Preview length limits in characters; longer texts are cut and get "..." appended.
        /// </summary>
        private static readonly int MessageMobileLength = 30;
        private static readonly int MessageDesktopLength = 150;
        
        public TMP_Text Name;
        public TMP_Text Message;
        public TMP_Text MessageCount;
        public TMP_Text Timestamp;
        public Button ChatBtn;
        public GameObject ClientPanel;
        public GameObject TeamPanel;
        public GameObject ProjectPanel;

        public TMP_FontAsset BoldFontAsset;
        public TMP_FontAsset RegularFontAsset;
        
        private ConversationData _conversationData;
        
        public void SetData(ConversationData conversationData)
        {
            _conversationData = conversationData;
            
            // A row without a chat partner is treated as a project row and must have a Project.
            Name.text = conversationData.ChatPartner == null ? conversationData.Project.Name : conversationData.ChatPartner.FullNameOrEmail;

            // Every tag is hidden first because views are reused; only the tags that fit this row
            // are then turned back on.
            if (TeamPanel)
            {
                TeamPanel.SetActive(false);
            }
            if (ClientPanel)
            {
                ClientPanel.SetActive(false);
            }
            if (ProjectPanel)
            {
                ProjectPanel.SetActive(false);
            }
            
            if (_conversationData.ChatPartner != null && GetUser().UserType == User.UserTypes.Salesperson)
            {
                if (TeamPanel)
                {
                    TeamPanel.SetActive(_conversationData.ChatPartner.UserType == User.UserTypes.Salesperson);
                }
                if (ClientPanel)
                {
                    ClientPanel.SetActive(_conversationData.ChatPartner.UserType == User.UserTypes.Customer);   
                }
            }

            if (_conversationData.Project != null && ProjectPanel)
            {
                ProjectPanel.SetActive(true);
            }

            if (conversationData.Message == null)
            {
                Message.text = "No messages...";
                Timestamp.text = "";
                return;
            }

            var msgLength = AppManager.instance.isDesktop ? MessageDesktopLength : MessageMobileLength;
            // Collapses each run of line breaks, with the whitespace around it, into one space:
            // "Hi\n\n  there" becomes "Hi there".
            var text = Regex.Replace(conversationData.Message.Text, @"\s*[\r\n]+\s*", " ").Trim();
            // With the mobile limit of 30, a 45-character text shows its first 30 characters
            // followed by "...".
            Message.text = text.Length < msgLength ? text : text.Substring(0, msgLength) + "...";
            
            var user = GetUser();
            var time = conversationData.Message.GetTimestampDateTime(user);
            Timestamp.text = DateTimeUtility.GetMessageTimestamp_UTCtoLocalTime(time, user);

            // A row is unread when the current user's id is not in Viewers; unread rows use the
            // bold font for both name and preview.
            var font = conversationData.Message.Viewers.Contains(user.Id) ? RegularFontAsset : BoldFontAsset;
            Message.font = font;
            Name.font = font;
        }

        private void OnEnable()
        {
            ChatBtn.onClick.AddListener(OnClick);
        }

        private void OnDisable()
        {
            ChatBtn.onClick.RemoveListener(OnClick);
        }

        private void OnClick()
        {
            if (AppManager.instance.isDesktop)
            {
                DesktopHandler();
            }
            else
            {
                MobileHandler();
            }
        }

        public void StartLiveUpdate()
        {
        }
        
        public void StopLiveUpdate()
        {
        }
        
        public void OnLiveUpdate(Message message)
        {
        }
        
        public void WillRecycle()
        {
        }
        
        private User GetUser()
        {
            return AppManager.instance.isDesktop ? DesktopStateMachine.Instance.AuthManager.User : AppStateMachine.Instance.AuthManager.User;
        }
        
        private void DesktopHandler()
        {
            var sm = DesktopStateMachine.Instance;

            if (_conversationData.Project != null)
            {
                // Desktop opens the group chat for a project row and otherwise the salesperson
                // chat with the partner, whatever the user's type.
                sm.ChangeState(sm.projectGroupChatState, _conversationData.Project.Id);
            }
            else
            {
                sm.ChangeState(sm.salespersonChatState, _conversationData.ChatPartner.Id);
            }
        }
        
        private void MobileHandler()
        {
            var sm = AppStateMachine.Instance;
            
            if (_conversationData.Project != null)
            {
                sm.ChangeState(sm.projectGroupChatState, _conversationData.Project.Id);
            }
            else
            {
                // On mobile a salesperson opens the chat with this partner, while any other user
                // type opens the customer chat state with no id.
                if (GetUser().UserType == User.UserTypes.Salesperson)
                {
                    sm.ChangeState(sm.salespersonChatState, _conversationData.ChatPartner.Id);
                }
                else
                {
                    sm.ChangeState(sm.customerChatState);
                }
            }
        }
    }
}
