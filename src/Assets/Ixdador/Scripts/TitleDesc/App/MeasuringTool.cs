/*
 * Groups a line renderer, a transform and a distance label panel.
 */
using UnityEngine;

namespace App
{
    public class MeasuringTool
    {
        public LineRenderer LineRenderer;
        public Transform DistanceGrp;
        public MeasurementDistancePanel DistancePanel;
    }
}
