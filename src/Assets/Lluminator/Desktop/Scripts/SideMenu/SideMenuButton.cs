/*
 * Toggles a side-menu button between its regular and selected panels, keeping exactly one active,
 * and exposes the underlying Button for click wiring.
 */
using UnityEngine;

namespace Desktop.SideMenu
{
    public class SideMenuButton : MonoBehaviour
    {
        [SerializeField] private GameObject regularPanel;
        [SerializeField] private GameObject selectedPanel;
        [SerializeField] private UnityEngine.UI.Button button;

        public UnityEngine.UI.Button Button => button;

        public void MarkSelected(bool selected)
        {
            regularPanel.SetActive(!selected);
            selectedPanel.SetActive(selected);
        }
    }
}
