/*
 * Describes, as a Firestore document, one file shared from an owner to a collaborator inside a
 * company and optionally a project, together with its BoldSign signing state. The file constructor
 * builds a new share with a fresh id, while the other two constructors serve loading and lookup by
 * id.
 */
using System;
using System.Collections.Generic;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class SharedFile : FirestoreCollection
    {
        public enum BoldSignStatus
        {
            None,          // 0
            InProgress,    // 1
            Completed,     // 2
            Declined,      // 3
            Expired,       // 4
            Revoked,       // 5
            Draft,         // 6
            Scheduled,     // 7
        }

        public const string SignerPending = "Pending";
        public const string SignerCompleted = "Completed";
        public const string SignerDeclined = "Declined";

        [FirestoreProperty]
        public Dictionary<string, string> Signers { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Firestore needs a parameterless constructor to deserialize documents.
        /// </summary>
        public SharedFile() { }

        public SharedFile(string id) : base(id)
        {
            Id = id;
        }

        public SharedFile(GenericFile file, string ownerId, string collaboratorId, string companyId, string projectId = null)
        {
            // A GUID without dashes gives a 32-character hex id.
            Id = Guid.NewGuid().ToString().Replace("-", "");
            OwnerId = ownerId;
            CollaboratorId = collaboratorId;
            GenericFile = file;
            CompanyId = companyId;
            // ProjectId stays null when no project is given.
            ProjectId = projectId;
        }

        [FirestoreProperty]
        public string CompanyId { get; set; }

        [FirestoreProperty]
        public string OwnerId { get; set; }

        [FirestoreProperty]
        public string CollaboratorId { get; set; }

        [FirestoreProperty]
        public string ProjectId { get; set; }

        [FirestoreProperty]
        public GenericFile GenericFile { get; set; }


        [FirestoreProperty(ConverterType = typeof(FirestoreEnumNameConverter<BoldSignStatus>))]
        public BoldSignStatus Status { get; set; }

        [FirestoreProperty]
        public string BoldSignDocumentId { get; set; }

        [FirestoreProperty]
        public string SignedSharedFileId { get; set; }

        [FirestoreProperty]
        public string SignatureRequesterEmail { get; set; }
    }
}
