/*
 * Marks the list row that starts adding a new measurement; it carries no data of its own.
 */
using UnityEngine;

namespace ARMeasurementListScrollerPlus
{
    public class AddMeasurementData : Data
    {
        public AddMeasurementData()
        {

        }
    }
}
