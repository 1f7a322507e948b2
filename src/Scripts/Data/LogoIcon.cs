/*
 * Company logo thumbnail file. The constructor fills it from a name and bytes. The path methods
 * put it under Logo and Thumbnail for the company. DeepCopy clones its Id, company and names.
 */
using System;
using System.IO;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class LogoIcon : FirestoreDataModelStorage
    {
        public LogoIcon()
        {
        }

        /// <summary>
        /// Gives the logo a new 32-character Id and stamps it with the current UTC time.
        /// </summary>
        public LogoIcon(string fileName, string companyId, byte[] file)
        {
            Id = Guid.NewGuid().ToString().Replace("-", "");
            CompanyId = companyId;
            FileName = fileName;
            FileDisplayName = fileName;
            File = file;
            Timestamp = DateTime.UtcNow;
        }

        [FirestoreProperty]
        public new string CompanyId { get; set; }
        
        public override string GetFirebaseStoragePath()
        {
            // Built from CompanyId and FileName only, so a second logo with the same name maps to
            // the same storage path.
            return $"{CompanyId}/Logo//Thumbnail/{FileName}";
        }

        public override string GetLocalStoragePath()
        {
            return CacheManager.GetSafeCachePath(CompanyId, Path.Combine("Logo", "Thumbnail"), Id, FileDisplayName);
        }

        public LogoIcon DeepCopy()
        {
            // The copy's fresh Id is replaced by this one.
            return new LogoIcon
            {
                Id = Id,
                CompanyId = CompanyId,
                FileName = FileName,
                FileDisplayName = FileDisplayName,
            };
        }
    }
}
