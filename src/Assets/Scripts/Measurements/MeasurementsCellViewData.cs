/*
 * Holds what one measurement row needs: the project, the measurement, an optional product
 * description and the storage manager, plus the cell currently showing it and the downloaded
 * thumbnail, which the cell fills in later.
 */
using UnityEngine;

namespace App
{
    public class MeasurementsCellViewData
    {
        public Project Project;
        public StorageManager StorageManager;
        public ProjectMeasurement Measurement;
        public ProductMeasurement ProductMeasurement;
        public MeasurementsCellView RelatedCellView;
        public Texture2D Texture;
        
        /// <summary>
        /// RelatedCellView and Texture start empty and are set by the cell.
        /// </summary>
        public MeasurementsCellViewData(Project project, ProjectMeasurement measurement, ProductMeasurement productMeasurement, StorageManager storageManager)
        {
            Project = project;
            StorageManager = storageManager;
            Measurement = measurement;
            ProductMeasurement = productMeasurement;
        }
    }
}
