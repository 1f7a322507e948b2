/*
 * Base for collections of UICollectionItem. RegisterItem lets the subclass hook the item's UI
 * event through AddItemEvent and then keeps the item. Subclasses route those events to
 * OnItemValueChanged, which raises OnItemChanged.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Aldalix.UICollection
{
    public abstract class UICollection : UICollectionMonoBehaviour
    {
        protected List<UICollectionItem> items = new List<UICollectionItem>();
        public UnityEvent<UICollectionItem> OnItemChanged = new UnityEvent<UICollectionItem>();

        protected abstract void AddItemEvent(UICollectionItem item);

        public new void Awake()
        {
            base.Awake();
        }

        public void RegisterItem(UICollectionItem item)
        {
            // Null items are ignored; registering the same item twice adds it and its listener
            // twice.
            if (item != null)
            {
                AddItemEvent(item);
                items.Add(item);
            }
        }

        protected virtual void OnItemValueChanged(UICollectionItem item)
        {
            OnItemChanged.Invoke(item);
        }
    }
}
