/*
 * Wires a UI element into the UICollection on its direct parent. In Awake it optionally replaces
 * Id with the sibling index, caches the Selectable on this object, finds the parent's collection
 * and registers with it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Aldalix.UICollection
{
    [AddComponentMenu("Aldalix/UICollection/UI Collection Item")]
    public class UICollectionItem : UICollectionMonoBehaviour
    {
        [SerializeField]
        private bool _useSiblingIndex = true;
        [SerializeField]
        private string _id;

        public bool UseSiblingIndex { get { return _useSiblingIndex; } set { _useSiblingIndex = value; } }
        public string Id { get { return _id; } set { _id = value; } }

        private Selectable _selectable;
        public Selectable Selectable { get { return _selectable; } private set { _selectable = value; } }

        private UICollection _uiCollection;
        public UICollection UICollection { get { return _uiCollection; } private set { _uiCollection = value; } }

        public new void Awake()
        {
            base.Awake();

            // Id and Selectable are set before registering because the collection's AddItemEvent
            // reads Selectable at registration.
            SetIdUsingSiblingIndex();
            GetSelectable();
            UICollection = GetCollection();
            RegisterToCollection(UICollection);
        }

        public new void Start()
        {
            base.Start();
        }

        private void SetIdUsingSiblingIndex()
        {
            if (UseSiblingIndex)
            {
                // Example: the third child gets Id "2"; it is computed only in Awake, so later
                // reordering does not change it.
                Id = transform.GetSiblingIndex().ToString();
            }
        }

        private void GetSelectable()
        {
            Selectable = GetComponent<Selectable>();
        }

        private UICollection GetCollection()
        {
            // Only the direct parent is searched, and the item needs a parent for this call.
            return transform.parent.GetComponent<UICollection>();
        }

        private void RegisterToCollection(UICollection collection)
        {
            if ((bool)collection)
            {
                collection.RegisterItem(this);
            }
        }
    }
}
