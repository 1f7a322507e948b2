/*
 * Thumbnail file for a product, placed under its ProductId in Firebase Storage and in the local
 * cache. DeepCopy clones its Id and names.
 */
using System;
using System.IO;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class ProductIcon : FirestoreDataModelStorage
    {
        [FirestoreProperty]
        public string ProductId { get; set; }
        
        public ProductIcon()
        {
        }

        /// <summary>
        /// Gives the icon a new Id and stamps it with the current UTC time.
        /// </summary>
        public ProductIcon(string fileName, string companyId, string productId, byte[] file)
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
            // Without an Id folder, two icons of one product with the same FileName share this
            // path. With company "c1", product "p1" and "t.png", it is
            // "c1/Products/p1/Thumbnail/t.png".
            return $"{CompanyId}/Products/{ProductId}/Thumbnail/{FileName}";
        }

        public override string GetLocalStoragePath()
        {
            return CacheManager.GetSafeCachePath(
                CompanyId,
                Path.Combine("Products", ProductId, "Thumbnail"),
                Id,
                FileDisplayName);        
        }

        public ProductIcon DeepCopy()
        {
            // The copy keeps this Id and ProductId.
            return new ProductIcon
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
