/*
 * Wraps one project measurement as the row item that the measurement list stores and hands to its
 * cell view.
 */
using EnhancedUI.EnhancedScroller;
using UnityEngine;

namespace ARMeasurementListScroller
{
    public class Data
    {
        public App.ProjectMeasurement projectMeasurement;

        public Data(App.ProjectMeasurement projectMeasurement)
        {
            this.projectMeasurement = projectMeasurement;
        }
    }
}
