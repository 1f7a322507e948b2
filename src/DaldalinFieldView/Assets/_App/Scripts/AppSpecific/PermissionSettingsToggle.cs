/*
 * Keeps a label that reads "On" or "Off" in step with a toggle, for both user changes and values
 * set from code. The toggle and info button are exposed for other code to wire up.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace App
{
    public class PermissionSettingsToggle : MonoBehaviour
    {
        [SerializeField] Toggle toggle;
        [SerializeField] TextMeshProUGUI onOffLabel;
        [SerializeField] Button infoButton;

        public Toggle Toggle { get => toggle; }
        public Button InfoButton { get => infoButton; }

        private void Start()
        {
            toggle.onValueChanged.AddListener(OnToggleValueChanged);
        }

        /// <summary>
        /// The toggle is set without notify, so other listeners on it do not fire; the label is
        /// then updated directly instead.
        /// </summary>
        public void SetValue(bool isOn)
        {
            toggle.SetIsOnWithoutNotify(isOn);
            OnToggleValueChanged(isOn);
        }

        private void OnToggleValueChanged(bool isOn)
        {
            onOffLabel.text = isOn ? "On" : "Off";
        }
    }
}
