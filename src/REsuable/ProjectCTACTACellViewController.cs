/*
 * Shows one call-to-action option as a toggle row in a recycled scroller cell, with ProjectCTAData
 * holding its selected, default and active flags. Toggle changes go to the caller's callback and
 * are saved back into the data.
 */
using System;
using EnhancedUI.EnhancedScroller;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ProjectCTACellView : EnhancedScrollerCellView
    {
        public TMP_Text Label;
        public GameObject DefaultPanel;
        public GameObject InactiveCheckbox;
        public GameObject InactiveBg;
        public Toggle Toggle;
        private ProjectCTAData _data;
        private Action<ProjectCTA, bool> _onUserSelected;

        public void SetData(ProjectCTAData data, Action<ProjectCTA, bool> onUserSelected)
        {
            Clear();
            _data = data;
       
            _onUserSelected = onUserSelected;
            Label.text = ProjectCTAExtension.ToSpacedString(data.ProjectCta);
            // The default badge appears only on inactive options flagged as default. Inactive rows
            // also get the greyed background and a toggle the user cannot change.
            DefaultPanel.SetActive(!data.Active && data.DefaultValue);
            InactiveBg.SetActive(!data.Active);
            InactiveCheckbox.SetActive(data.Selected);
            Toggle.isOn = data.Selected;
            Toggle.interactable = data.Active;
            // Clear runs first and this is attached after isOn is set, so filling a row never
            // calls the callback.
            Toggle.onValueChanged.AddListener(OnSelectedChanged);
        }
        private void OnSelectedChanged(bool isOn)
        {
            // The callback runs before the data is updated, so at that point the data still holds
            // the old Selected value.
            _onUserSelected.Invoke(_data.ProjectCta, isOn);
            _data.Selected = isOn;
        }
        private void OnDisable()
        {
            Clear();
        }
        private void Clear()
        {
            _onUserSelected = null;
            _data = null;
            Toggle.onValueChanged.RemoveListener(OnSelectedChanged);
        }
    }

    public class ProjectCTAData
    {
        public ProjectCTA ProjectCta;
        public bool Selected;
        public bool DefaultValue;
        public bool Active;
        public ProjectCTAData(ProjectCTA projectCta, bool selected, bool defaultValue, bool active)
        {
            ProjectCta = projectCta;
            Selected = selected;
            DefaultValue = defaultValue;
            Active = active;
        }
    }
}
