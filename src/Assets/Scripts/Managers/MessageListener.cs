/*
 * Keeps, in a lazily created singleton, the set of unread message ids for the signed-in mobile
 * user and reports its size on every change. StartListenMessageChanges resets everything, reports
 * 0, then subscribes to per-message updates for messages whose ReceiverId is that user. Each
 * update adds or removes the id, and StopListenMessageChanges ends the subscription and clears the
 * set.
 */
using System;
using System.Collections.Generic;

namespace App
{
    // Counts the signed-in user's unread messages (sent to them and not yet in Viewers) for the bottom bars.
    public class MessageListener
    {
        #region Variables

        private static MessageListener _instance;
        /// <summary>
        /// A plain C# singleton, created on first access and never replaced.
        /// </summary>
        public static MessageListener Instance => _instance ??= new MessageListener();

        /// <summary>
        /// A set, so repeated updates for the same message count once.
        /// </summary>
        private readonly HashSet<string> _unreadMessageIds = new HashSet<string>();
        private Message _listener;
        private Action<int> _onUnreadCountChanged;
        private string _userId;

        #endregion

        #region Core

        public void StartListenMessageChanges(Action<int> onUnreadCountChanged)
        {
            // Any earlier subscription and its count are dropped before the new one starts.
            StopListenMessageChanges();

            _onUnreadCountChanged = onUnreadCountChanged;
            _userId = AppStateMachine.Instance.AuthManager.User?.Id;
            // The callback first receives 0, even when no user is signed in.
            _onUnreadCountChanged?.Invoke(0);
            if (_userId == null) return; // nobody signed in yet (the register screen's Terms of use): nothing to count

            _listener = new Message();
            _listener.GetAndListenForIndividualUpdates<Message>(OnMessageChanged, OnMessageRemoved,
                new Dictionary<string, string> { { "ReceiverId", _userId } });
        }

        public void StopListenMessageChanges()
        {
            _listener?.StopListening();
            _listener = null;
            _onUnreadCountChanged = null;
            _unreadMessageIds.Clear();
        }

        private void OnMessageChanged(Message message)
        {
            // Example: message A arrives unviewed and the count is 1; A arrives again unviewed and
            // the count stays 1; A arrives with this user in Viewers and the count drops to 0.
            if (message.Viewers != null && message.Viewers.Contains(_userId))
                _unreadMessageIds.Remove(message.Id);
            else
                _unreadMessageIds.Add(message.Id);

            _onUnreadCountChanged?.Invoke(_unreadMessageIds.Count);
        }

        private void OnMessageRemoved(Message message)
        {
            // A deleted message leaves the count whether or not it was read.
            _unreadMessageIds.Remove(message.Id);
            _onUnreadCountChanged?.Invoke(_unreadMessageIds.Count);
        }

        #endregion
    }
}
