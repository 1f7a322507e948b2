/*
 * Firestore data model for a chat message that the Firestore SDK maps to and from documents
 * through its attributes. Three constructors build new messages with a fresh identifier, while the
 * other two serve deserialization or wrap an existing id. Sender names, text, category and shared
 * file are persisted; the sender's full name is computed on read.
 */
using System;
using System.Collections.Generic;
using Firebase.Firestore;


namespace App
{
    [FirestoreData]
    public class Message : FirestoreCollection
    {
        public Message()
        {
            // keep for Deserialize during firestore model conversion
        }
        
        /// <summary>
        /// Only Id is set here, so the other strings stay null and Viewers stays an empty list.
        /// </summary>
        public Message(string id): base(id) {
            this.Id = id;
        }
        
        /// <summary>
        /// ProjectId is not assigned here and stays null.
        /// </summary>
        public Message(string text, string senderId, string receiverId, MessageCategory type, string sharedFileId, string senderFirstName, string senderLastName, string companyId) {
            // Removing the dashes from a Guid string leaves 32 hex characters.
            this.Id = Guid.NewGuid().ToString().Replace("-", "");
            this.Text = text;
            this.SenderId = senderId;
            this.ReceiverId = receiverId;
            this.SharedFileId = sharedFileId;
            this.Category = type;
            this.SenderFirstName = senderFirstName;
            this.SenderLastName = senderLastName;
            this.CompanyId = companyId;
            
            // The sender counts as the first viewer, so Viewers starts with exactly one entry.
            this.Viewers.Add(senderId);
        }
        
        /// <summary>
        /// user is dereferenced directly, so it must not be null; ReceiverId is set to an empty
        /// string rather than left null.
        /// </summary>
        public Message(string text, MessageCategory type, User user, string sharedFileId, string projectId) {
            this.Id = Guid.NewGuid().ToString().Replace("-", "");
            this.Text = text;
            this.SenderId = user.Id;
            this.ProjectId = projectId;
            this.SharedFileId = sharedFileId;
            this.Category = type;
            this.SenderFirstName = user.FirstName;
            this.SenderLastName = user.LastName;
            this.CompanyId = user.CompanyId;
            this.ReceiverId = String.Empty;
            
            this.Viewers.Add(user.Id);
        }
        
        /// <summary>
        /// There is no sender, so sender fields become empty strings and Viewers stays empty.
        /// </summary>
        public Message(string text, MessageCategory type, string companyId, string projectId) {
            this.Id = Guid.NewGuid().ToString().Replace("-", "");
            this.Text = text;
            this.Category = type;
            this.ProjectId = projectId;
            this.CompanyId = companyId;
            this.SenderFirstName = String.Empty;
            this.SenderLastName = String.Empty;
            this.SharedFileId = String.Empty;
            this.SenderId = String.Empty;
            this.ReceiverId = String.Empty;
        }
        
        #region Proporties
        
        [FirestoreProperty]
        public List<string> Viewers { get; set; } = new List<string>();

        [FirestoreProperty]
        public string CompanyId { get; set; }

        [FirestoreProperty]
        public string ProjectId { get; set; }

        [FirestoreProperty]
        public string SenderId { get; set; }

        [FirestoreProperty]
        public string ReceiverId { get; set; }

        [FirestoreProperty]
        public string SenderFirstName { get; set; }

        [FirestoreProperty]
        public string SenderLastName { get; set; }

        /// <summary>
        /// This has no FirestoreProperty attribute, so it is never stored. For example, "Ann" and
        /// "Lee" give "Ann Lee", and a message from the sender-less constructor gives a single
        /// space.
        /// </summary>
        public string SenderFullName
        {
            get { return this.SenderFirstName + " " + this.SenderLastName; }
        }
        
        [FirestoreProperty]
        public string Text { get; set; }
        
        /// <summary>
        /// The converter stores the category by its enum member name rather than its number.
        /// </summary>
        [FirestoreProperty(ConverterType = typeof(FirestoreEnumNameConverter<MessageCategory>))]
        public MessageCategory Category { get; set; }
        
        [FirestoreProperty]
        public string SharedFileId { get; set; }
        
        #endregion
    }
}
