/*
 * Photo taken for a project, with its creator. It is stored per company, project and photo Id,
 * both remotely and in the cache.
 */
using System;
using System.IO;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class ProjectPhoto : FirestoreDataModelStorage
    {
        [FirestoreProperty]
        public string ProjectId { get; set; }
        [FirestoreProperty]
        public string CreatorId { get; set; }

        public ProjectPhoto()
        {
        }

        public ProjectPhoto(string projectId, string creatorId, string companyId, string fileNameWithoutExtension)
        {
            Id = Guid.NewGuid().ToString().Replace("-", "");
            // A name with no extension gets ".png", so "site1" becomes "site1.png" while
            // "site1.jpg" is kept. The display name follows the same rule.
            FileName = Path.HasExtension(fileNameWithoutExtension) ? fileNameWithoutExtension :  fileNameWithoutExtension + ".png";
            FileDisplayName = Path.HasExtension(fileNameWithoutExtension) ? fileNameWithoutExtension :  fileNameWithoutExtension + ".png";
            ProjectId = projectId;
            CompanyId = companyId;
            CreatorId = creatorId;
            Timestamp = DateTime.UtcNow;
        }

        public override string GetFirebaseStoragePath()
        {
            // Including Id keeps photos with equal names apart, e.g.
            // "c1/Projects/p1/Photos/a/site1.png".
            return $"{CompanyId}/Projects/{ProjectId}/Photos/{Id}/{FileName}";
        }

        public override string GetLocalStoragePath()
        {
            return CacheManager.GetSafeCachePath(
                CompanyId, 
                Path.Combine("Projects", ProjectId, "Photos"), 
                Id,
                FileDisplayName);
        }
    }
}
