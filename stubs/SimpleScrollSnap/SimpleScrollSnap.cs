// Stand-in for Simple Scroll-Snap (DanielLochner.Assets.SimpleScrollSnap): a ScrollRect whose content's
// children are panels; GoToPanel selects one and SelectedPanel tells which. Nothing is drawn or dragged.
using UnityEngine;
using UnityEngine.UI;

namespace DanielLochner.Assets.SimpleScrollSnap
{
    [RequireComponent(typeof(ScrollRect))]
    public class SimpleScrollSnap : MonoBehaviour
    {
        public int SelectedPanel { get; private set; }

        // The panels' parent: the ScrollRect's content, the first child of the scroll-snap.
        public RectTransform Content
        {
            get
            {
                var scrollRect = GetComponent<ScrollRect>();
                if (scrollRect.content == null)
                {
                    if (transform.childCount == 0) new GameObject("Content").transform.SetParent(transform, false);
                    scrollRect.content = (RectTransform)transform.GetChild(0);
                }
                return scrollRect.content;
            }
        }

        void Awake() => _ = Content;

        /// <summary>
        /// This sets SelectedPanel at once, whereas Simple Scroll-Snap scrolls the content to that
        /// panel.
        /// </summary>
        public void GoToPanel(int panelNumber) => SelectedPanel = panelNumber;
    }
}
