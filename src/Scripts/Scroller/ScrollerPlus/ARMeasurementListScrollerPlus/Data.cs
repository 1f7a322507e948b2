/*
 * Row models for the AR measurement list. The empty base type lets one list hold different row
 * kinds, and MeasurementData wraps one project measurement.
 */
using App;

namespace ARMeasurementListScrollerPlus
{
    public class Data
    {
    }

    public class MeasurementData : Data
    {
        public ProjectMeasurement projectMeasurement;

        public MeasurementData(ProjectMeasurement projectMeasurement)
        {
            this.projectMeasurement = projectMeasurement;
        }
    }
}
