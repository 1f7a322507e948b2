/*
 * Describes a product's model file as a Firestore document, tying it to a company and product and
 * deriving where its bytes live remotely and in the local cache. The constructors fill the
 * inherited Id, file names and timestamp, and DeepCopy returns a separate instance carrying the
 * same values.
 */
using System;
using System.IO;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class ProductModel : FirestoreDataModelStorage
    {
        [FirestoreProperty]
        public string ProductId { get; set; }
        
        [FirestoreProperty]
        public string ModelName { get; set; }

        [FirestoreProperty]
        public ProductIcon Icon { get; set; }

        /// <summary>
        /// Parameterless constructor lets Firestore build instances during deserialization.
        /// </summary>
        public ProductModel()
        {
        }

        public ProductModel(string fileName, string companyId, string productId, byte[] file)
        {
            // A Guid without dashes gives a 32-character hex id, which is also passed when
            // building the cache path.
            Id = Guid.NewGuid().ToString().Replace("-", "");
            FileName = fileName;
            FileDisplayName = fileName;
            CompanyId = companyId;
            ProductId = productId;
            File = file;
            Timestamp = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Creates a record with no file yet, so the file names, bytes and icon stay null until
        /// they are set.
        /// </summary>
        public ProductModel(string companyId, string productId)
        {
            Id = Guid.NewGuid().ToString().Replace("-", "");
            FileName = null;
            FileDisplayName = null;
            CompanyId = companyId;
            ProductId = productId;
            File = null;
            Icon = null;
            Timestamp = DateTime.UtcNow;
        }
        
        public override string GetFirebaseStoragePath()
        {
            // The remote path uses FileName; for example, company c1, product p1 and file a.glb
            // give c1/Products/p1/Models/a.glb.
            return $"{CompanyId}/Products/{ProductId}/Models/{FileName}";
        }

        public override string GetLocalStoragePath()
        {
            // Unlike the remote path, the cache path is built from the Id and FileDisplayName
            // rather than FileName.
            return CacheManager.GetSafeCachePath(
                CompanyId,
                Path.Combine("Products", ProductId, "Models"),
                Id,
                FileDisplayName);        
        }

        public ProductModel DeepCopy()
        {
            return new ProductModel
            {
                Id = Id,
                ModelName = ModelName,
                CompanyId = CompanyId,
                ProductId = ProductId,
                FileName = FileName,
                FileDisplayName = FileDisplayName,
                Icon = Icon,
                File = File,
                Timestamp = Timestamp,
            };
        }
    }
}
