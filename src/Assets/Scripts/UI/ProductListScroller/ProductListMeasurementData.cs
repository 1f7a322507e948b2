/*
 * Row item holding only the measurement name shown in the product list.
 */
using App;
using EnhancedUI.EnhancedScroller;
using UnityEngine;

namespace AdminProductListScroller
{
    public class MeasurementData
    {
        public string name;
    }
}
