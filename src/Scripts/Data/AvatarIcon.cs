/*
 * Avatar thumbnail file. The constructor fills the storage fields from a name and bytes. The path
 * methods place it under the company's Avatars and Thumbnail folders. DeepCopy clones its Id,
 * company and names.
 */
using System;
using System.IO;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class AvatarIcon : FirestoreDataModelStorage
    {
        public AvatarIcon()
        {
        }

        public AvatarIcon(string fileName, string companyId, byte[] file)
        {
            Id = Guid.NewGuid().ToString().Replace("-", "");
            CompanyId = companyId;
            FileName = fileName;
            FileDisplayName = fileName;
            File = file;
            Timestamp = DateTime.UtcNow;
        }

        public override string GetFirebaseStoragePath()
        {
            // The path is built from CompanyId and FileName only. Two avatars with the same name
            // in one company therefore share a storage path.
            return $"{CompanyId}/Avatars//Thumbnail/{FileName}";
        }

        public override string GetLocalStoragePath()
        {
            return CacheManager.GetSafeCachePath(CompanyId, Path.Combine("Avatars", "Thumbnail"), Id, FileDisplayName);
        }

        public AvatarIcon DeepCopy()
        {
            // The parameterless constructor makes a new Id, which the initializer replaces with
            // this one.
            return new AvatarIcon
            {
                Id = Id,
                CompanyId = CompanyId,
                FileName = FileName,
                FileDisplayName = FileDisplayName,
            };
        }
    }
}
