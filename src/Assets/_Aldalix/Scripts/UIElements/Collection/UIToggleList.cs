/*
 * Holds the Toggle of each direct child, read once in Awake, and sets or checks those toggles as a
 * group; children added later are not included.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Aldalix.UICollection
{
    [AddComponentMenu("Aldalix/UICollection/UIToggleList")]
    public class UIToggleList : UICollectionMonoBehaviour
    {
        private List<Toggle> toggleList = new List<Toggle>();

        public new void Awake()
        {
            base.Awake();
            toggleList = GetToggles();
        }

        public bool IsAllOn()
        {
            return IsAllOnState(true);
        }

        public bool IsAllOff()
        {
            return IsAllOnState(false);
        }

        /// <summary>
        /// Example: with three toggles, index 1 and state true give off, on, off, while an index
        /// outside the list gives every toggle the opposite of state.
        /// </summary>
        public void SetItemState(int index, bool state)
        {
            for (int i = 0; i < toggleList.Count; i++)
            {
                if (i == index)
                {
                    toggleList[i].isOn = state;
                }
                else
                {
                    toggleList[i].isOn = !state;
                }
            }
        }

        /// <summary>
        /// Only the toggle at index flips, and an index outside the list changes nothing.
        /// </summary>
        public void SetItemInverse(int index)
        {
            for (int i = 0; i < toggleList.Count; i++)
            {
                if (i == index)
                {
                    toggleList[i].isOn = !toggleList[i].isOn;
                }
            }
        }

        public void SetAllOff()
        {
            SetToggleList(false);
        }

        public void SetAllOn()
        {
            SetToggleList(true);
        }

        private void SetToggleList(bool state)
        {
            foreach (var item in toggleList)
            {
                item.isOn = state;
            }
        }

        private List<Toggle> GetToggles()
        {
            List<Toggle> toggles = new List<Toggle>();

            for (int i = 0; i < transform.childCount; i++)
            {
                // Every child needs a Toggle, because whatever GetComponent returns is stored,
                // null included.
                toggles.Add(transform.GetChild(i).GetComponent<Toggle>());
            }

            return toggles;
        }

        /// <summary>
        /// An empty list makes both IsAllOn and IsAllOff true.
        /// </summary>
        private bool IsAllOnState(bool state)
        {
            bool result = true;

            foreach (var toggle in toggleList)
            {
                if (toggle.isOn != state)
                {
                    result = false;
                    break;
                }
            }

            return result;
        }
    }
}
