/*
 * Fills a read-only measurement row with the name, starred when required, and the value in default
 * formatting. Unlike the editable row it skips the base SetData, so the click callback is not
 * passed on.
 */
using TMPro;
using UnityEngine;
using System;

namespace ARMeasurementListScrollerPlus
{
    public class MeasurementNonEditableCellView : CellView
    {
        public TMP_Text MeasurementTitle;
        public TMP_Text MeasurementNumber;

        private MeasurementNonEditableData _measurementData;

        public override void SetData(Data data, Action<Data> editButtonClicked)
        {
            _measurementData = data as MeasurementNonEditableData;

            MeasurementTitle.text = _measurementData.projectMeasurement.Name + (_measurementData.projectMeasurement.IsRequired ? "*" : "");
            MeasurementNumber.text = _measurementData.projectMeasurement.Value.ToString() + " in.";
        }
    }
}
