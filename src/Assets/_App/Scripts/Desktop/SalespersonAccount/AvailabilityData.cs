/*
 * Holds one row of the availability list: the schedule, its salesperson, whether it is selected,
 * and links to its toggle and cell.
 */
using UnityEngine.UI;

namespace Desktop
{
    public class AvailabilityData
    {
        public App.Schedule Schedule;
        public App.User Salesperson;

        public bool Selected;
        public Toggle SelectedToggle;
        public AvailabilityCellView LinkedCellView;
    }
}
