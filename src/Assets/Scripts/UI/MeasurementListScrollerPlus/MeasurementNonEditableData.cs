/*
 * Wraps one project measurement as a read-only row item, used when the project is not editable.
 */
using App;
using UnityEngine;

namespace ARMeasurementListScrollerPlus
{
    public class MeasurementNonEditableData : Data
    {
        public ProjectMeasurement projectMeasurement;

        public MeasurementNonEditableData(ProjectMeasurement projectMeasurement)
        {
            this.projectMeasurement = projectMeasurement;
        }
    }
}
