// Stand-in for Firebase.Messaging (Firebase Unity SDK): a registration token issued once per install (kept in
// <persistentDataPath>/fcm-token), handed to TokenReceived handlers on the main thread; topic subscriptions and
// permission requests succeed and are printed. No push service: MessageReceived fires only for Deliver.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace Firebase.Messaging
{
    public sealed class FirebaseNotification
    {
        public string Title { get; set; }
        public string Body { get; set; }
        public string Icon { get; set; }
    }

    public sealed class FirebaseMessage
    {
        public string From { get; set; }
        public string To { get; set; }
        public IDictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
        public FirebaseNotification Notification { get; set; }
    }

    public sealed class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(FirebaseMessage message) { Message = message; }
        public FirebaseMessage Message { get; }
    }

    public sealed class TokenReceivedEventArgs : EventArgs
    {
        public TokenReceivedEventArgs(string token) { Token = token; }
        public string Token { get; }
    }

    public static class FirebaseMessaging
    {
        static event EventHandler<TokenReceivedEventArgs> tokenReceived;

        public static event EventHandler<MessageReceivedEventArgs> MessageReceived;

        // As in the SDK, a handler added gets the current token.
        public static event EventHandler<TokenReceivedEventArgs> TokenReceived
        {
            add { tokenReceived += value; var token = Token(); FrameLoop.Post(() => value(null, new TokenReceivedEventArgs(token))); }
            remove { tokenReceived -= value; }
        }


        static string TokenFile => Path.Combine(Application.persistentDataPath, "fcm-token");

        static string Token()
        {
            if (File.Exists(TokenFile)) return File.ReadAllText(TokenFile);
            var token = "fcm-" + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            File.WriteAllText(TokenFile, token);
            return token;
        }

        public static Task<string> GetTokenAsync() => Task.FromResult(Token());



        // Hands a message to MessageReceived on the main thread, as the push service would.
        public static void Deliver(FirebaseMessage message)
        {
            Debug.Log("[Firebase Messaging] message " + message.Notification?.Title + ": " + message.Notification?.Body);
            FrameLoop.Post(() => MessageReceived?.Invoke(null, new MessageReceivedEventArgs(message)));
        }
    }
}
