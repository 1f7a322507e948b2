/*
 * Firestore model for one participant in a call, storing Agora identifiers, join and leave times,
 * and a recording flag.
 */
using System;
using System.Collections.Generic;
using Firebase.Firestore;

namespace App
{
    /// <summary>
    /// Firestore data model for participants in a Call
    /// </summary>
    [FirestoreData]
    public class CallParticipant : FirestoreDataModel
    {
        [FirestoreProperty]
        public uint AgoraUid { get; set; }

        [FirestoreProperty]
        public List<uint> AgoraUids { get; set; }

        [FirestoreProperty]
        public DateTime JoinedAt { get; set; }

        [FirestoreProperty]
        public bool HasLeft { get; set; }

        [FirestoreProperty]
        public DateTime LeftAt { get; set; }

        [FirestoreProperty]
        public bool AllowsRecording { get; set; }

        // Parameterless constructor required by Firestore
        public CallParticipant()
        {

        }

        /// <summary>
        /// LeftAt keeps its default DateTime and AgoraUids stays null until they are set elsewhere.
        /// </summary>
        public CallParticipant(uint agoraUid, DateTime joinedAt)
        {
            AgoraUid = agoraUid;
            JoinedAt = joinedAt;
            HasLeft = false;
        }
    }
}
