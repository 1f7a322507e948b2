/*
 * A company's arbitrary file, kept under its own Id folder within GenericFiles.
 */
using System;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class GenericFile : FirestoreDataModelStorage
    {
        public GenericFile()
        {
        }

        public GenericFile(string companyId, string fileName, byte[] file)
        {
            Id = Guid.NewGuid().ToString().Replace("-", "");
            FileName = fileName;
            FileDisplayName = fileName;
            CompanyId = companyId;
            File = file;
            // This FieldValue sentinel is neither Timestamp nor DateTime. Until it is replaced by
            // a real value, GetTimestampDateTime returns the current time.
            Timestamp = FieldValue.ServerTimestamp;
        }

        public override string GetFirebaseStoragePath()
        {
            // Including Id in the path keeps files with equal names apart.
            return $"{CompanyId}/GenericFiles/{Id}/{FileName}";
        }
        
        public override string GetLocalStoragePath()
        {
            return CacheManager.GetSafeCachePath(CompanyId, "GenericFiles", Id, FileDisplayName);
        }
    }
}
