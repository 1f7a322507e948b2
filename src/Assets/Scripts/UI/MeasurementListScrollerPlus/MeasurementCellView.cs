/*
 * Fills an editable measurement row. It passes the item and click callback to the base SetData
 * first. The name gets an asterisk when the measurement is required, and the value is shown with
 * two decimals, so 3.5 becomes "3.50 in.". The item must be a MeasurementData, or the cast yields
 * null.
 */
using System;
using TMPro;
using UnityEngine;

namespace ARMeasurementListScrollerPlus
{
    public class MeasurementCellView : CellView
    {
        public TMP_Text MeasurementTitle;
        public TMP_Text MeasurementNumber;

        private MeasurementData _measurementData;
        public override void SetData(Data data, Action<Data> editButtonClicked)
        {
            base.SetData(data, editButtonClicked);
            _measurementData = data as MeasurementData;

            MeasurementTitle.text = _measurementData.projectMeasurement.Name + (_measurementData.projectMeasurement.IsRequired ? "*" : "");
            MeasurementNumber.text = _measurementData.projectMeasurement.Value.ToString("F2") + " in.";
        }
    }
}
