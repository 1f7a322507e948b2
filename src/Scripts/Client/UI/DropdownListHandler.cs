/*
 * Restyles a TMP dropdown when its list opens or closes, and sizes the list template to the option
 * count, by polling every 0.05 s while enabled. The list counts as open while the dropdown has a
 * child named "Dropdown List". On the poll where it opens, the selected item's text turns white,
 * the background switches to the opened sprite and the arrow turns 90 degrees. On the poll where
 * it closes, sprite and arrow are restored.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class DropdownListHandler : MonoBehaviour
    {
        [SerializeField] private TMP_Dropdown tmpDropdown;
        [SerializeField] private RectTransform arrow;
        [SerializeField] private Image background;
        [SerializeField] private Sprite closedBackgroundSprite;
        [SerializeField] private Sprite openedBackgroundSprite;
        [SerializeField] private RectTransform dropdownTemplate;

        private bool _wasDropdownOpen = false;
        private Quaternion _originalArrowRotation;

        /// <summary>
        /// One cached WaitForSeconds is reused on every loop instead of allocating a new one per
        /// poll.
        /// </summary>
        private readonly WaitForSeconds _waiter = new WaitForSeconds(0.05f);

        /// <summary>
        /// Starts at 0, so the first poll that finds any options sets the template height; an empty
        /// option list never changes it.
        /// </summary>
        private int _lastDropDownOptionQuantity;
        /// <summary>
        /// Height per option in the template's units: 5 options give a height of 600.
        /// </summary>
        private int _optionHeight = 120;
        const string DropdownListName = "Dropdown List";

        private void Start()
        {
            // Captured once so that closing can restore the arrow exactly.
            _originalArrowRotation = arrow.localRotation;
        }

        private void OnEnable()
        {
            // OnEnable restarts the loop after every disable, and OnDisable stops it.
            StartCoroutine(CheckDropdownRoutine());
        }

        private void OnDisable()
        {
            StopAllCoroutines();
        }

        private IEnumerator CheckDropdownRoutine()
        {
            while (true)
            {
                CheckDropdown();
                CheckDropdownOptions();
                yield return _waiter;
            }
        }

        private void CheckDropdown()
        {
            var isDropdownOpen = false;
            Transform dropList = null;
            foreach (Transform child in tmpDropdown.transform)
            {
                if (child.name.Equals(DropdownListName))
                {
                    isDropdownOpen = true;
                    dropList = child;
                    break;
                }
            }

            // While the list stays open nothing is redone, so the highlight is applied only on the
            // poll that sees it open.
            if (_wasDropdownOpen && isDropdownOpen)
                return;

            if (isDropdownOpen)
            {
                ChangeItemLabel(dropList);
                if (!_wasDropdownOpen)
                {
                    background.sprite = openedBackgroundSprite;
                    arrow.localRotation = Quaternion.Euler(0, 0, 90);
                }
            }
            else
            {
                if (_wasDropdownOpen)
                {
                    arrow.localRotation = _originalArrowRotation;
                    background.sprite = closedBackgroundSprite;
                }
            }

            _wasDropdownOpen = isDropdownOpen;
        }
        
        private void ChangeItemLabel(Transform dropList)
        {
            // Takes the item objects to be the direct children of the list's first child's first
            // child.
            var canvas = dropList.GetChild(0).GetChild(0);
            var selectedItemLabel = tmpDropdown.captionText.text;

            foreach (Transform item in canvas)
            {
                // The first item whose name contains the caption text is turned white; an empty
                // caption matches the first item.
                if (item.name.Contains(selectedItemLabel))
                {
                    item.GetComponentInChildren<TMP_Text>().color = Color.white;
                    return;
                }
            }
        }

        private void CheckDropdownOptions()
        {
            // Only a change in option count rewrites the height, and only the y of sizeDelta is
            // changed.
            if (tmpDropdown.options.Count == _lastDropDownOptionQuantity)
                return;
            
            _lastDropDownOptionQuantity = tmpDropdown.options.Count;
            
            var currentHeight = dropdownTemplate.sizeDelta;
            currentHeight.y = _lastDropDownOptionQuantity * _optionHeight;
            dropdownTemplate.sizeDelta = currentHeight;
        }
    }
}
