/*
 * Product maps a Firestore document describing a product: its permission flags, the measurements
 * it requires, its 3D models and its icon. DeepCopy builds an independent clone by calling
 * DeepCopy on each nested measurement, model and icon. DownloadMeasurementIconsAsync starts one
 * StorageManager download per measurement that has an icon and loads each finished file's bytes
 * into that icon's File. When a file is missing, unreadable or fails to download, File gets the
 * encoded default icon or null. DownloadMeasurementIcons is a callback-style wrapper around the
 * async method.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Firebase.Firestore;
using Newtonsoft.Json;
using UnityEngine;
using System.IO;
using Aldalix;

namespace App

{
    [FirestoreData]
    public class Product : FirestoreCollection
    {
        public Product()
        {
        }
        
        /// <summary>
        /// The id is passed to the base constructor and also assigned to Id directly.
        /// </summary>
        public Product(string id): base(id) {
            this.Id = id;
        }
        
        [FirestoreProperty]
        public bool ExtraMeasurementsAllowed { get; set; } = true;

        [FirestoreProperty]
        public bool PhotosAllowed { get; set; } = true;

        [FirestoreProperty]
        public List<ProductMeasurement> RequiredMeasurements { get; set; } = new List<ProductMeasurement>();

        [FirestoreProperty]
        public List<ProductModel> Models { get; set; } = new List<ProductModel>();

        [FirestoreProperty]
        public string Name { get; set; }
        
        [FirestoreProperty]
        public string CompanyId { get; set; }
        
        [FirestoreProperty]
        public bool ConfigurationRequired { get; set; }
        
        /// <summary>
        /// The enum goes through FirestoreEnumNameConverter instead of the default property
        /// mapping.
        /// </summary>
        [FirestoreProperty(ConverterType = typeof(FirestoreEnumNameConverter<ProductVisualizationOptions>))]
        public ProductVisualizationOptions VisualizationOption { get; set; }
        
        [FirestoreProperty]
        public ProductModel Model {get; set;}

        [FirestoreProperty]
        public ProductIcon Icon {get; set;}

        public Product DeepCopy()
        {
            // Both RequiredMeasurements and Models must be non-null, because ConvertAll and the
            // foreach below dereference them; the property initializers give empty lists.
            var newProduct = new Product();
            newProduct.Id = this.Id;
            newProduct.Name = this.Name;
            newProduct.CompanyId = this.CompanyId;
            newProduct.ExtraMeasurementsAllowed = this.ExtraMeasurementsAllowed;
            newProduct.PhotosAllowed = this.PhotosAllowed;
            newProduct.VisualizationOption = this.VisualizationOption;
            newProduct.ConfigurationRequired = this.ConfigurationRequired;
            // Each element is copied through its own DeepCopy, so edits to the clone's
            // measurements do not touch the original objects.
            newProduct.RequiredMeasurements = this.RequiredMeasurements.ConvertAll(measurement => measurement.DeepCopy());
            // Deep copy the models if needed
            newProduct.Model = this.Model != null ? this.Model.DeepCopy() : null;
            // A null Model or Icon stays null in the copy.
            newProduct.Icon = this.Icon != null ? this.Icon.DeepCopy() : null;
            var newModles = new List<ProductModel>();
            foreach(var model in this.Models)
            {
                newModles.Add(model.DeepCopy());
            }
            newProduct.Models = newModles;

            return newProduct;
        }

        /// <summary>
        /// Encodes the currently assigned default icon into PNG bytes.
        /// </summary>
        private static byte[] GetDefaultIconBytes(StorageManager storageManager)
        {
            try
            {
                // Returns null when no default icon is assigned, so callers can end up storing
                // null in Icon.File.
                return storageManager.DefaultIcon != null ? storageManager.DefaultIcon.EncodeToPNG() : null;
            }
            catch (Exception ex)
            {
                // An encoding exception is logged and turned into null instead of being thrown to
                // the download callbacks.
                Debug.LogWarning($"Failed to encode default icon: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Downloads all available icons required by product measurements.
        /// </summary>
        public void DownloadMeasurementIcons(StorageManager storageManager, Action onCompleted, bool showPopupError = true, bool showLoadingScreen = true)
        {
            // Runs the async method with no progress callback and no caller token, then passes the
            // resulting task and onCompleted to Notify.
            DownloadMeasurementIconsAsync(storageManager, showPopupError, showLoadingScreen).Notify(onCompleted);
        }

        /// <summary>
        /// Downloads all available icons required by product measurements.
        /// </summary>
        public async UniTask DownloadMeasurementIconsAsync(StorageManager storageManager, bool showPopupError = true, bool showLoadingScreen = true, Action onProgress = null, System.Threading.CancellationToken token = default)
        {
            // The token from BeginExclusive is linked with the caller's token, so cancelling
            // either one ends the wait below.
            var workflowToken = storageManager.BeginExclusive("DownloadMeasurementIcons");
            using var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token, workflowToken);

            var tasks = new List<UniTask>();
            foreach (var measurement in RequiredMeasurements)
            {
                // Measurements without an icon are skipped; if none have one, WhenAll gets an
                // empty list and finishes at once.
                if (measurement.Icon != null)
                {
                    var iconDownloadTask = storageManager.Download(
                        measurement.Icon.GetFirebaseStoragePath(),
                        measurement.Icon.GetLocalStoragePath(),
                        measurement.Icon.FileDisplayName,
                        (filePath) =>
                        {
                            try
                            {
                                // The file is read from the path given to the success callback; a
                                // missing or unreadable file falls back to the default icon bytes.
                                if (File.Exists(filePath))
                                {
                                    measurement.Icon.File = File.ReadAllBytes(filePath);
                                }
                                else
                                {
                                    Debug.LogWarning($"Measurement Icon file not found at {filePath}");
                                    measurement.Icon.File = GetDefaultIconBytes(storageManager);
                                }
                            }
                            catch (Exception ex)
                            {
                                Debug.LogError($"Failed to read Measurement Icon file: {ex.Message}");
                                measurement.Icon.File = GetDefaultIconBytes(storageManager);
                            }

                            // onProgress also fires from the error and progress callbacks, so its
                            // call count is not the number of finished icons.
                            onProgress?.Invoke();
                        },
                        (errorMessage) =>
                        {
                            // A failed download clears any bytes already loaded for this icon.
                            measurement.Icon.File = null;
                            onProgress?.Invoke();
                        },
                        (fileName, progress) =>
                        {
                            onProgress?.Invoke();
                        },
                        showLoadingScreen,
                        showPopupError)
                    .ToUniTask(storageManager);

                    tasks.Add(iconDownloadTask);
                }
            }

            // AttachExternalCancellation only ends this await with cancellation; by itself it does
            // not stop the downloads already started.
            await UniTask.WhenAll(tasks).AttachExternalCancellation(linked.Token);
        }
    }
}
