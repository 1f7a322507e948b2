/*
 * Holds one named measured value for a project, with an optional photo. Name, Value, IsRequired
 * and MeasurementPhoto are Firestore properties. LastValue and the three flags are not, so they
 * exist only in memory.
 */
using System;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class ProjectMeasurement : FirestoreDataModel
    {
        public ProjectMeasurement()
        {
        }

        public ProjectMeasurement(string Name, float value = 0f, bool isRequired = true)
        {
            // The parameter is also called Name, so this. is needed to reach the property.
            this.Name = Name;
            Value = value;
            IsRequired = isRequired;
            // Only this constructor stamps a creation time; the parameterless one leaves Timestamp
            // unset.
            Timestamp = DateTime.UtcNow;
        }

        [FirestoreProperty]
        public string Name { get; set; }

        [FirestoreProperty]
        public float Value { get; set; }

        [FirestoreProperty]
        public bool IsRequired { get; set; }
        
        [FirestoreProperty]
        public ProjectPhoto MeasurementPhoto { get; set; }

        public float LastValue { get; set; }
        
        public bool IsMeasured { get; set; }
        
        public bool IsTakeExtraMeasurementConfirmed { get; set; }
        
        public bool IsMeasurementConfirmed { get; set; }

        /// <summary>
        /// Clears the three flags only; Value and LastValue keep their numbers.
        /// </summary>
        public void ResetMeasurementFlags()
        {
            IsMeasured = false;
            IsTakeExtraMeasurementConfirmed = false;
            IsMeasurementConfirmed = false;
        }
    }
}
