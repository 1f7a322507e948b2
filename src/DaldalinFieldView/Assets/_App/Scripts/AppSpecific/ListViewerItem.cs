/*
 * Represents one row of a ListViewer. Each button and toggle is wired to a handler that reports
 * its control index to the owning viewer, together with this row's Id, and Display fills labels,
 * input fields, toggles and bool events from a ListViewerData by index.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

namespace App
{
    public class ListViewerItem : AppComponent
    {
        [SerializeField] private bool _generateIdAutomatically = true;
        [SerializeField] private int _id;
        [SerializeField] private List<Button> buttons = new List<Button>();
        [SerializeField] private List<TMP_Text> labels = new List<TMP_Text>();
        [SerializeField] private List<TMP_InputField> inputFields = new List<TMP_InputField>();
        [SerializeField] private List<Toggle> toggles = new List<Toggle>();
        /// <summary>
        /// Each event is invoked in Display with the matching entry of BooleanEvents.
        /// </summary>
        [SerializeField] private List<UnityEvent<bool>> boolEvents = new List<UnityEvent<bool>>();

        private ListViewer _listViewer;
        /// <summary>
        /// Stores the exact delegates that were added, so OnDisable can remove them; a fresh lambda
        /// would not match.
        /// </summary>
        private readonly List<UnityAction> _buttonActions = new List<UnityAction>();
        private readonly List<UnityAction<bool>> _toggleActions = new List<UnityAction<bool>>();


        public bool GenerateIdAutomatically { get => _generateIdAutomatically; set => _generateIdAutomatically = value; }
        public int Id { get => _id; set => _id = value; }
        public List<Button> Buttons { get => buttons; set => buttons = value; }
        public List<TMP_Text> Labels { get => labels; set => labels = value; }
        public List<TMP_InputField> InputFields { get => inputFields; set => inputFields = value; }
        public List<Toggle> Toggles { get => toggles; set => toggles = value; }
        public List<UnityEvent<bool>> BoolEvents { get => boolEvents; set => boolEvents = value; }
        public ListViewer ListViewer { get => _listViewer; set => _listViewer = value; }


        private void OnEnable()
        {
            for (int i = 0; i < Buttons.Count; i++)
            {
                // A per-iteration copy is needed because every closure would otherwise share the
                // loop variable and report its final value.
                int i_c = i;

                UnityAction buttonAction = () =>
                {
                    OnButtonClicked(i_c);
                };
                _buttonActions.Add(buttonAction);
                Buttons[i].onClick.AddListener(buttonAction);
            }

            for (int i = 0; i < Toggles.Count; i++)
            {
                int i_c = i;

                UnityAction<bool> toggleAction = (bool value) =>
                {
                    OnToggleValueChanged(i_c, value);
                };
                _toggleActions.Add(toggleAction);
                Toggles[i].onValueChanged.AddListener(toggleAction);

                // Puts every toggle in the nearest ToggleGroup above this row, so toggles across
                // rows in one group act as a single choice.
                Toggles[i].group = GetComponentInParent<ToggleGroup>();
            }
        }

        private void OnDisable()
        {
            // Both counts are checked so removal stays in range even if the Buttons list changed
            // while enabled.
            for (int i = 0; i < Buttons.Count && i < _buttonActions.Count; i++)
            {
                Buttons[i].onClick.RemoveListener(_buttonActions[i]);
            }
            _buttonActions.Clear();

            for (int i = 0; i < Toggles.Count && i < _toggleActions.Count; i++)
            {
                Toggles[i].onValueChanged.RemoveListener(_toggleActions[i]);
            }
            _toggleActions.Clear();
        }

        private void OnButtonClicked(int buttonID)
        {
            if (ListViewer != null)
            {
                ListViewer.OnButtonPressed(Id, buttonID);
            }
            else
            {
                Debug.LogError("Missing List Viewer reference.");
            }
        }

        private void OnToggleValueChanged(int toggleID, bool value)
        {
            if (ListViewer != null)
            {
                ListViewer.OnToggleValueChanged(Id, toggleID, value);
            }
            else
            {
                Debug.LogError("Missing List Viewer reference.");
            }
        }

        public void Display(ListViewerData data)
        {
            for (int i = 0; i < Labels.Count; i++)
            {
                Labels[i].text = data.LabelTexts[i];

                // An empty text hides the label's grandparent object, which collapses the whole
                // label container.
                if (Labels[i].text == string.Empty) Labels[i].transform.parent.parent.gameObject.SetActive(false);
            }

            for (int i = 0; i < InputFields.Count; i++)
            {
                // Input fields read from LabelTexts using the same indices as labels, so the first
                // label and the first input field both get entry 0. LabelTexts must hold at least
                // as many entries as the larger of the two lists.
                InputFields[i].text = data.LabelTexts[i];
            }

            // Toggle states apply only when the counts match exactly; otherwise the toggles keep
            // their current values. They are set without notify, so no change event reaches the
            // viewer.
            if (data.ToggleValues.Count == toggles.Count)
            {
                for (int i = 0; i < toggles.Count; i++)
                {
                    toggles[i].SetIsOnWithoutNotify(data.ToggleValues[i]);
                }
            }

            // BooleanEvents must have an entry for each bool event.
            for (int i = 0; i < BoolEvents.Count; i++)
            {
                BoolEvents[i].Invoke(data.BooleanEvents[i]);
            }
        }
    }
}
