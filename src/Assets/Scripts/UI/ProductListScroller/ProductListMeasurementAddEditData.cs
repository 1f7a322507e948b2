/*
 * Row item for a measurement in the product add/edit list: its Id, name and iconName.
 */
using App;
using EnhancedUI.EnhancedScroller;
using UnityEngine;

namespace AdminProductAddEditListScroller
{
    public class MeasurementData
    {
        public string Id;
        public string name;
        public string iconName;
    }
}
