/*
 * Holds one row of the time zone list: the time zone, whether it is selected, and links to its
 * toggle and cell.
 */
using System;
using UnityEngine.UI;
using EnhancedUI.EnhancedScroller;

namespace Desktop
{
    public class TimeZoneData
    {
        public string TimeZoneIndex;
        public TimeZoneInfo TimeZoneInfo;
        public bool Selected;
        public Toggle SelectedToggle;
        public TimeZoneCellView LinkedCellView;
    }
}
