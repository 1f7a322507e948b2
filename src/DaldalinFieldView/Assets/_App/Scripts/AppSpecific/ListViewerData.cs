/*
 * Holds one list row's content as parallel lists that ListViewerItem reads by control index: label
 * and input texts, values for its bool events, and toggle states. Lists a constructor does not
 * take stay empty.
 */
using System.Collections.Generic;

namespace App
{
    public class ListViewerData
    {
        public List<string> LabelTexts = new List<string>();
        public List<bool> BooleanEvents = new List<bool>();
        public List<bool> ToggleValues = new List<bool>();

        public ListViewerData(List<string> labelTexts)
        {
            LabelTexts = labelTexts;
        }

        public ListViewerData(List<string> labelTexts, List<bool> booleanEvents)
        {
            LabelTexts = labelTexts;
            BooleanEvents = booleanEvents;
        }

        public ListViewerData(List<string> labelTexts, List<bool> booleanEvents, List<bool> toggleValues)
        {
            LabelTexts = labelTexts;
            BooleanEvents = booleanEvents;
            ToggleValues = toggleValues;
        }
    }
}
