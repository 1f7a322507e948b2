/*
 * Fills one measurement row with the measurement's name and its value in default number formatting
 * followed by " in.".
 */
using EnhancedUI.EnhancedScroller;
using TMPro;
using UnityEngine;

namespace ARMeasurementListScroller
{
    public class CellView : EnhancedScrollerCellView
    {
        public TMP_Text MeasurementTitle;
        public TMP_Text MeasurementNumber;

        public void SetData(Data data)
        {
            MeasurementTitle.text = data.projectMeasurement.Name;
            MeasurementNumber.text = data.projectMeasurement.Value.ToString() + " in.";
        }
    }
}
