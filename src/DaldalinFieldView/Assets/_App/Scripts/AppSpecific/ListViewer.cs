/*
 * Builds a vertical list by instantiating one item prefab per data entry under this transform.
 * Each item is stacked below the previous one, and the container is then resized to the total
 * height, which is reported through ListUpdatedEvent. Button presses and toggle changes from items
 * come back through OnButtonPressed and OnToggleValueChanged as item id plus control index.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace App
{
    public class ListViewer : AppComponent
    {
        public UnityEvent<int, int> ButtonPressedEvent = new UnityEvent<int, int>();
        public UnityEvent<int, int, bool> ToggleValueChangedEvent = new UnityEvent<int, int, bool>();
        public UnityEvent<float> ListUpdatedEvent = new UnityEvent<float>();

        public ListViewerItem Item;
        public float padding;
        public float emptyHeight;

        private float height;
        private List<ListViewerItem> items = new List<ListViewerItem>();
        private List<ListViewerData> data = new List<ListViewerData>();


        public void SetData(List<ListViewerData> data)
        {
            this.data = data;
            Display();
        }

        public void OnToggleValueChanged(int index, int toggleID, bool value)
        {
            ToggleValueChangedEvent.Invoke(index, toggleID, value);
        }

        public void OnButtonPressed(int index, int buttonID)
        {
            ButtonPressedEvent.Invoke(index, buttonID);
        }

        private void Display()
        {
            if (Item == null)
            {
                Debug.LogError("Could not display the ListViewer. Item is null.");
                return;
            }

            // Every existing child is destroyed, not just items made by this viewer; Destroy takes
            // effect at the end of the frame.
            foreach (Transform child in transform)
            {
                Destroy(child.gameObject);
            }

            height = 0;
            items.Clear();

            for (int i = 0; i < data.Count; i++)
            {
                ListViewerItem listViewerItem = Instantiate(Item, transform);
                listViewerItem.ListViewer = this;

                // With automatic ids an item's id is its data index, and that is the first value
                // the two events carry.
                if (listViewerItem.GenerateIdAutomatically) listViewerItem.Id = i;

                if (listViewerItem.TryGetComponent(out RectTransform rect))
                {
                    // Example: items 80 tall with padding 10 sit at y 0, -90 and -180, and the
                    // final height is 270, including the trailing padding.
                    rect.anchoredPosition = new Vector3(0, -height, 0);
                    height += rect.sizeDelta.y + padding;
                }

                listViewerItem.Display(data[i]);
                items.Add(listViewerItem);
            }

            // An empty list uses the inspector's emptyHeight instead of zero.
            if (data.Count == 0)
            {
                height = emptyHeight;
            }

            TryGetComponent(out RectTransform rectTransform);
            rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, height);

            // Listeners receive the same height that was just applied to this container.
            ListUpdatedEvent.Invoke(height);
        }
    }
}
