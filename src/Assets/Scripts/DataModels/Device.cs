/*
 * Firestore model for a user's device, holding its token, model name, app version and last update
 * time. Unlike the other models here, it derives from FirestoreCollection.
 */
using System;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class Device : FirestoreCollection
    {
        [FirestoreProperty]
        public string UserId { get; set; }

        [FirestoreProperty]
        public string Token { get; set; }

        [FirestoreProperty]
        public string DeviceModel { get; set; }

        [FirestoreProperty]
        public string AppVersion { get; set; }

        [FirestoreProperty]
        public DateTime LastUpdated { get; set; }

        // Parameterless constructor required by Firestore
        public Device()
        {

        }
    }
}
