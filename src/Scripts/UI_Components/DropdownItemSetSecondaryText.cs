/*
 * Copies the source label's text into the target once at Start; later changes to the source are
 * not mirrored.
 */
using TMPro;
using UnityEngine;

public class DropdownItemSetSecondaryText : MonoBehaviour
{
    public TMP_Text source;
    public TMP_Text target;

    private void Start()
    {
        target.text = source.text;
    }
}
