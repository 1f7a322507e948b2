/*
 * Shows one task-type activity row. Once the base class reports the customer, it builds a title
 * from the activity name and the customer's bolded name, and strikes the title through when the
 * task is completed. For open tasks it shows either a late panel or a due-date label. The
 * checkmark is wired only while the component is enabled. Ticking it stores the completion flag on
 * the activity and saves it, and a successful save passes the flag to the callback given through
 * SetData.
 */
using System;
using App;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Desktop
{
    public class CellViewActivityTaskDesktop : CellViewActivityDesktop
    {
        public TMP_Text TaskDescriptionLabel;
        public TMP_Text DueToLabel;
        public Toggle Checkmark;
        public GameObject LatePanel;


        private Action<bool> OnCompletionStatusChanged;

        private void OnEnable()
        {
            Checkmark.onValueChanged.AddListener(OnTaskToggleChanged);
        }


        private void OnDisable()
        {
            Checkmark.onValueChanged.RemoveListener(OnTaskToggleChanged);
        }


        public void SetData(DataActivityDesktop data, Action<bool> onCompletionStatusChanged)
        {
            SetData(data);
            OnCompletionStatusChanged = onCompletionStatusChanged;
        }

        protected override void OnGetCustomerSuccess(User customer)
        {
            base.OnGetCustomerSuccess(customer);
            //Update Title and Description Label
            string title = data.Activity.Name + " <b>" + customer.FullNameOrEmail + "</b>";

            // SetIsOnWithoutNotify keeps this refresh from firing OnTaskToggleChanged, which would
            // otherwise save the activity again each time the row is filled.
            Checkmark.SetIsOnWithoutNotify(data.Activity.IsCompleted);
            TaskDescriptionLabel.text = data.Activity.IsCompleted ? GetStrikethrough(title) : title;

            // Both indicators are hidden first so a completed task shows neither, while an open
            // task shows exactly one of them.
            LatePanel.SetActive(false);
            DueToLabel.gameObject.SetActive(false);
            if (!data.Activity.IsCompleted)
            {
                bool isLate = data.Activity.IsLate();
                LatePanel.SetActive(isLate);
                DueToLabel.gameObject.SetActive(!isLate);
                DueToLabel.text = "Due to <b>" + DateTimeUtility.GetFormattedDateHeader_UTCtoLocalTime(data.Activity.ScheduledDateTime, _sm.AuthManager.User) + "</b>";
            }


            DataLoaded();
        }

        private void OnTaskToggleChanged(bool change)
        {
            data.Activity.IsCompleted = change;
            data.Activity.AddOrUpdateDb(OnActivityUpdateSucessfully, OnActivityUpdateFailure);
        }

        private void OnActivityUpdateSucessfully()
        {
            OnCompletionStatusChanged?.Invoke(data.Activity.IsCompleted);
        }

        private void OnActivityUpdateFailure(string error)
        {
            //Do nothing
        }
    }
}
