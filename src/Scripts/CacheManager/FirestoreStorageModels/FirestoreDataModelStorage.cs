/*
 * Base for models that pair a Firestore document with a file. The document holds the company and
 * the file names. File holds the raw bytes and is not a Firestore property. Subclasses override
 * the two path methods, which return empty strings here.
 */
using System.IO;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class FirestoreDataModelStorage : FirestoreDataModel
    {
        [FirestoreProperty]
        public string CompanyId { get; set; }
        [FirestoreProperty]
        public string FileName { get; set; }
        [FirestoreProperty]
        public string FileDisplayName { get; set; }
        /// <summary>
        /// Includes the dot, so "a.png" gives ".png"; a null or empty FileName gives null.
        /// </summary>
        public string FileExtension => string.IsNullOrEmpty(FileName) ? null : Path.GetExtension(FileName);
        /// <summary>
        /// Checks only for null, so an empty FileDisplayName yields an empty string.
        /// </summary>
        public string FileDisplayNameWithoutExtension => FileDisplayName==null ? null : Path.GetFileNameWithoutExtension(FileDisplayName);
        public byte[] File { get; set; }

        public FirestoreDataModelStorage()
        {
        }

        public FirestoreDataModelStorage(string id)
        {
            Id = id;
        }

        public virtual string GetFirebaseStoragePath()
        {
            return "";
        }

        public virtual string GetLocalStoragePath()
        {
            return "";
        }
    }
}
