/*
 * A UICollection whose items are Toggles. SetItemOn chooses items by id or index and turns the
 * rest off, while SetItemsOn and SetItemsOff set all of them. Every toggle change goes through
 * OnItemValueChanged, which raises OnItemChanged, then OnItemOn or OnItemOff, then OnItemsOn or
 * OnItemsOff when all toggles agree.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Aldalix.UICollection
{
    [AddComponentMenu("Aldalix/UICollection/UI Toggle Collection")]
    public class UIToggleCollection : UICollection
    {
        public UnityEvent<UICollectionItem> OnItemOn = new UnityEvent<UICollectionItem>();
        public UnityEvent<UICollectionItem> OnItemOff = new UnityEvent<UICollectionItem>();
        public UnityEvent OnItemsOn = new UnityEvent();
        public UnityEvent OnItemsOff = new UnityEvent();

        public new void Awake()
        {
            base.Awake();
        }

        public void SetItemOn(string id)
        {
            for (int i = 0; i < items.Count; i++)
            {
                // Ids are compared exactly, so every item sharing the id is turned on and an
                // unknown id turns all items off.
                SetItem(i, items[i].Id == id);
            }
        }

        public void SetItemOn(int index)
        {
            for (int i = 0; i < items.Count; i++)
            {
                // An index outside the list turns all items off.
                SetItem(i, i == index);
            }
        }

        public void SetItemsOff()
        {
            SetItems(false);
        }

        public void SetItemsOn()
        {
            SetItems(true);
        }

        /// <summary>
        /// Items without a Selectable are skipped, and an empty list counts as being in either
        /// state.
        /// </summary>
        private bool IsItemsState(bool state)
        {
            bool result = true;
            foreach (var item in items)
            {
                if (item.Selectable)
                {
                    if (((Toggle)item.Selectable).isOn != state)
                    {
                        result = false;
                        break;
                    }
                }
            }
            return result;
        }

        private void SetItem(int index, bool state)
        {
            if (items[index].Selectable)
            {
                ((Toggle)items[index].Selectable).isOn = state;
            }
        }

        private void SetItems(bool state)
        {
            for (int i = 0; i < items.Count; i++)
            {
                SetItem(i, state);
            }
        }

        protected override void AddItemEvent(UICollectionItem item)
        {
            // onValueChanged
            if (item.Selectable != null)
            {
                ((Toggle)item.Selectable).onValueChanged.AddListener((bool x) => OnItemValueChanged(item));
            }
        }

        /// <summary>
        /// Setting isOn to a new value from code also fires onValueChanged, so SetItemOn and
        /// SetItems reach this method once for each toggle that changes.
        /// </summary>
        protected override void OnItemValueChanged(UICollectionItem item)
        {
            base.OnItemValueChanged(item);

            // On off
            if (item.Selectable)
            {
                if (((Toggle)item.Selectable).isOn)
                {
                    OnItemOn.Invoke(item);
                }
                else
                {
                    OnItemOff.Invoke(item);
                }

                // All on / off
                if (IsItemsState(true)) OnItemsOn.Invoke();
                // Example: with three toggles, turning the last one on while the other two are on
                // raises OnItemOn and then OnItemsOn; with mixed states neither group event fires.
                if (IsItemsState(false)) OnItemsOff.Invoke();
            }
        }
    }
}
