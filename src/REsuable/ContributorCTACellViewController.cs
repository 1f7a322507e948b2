/*
 * Shows one contributor as a row in a recycled scroller cell. SetData fills the name, admin and
 * "me" panels and title from a ContributorData, then wires the toggle. Toggle changes go to the
 * caller's callback with the contributor's id and are written back into that data, so a recycled
 * cell shows the same state again. ContributorData holds the user, the selection flag and an
 * optional toggle group shared by rows.
 */
using System;
using EnhancedUI.EnhancedScroller;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ContributorCellView : EnhancedScrollerCellView
    {
        public TMP_Text Label;
        public GameObject AdminPanel;
        public GameObject MePanel;
        public Toggle Toggle;
        public TextMeshProUGUI TitleLabel;
        private ContributorData _data;
        private Action<string, bool> _onUserSelected;

        public void SetData(ContributorData data, Action<string, bool> onUserSelected)
        {
            // Removing the previous listener and resetting the toggle first keeps the old row's
            // callback from firing for this row.
            Clear();
            _data = data;
       
            _onUserSelected = onUserSelected;
            Label.text = data.Contributor.FullNameOrEmail;
            if (_data.ToggleGroup)
            {
                Toggle.group = _data.ToggleGroup;
            }
            var currentUserId = AppManager.instance.isDesktop
                ? Desktop.DesktopStateMachine.Instance.AuthManager.User.Id
                : AppStateMachine.Instance.AuthManager.User.Id;
            if (AdminPanel)
            {
                AdminPanel.SetActive(data.Contributor.UserRole == User.UserRoles.Admin);
            }

            if (MePanel)
            {
                MePanel.SetActive(currentUserId.Equals(_data.Contributor.Id));
            }

            if (TitleLabel)
            {
                // Customers show the fixed text "Client"; every other user type shows the job
                // title or its default.
                TitleLabel.text = _data.Contributor.UserType == User.UserTypes.Customer
                    ? "Client"
                    : _data.Contributor.JobTitleOrDefault;
            }

            // The saved state is set before the listener is attached, so restoring a selection
            // does not invoke the callback.
            Toggle.isOn = data.Selected;
            Toggle.onValueChanged.AddListener(OnSelectedChanged);
        }
        
        private void OnSelectedChanged(bool isOn)
        {
            _onUserSelected.Invoke(_data.Contributor.Id, isOn);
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
            Toggle.isOn = false;
        }
    }

    public class ContributorData
    {
        public User Contributor;
        public bool Selected;
        public ToggleGroup ToggleGroup;

        public ContributorData(User contributor, bool selected, ToggleGroup toggleGroup)
        {
            Contributor = contributor;
            Selected = selected;
            ToggleGroup = toggleGroup;
        }
    }
}
