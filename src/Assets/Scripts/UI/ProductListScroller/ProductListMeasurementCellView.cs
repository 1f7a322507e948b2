/*
 * Shows a measurement's name in one row of the product list. SetData overwrites the text each time
 * a recycled row is filled.
 */
using AdminProductListScroller;
using EnhancedUI.EnhancedScroller;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AdminProductListScroller
{
    public class MeasurementCellView : EnhancedScrollerCellView
    {
        public TMP_Text measurement;

        public void SetData(MeasurementData data)
        {
            measurement.text = data.name;
        }
    }
}
