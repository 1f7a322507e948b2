/*
 * Thumbnail file for one product measurement. ProductId places the file under its product in both
 * storage locations. DeepCopy clones its identity and names.
 */
using System;
using System.IO;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class MeasurementIcon : FirestoreDataModelStorage
    {
        [FirestoreProperty]
        public string ProductId { get; set; }
        
        public MeasurementIcon()
        {
        }

        public MeasurementIcon(string fileName, string companyId, string productId, byte[] file)
        {
            Id = Guid.NewGuid().ToString().Replace("-", "");
            CompanyId = companyId;
            ProductId = productId;
            FileName = fileName;
            FileDisplayName = fileName;
            File = file;
            Timestamp = DateTime.UtcNow;
        }
        
        public override string GetFirebaseStoragePath()
        {
            // For company "c1", product "p1", Id "a" and file "i.png", this gives
            // "c1/Products/p1/Measurements/a/Thumbnail/i.png".
            return $"{CompanyId}/Products/{ProductId}/Measurements/{Id}/Thumbnail/{FileName}";
        }

        public override string GetLocalStoragePath()
        {
            // The local subfolder leaves out Id, which is passed separately along with the display
            // name.
            return CacheManager.GetSafeCachePath(
                CompanyId,
                Path.Combine("Products", ProductId, "Measurements", "Thumbnail"),
                Id,
                FileDisplayName);
        }

        public MeasurementIcon DeepCopy()
        {
            // The copy's fresh Id is overwritten by this one, and ProductId is carried over.
            return new MeasurementIcon
            {
                Id = Id,
                CompanyId = CompanyId,
                ProductId = ProductId,
                FileName = FileName,
                FileDisplayName = FileDisplayName,
            };
        }
    }
}
