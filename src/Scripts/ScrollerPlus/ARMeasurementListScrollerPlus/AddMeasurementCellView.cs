/*
 * Row view for the add-measurement entry, which also keeps its row cast to AddMeasurementData.
 */
using System;
using App;
using UnityEngine;

namespace ARMeasurementListScrollerPlus
{
    public class AddMeasurementCellView : CellView
    {
        AddMeasurementData _addMeasurementData;
        public override void SetData(Data data, Action<Data> editButtonClicked)
        {
            base.SetData(data, editButtonClicked);
            // The as cast gives null when the row is not an AddMeasurementData.
            _addMeasurementData = data as AddMeasurementData;
        }
    }
}
