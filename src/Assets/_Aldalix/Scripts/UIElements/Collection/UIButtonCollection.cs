/*
 * A UICollection for buttons: each registered item's Selectable is cast to Button, and its click
 * hands the item to OnItemValueChanged, which raises OnItemChanged.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Aldalix.UICollection
{
    [AddComponentMenu("Aldalix/UICollection/UI Button Collection")]
    public class UIButtonCollection : UICollection
    {
        public new void Awake()
        {
            base.Awake();
        }

        protected override void AddItemEvent(UICollectionItem item)
        {
            // onClick
            if (item.Selectable != null)
            {
                ((Button)item.Selectable).onClick.AddListener(() => OnItemValueChanged(item));
            }
        }
    }
}
