/*
 * Shows one call-to-action as a toggle in a shared toggle group, for picking a single default.
 * SetData stores the cell's toggle in the data object, so code holding the data can reach the live
 * toggle. Selection changes update the data and report values that were switched on.
 */
using System;
using System.Linq;
using EnhancedUI.EnhancedScroller;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace App
{
    public class ProjectDefaultCTACellView : EnhancedScrollerCellView
    {
        public TMP_Text Label;
        public Toggle Toggle;
        public GameObject DefaultPanel;
        private ProjectDefaultCTAData _data;
        private Action<ProjectCTA> _onCtaSelected;

        public void SetData(ProjectDefaultCTAData data, Action<ProjectCTA> onCtaSelected)
        {
            Clear();
            Toggle.onValueChanged.AddListener(OnSelectedChanged);
            _data = data;
            _onCtaSelected = onCtaSelected;
            Label.text = ToSpacedString(data.ProjectCta);
            Toggle.group = data.ToggleGroup;
            // Each rebind overwrites this reference with the cell currently showing the row.
            data.Toggle = Toggle;
            if (DefaultPanel)
            {
                DefaultPanel.SetActive(data.DefaultCtaValue);
            }

            Toggle.onValueChanged.AddListener(OnSelectedChanged);
        }
        private void OnSelectedChanged(bool isOn)
        {
            // Only switching on is reported. Switching off just clears this row's Selected flag.
            if (isOn)
            {
                _onCtaSelected.Invoke(_data.ProjectCta);   
            }
            _data.Selected = isOn;
        }

        private void OnDisable()
        {
            Clear();
        }
        private void Clear()
        {
            _onCtaSelected = null;
            _data = null;
            Toggle.onValueChanged.RemoveListener(OnSelectedChanged);
        }
        /// <summary>
        /// Turns the value's text into readable words. Each comma-separated part gets a space
        /// before every inner capital, is lowercased, then has its first letter capitalized, so
        /// "RequestQuote, SendEmail" becomes "Request quote, Send email".
        /// </summary>
        private string ToSpacedString(ProjectCTA value)
        {
            return value.ToString()
                        .Split(',')
                        .Select(v => v.Trim())
                        .Select(v => {
                            var t =
                                System.Text.RegularExpressions.Regex.Replace(v, "(?<!^)([A-Z])", " $1").ToLower();
                            return char.ToUpper(t[0]) + t.Substring(1);
                        })
                        .Aggregate((a, b) => a + ", " + b);
        }
    }

    public class ProjectDefaultCTAData
    {
        public ProjectCTA ProjectCta;
        public bool Selected;
        public ToggleGroup ToggleGroup;
        public Toggle Toggle;
        public bool DefaultCtaValue;

        public ProjectDefaultCTAData(ProjectCTA projectCta, ToggleGroup toggleGroup, 
            bool defaultCtaValue,  bool selected = false)
        {
            ProjectCta = projectCta;
            Selected = selected;
            ToggleGroup = toggleGroup;
            DefaultCtaValue = defaultCtaValue;
        }
    }
}
