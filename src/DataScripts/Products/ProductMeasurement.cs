/*
 * Defines a product measurement: display text, a video link, an icon file, and the measuring types
 * allowed with one default. Its FirestoreProperty members are saved as a Firestore document.
 * DeepCopy clones it under the same Id and gives the icon its own copy.
 */
using System;
using System.Collections.Generic;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class ProductMeasurement : FirestoreDataModel
    {
        [FirestoreProperty]
        public string Name { get; set; }

        [FirestoreProperty]
        public string Description { get; set; }

        [FirestoreProperty]
        public string VideoEmbedLink { get; set; }
        
        [FirestoreProperty]
        public MeasurementIcon Icon { get; set; }
        
        [FirestoreProperty]
        public List<MeasuringTypes> AllowedOptions { get; set; } = new List<MeasuringTypes>();

        [FirestoreProperty]
        public MeasuringTypes DefaultOption { get; set; }

        public ProductMeasurement()
        {
            // The base constructor has already generated an Id; this replaces it with another Guid
            // with its hyphens removed.
            Id = Guid.NewGuid().ToString().Replace("-", "");
        }

        public ProductMeasurement(string name)
        {
            Id = Guid.NewGuid().ToString().Replace("-", "");
            Name = name;
        }
        
        public ProductMeasurement DeepCopy()
        {
            // The parameterless constructor gives the copy a fresh Id, and the initializer's Id =
            // Id then overwrites it. A null Icon stays null in the copy.
            return new ProductMeasurement
            {
                Id = Id,
                Name = Name,
                Description = Description,
                VideoEmbedLink = VideoEmbedLink,
                Icon = Icon != null ? Icon.DeepCopy() : null,
                AllowedOptions = AllowedOptions,
                DefaultOption = DefaultOption,
            };
        }
    }
}
