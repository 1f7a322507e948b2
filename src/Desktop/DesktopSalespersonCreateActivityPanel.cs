/*
 * Drives the salesperson's create-activity panel, a plain class that works on UI elements held by
 * the state machine. Open wires the toggles, calendar, name field, buttons, dropdown and
 * outside-click closing, and resets the form to today's date in calendar mode. It also loads the
 * salesperson's customers into the customer dropdown, behind a leading None entry. The date
 * toggles and the calendar keep selectedDate and the panel height in step, while name and dropdown
 * changes decide whether the create button is enabled. Creating saves a task activity for the
 * chosen customer and closes with the close callback; back, outside clicks and a failed customer
 * load close without it.
 */
using App;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Desktop
{
    public class DesktopSalespersonCreateActivityPanel
    {
        private DesktopStateMachine _sm;

        /// <summary>
        /// Due time of the new activity, converted to universal time for the signed-in user by
        /// DateTimeUtility.
        /// </summary>
        private DateTime selectedDate;

        private const string DefaultCustomerDropdownValue = "None";

        private Action _onClose;
        /// <summary>
        /// Guards Close, so repeated closes, for example from back and then an outside click, do
        /// nothing after the first.
        /// </summary>
        private bool _isOpen;

        /// <summary>
        /// Customers in dropdown order: dropdown index i+1 holds customers[i], because index 0 is
        /// the None entry.
        /// </summary>
        List<User> customers = new List<User>();

        /// <summary>
        /// Content panel heights: the minimized height is used when Today or Tomorrow hides the
        /// calendar, the maximized height when the calendar is shown.
        /// </summary>
        private float minimizedContentSize = 440f;
        private float maximizedContentSize = 823f;

        public DesktopSalespersonCreateActivityPanel(DesktopStateMachine stateMachine)
        {
            _sm = stateMachine;
        }

        public void Open(Action onClose = null)
        {
            _onClose = onClose;
            _isOpen = true;
            _sm.SalespersonViewsCreateActivity_Canvas.enabled = true;
            _sm.SalespersonViewsCreateActivity_Toggle_Today.onValueChanged.AddListener(OnToggleTodayChanged);
            _sm.SalespersonViewsCreateActivity_Toggle_Tomorrow.onValueChanged.AddListener(OnToggleTomorrowChanged);
            _sm.SalespersonViewsCreateActivity_Toggle_SelectDate.onValueChanged.AddListener(OnToggleSelectDate);
            _sm.SalespersonViewsCreateActivity_InputField_NameOfActivity.onValueChanged.AddListener(OnInputChanged);
            _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.OnCalendarDayClickEvent.AddListener(OnSelectDate);
            _sm.SalespersonViewsCreateActivity_Button_Back.onClick.AddListener(OnButtonCloseClicked);
            _sm.SalespersonViewsCreateActivity_Button_CreateActivity.onClick.AddListener(OnButtonCreateActivityClicked);
            _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.onValueChanged.AddListener(OnCustomerDropdownValueChanged);
            _sm.SalespersonViewsCreateActivity_OutSideClickChecker.AddListener(OnButtonCloseClicked);

            _sm.SalespersonViewsCreateActivity_InputField_NameOfActivity.text = "";
            // Starts in pick-a-date mode; the calendar is moved to today and OnSelectDate is
            // called directly, so selectedDate and its label are set without relying on a toggle
            // event.
            _sm.SalespersonViewsCreateActivity_Toggle_SelectDate.isOn = true;
            _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.gameObject.SetActive(true);
            _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.GoToToday();
            OnSelectDate(_sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.GetSelectedDate());
            // Create stays disabled until UpdateMainActionInteractibility finds both a name and a
            // customer.
            _sm.SalespersonViewsCreateActivity_Button_CreateActivity.interactable = false;
            _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.value = 0;
            // The options are emptied here and refilled when the customer request returns.
            _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.ClearOptions();

            _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.Display();

            User user = new User();
            // Customers are requested filtered by the signed-in user as the associated user and by
            // that user's company.
            _sm.StartCoroutine(user.GetAllWithTask<User>(customers =>
            {
                this.customers = customers;

                // None goes first so that dropdown value 0 means no customer is chosen.
                _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.options
                    .Add(new TMP_Dropdown.OptionData { text = DefaultCustomerDropdownValue });

                for (int ctr = 0; ctr < customers.Count; ctr++)
                {
                    User customer = customers[ctr];
                    // Each option shows the customer's full name, or the email when the name is
                    // null or empty.
                    _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.options
                        .Add(new TMP_Dropdown.OptionData
                        {
                            text = (string.IsNullOrEmpty(customer.FullName)) ? customer.Email : customer.FullName
                        });
                }
                _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.value = 0;
                _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.RefreshShownValue();

                App.AppManager.SetLoadingScreen(false);
            }, error =>
            {
                // A failed load closes the panel without running the onClose callback.
                Close(true);
            }, new Dictionary<string, string>
            {
                { "AssociatedUserId", _sm.AuthManager.User.Id },
                { "CompanyId", _sm.AuthManager.User.CompanyId }
            }));
        }

        public void Close(bool suppressOnClose = false)
        {
            if (!_isOpen) return;
            _sm.SalespersonViewsCreateActivity_Canvas.enabled = false;
            _sm.SalespersonViewsCreateActivity_Toggle_Today.onValueChanged.RemoveListener(OnToggleTodayChanged);
            _sm.SalespersonViewsCreateActivity_Toggle_Tomorrow.onValueChanged.RemoveListener(OnToggleTomorrowChanged);
            _sm.SalespersonViewsCreateActivity_Toggle_SelectDate.onValueChanged.RemoveListener(OnToggleSelectDate);
            _sm.SalespersonViewsCreateActivity_InputField_NameOfActivity.onValueChanged.RemoveListener(OnInputChanged);
            _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.OnCalendarDayClickEvent.RemoveListener(OnSelectDate);
            _sm.SalespersonViewsCreateActivity_Button_Back.onClick.RemoveListener(OnButtonCloseClicked);
            _sm.SalespersonViewsCreateActivity_Button_CreateActivity.onClick.RemoveListener(OnButtonCreateActivityClicked);
            _sm.SalespersonViewsCreateActivity_OutSideClickChecker.RemoveListener(OnButtonCloseClicked);

            customers.Clear();
            // onClose fires only for an unsuppressed close, which happens after an activity is
            // created; back, outside clicks and a load failure pass true.
            if (!suppressOnClose)
            {
                _onClose?.Invoke();
            }
            // The callback is dropped after one close so that a later Close cannot call it again.
            _onClose = null;
            _isOpen = false;
        }

        private void OnButtonCloseClicked()
        {
            Close(true);
        }

        private void OnButtonCreateActivityClicked()
        {
            // customers[value - 1] relies on the create button being enabled only for values above
            // 0, so dropdown option 1 maps to customers[0].
            Activity activity = new Activity(
                    _sm.SalespersonViewsCreateActivity_InputField_NameOfActivity.text,
                    ActivityTypes.TASK,
                    _sm.AuthManager.User.CompanyId,
                    customers[_sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.value - 1].Id,
                    _sm.AuthManager.User.Id,
                    null,
                    null,
                    selectedDate
                );
            _sm.StartCoroutine(activity.AddOrUpdateDbWithTask(() =>
            {
                App.AppManager.SetLoadingScreen(false);
                // Closing without arguments lets onClose run once the activity is saved.
                Close();
            }));
        }

        private void OnToggleTodayChanged(bool changed)
        {
            if (!changed) return;

            // Today uses the current moment as the due time, not the end of the day.
            selectedDate = DateTimeUtility.ToUniversalTime(DateTime.Now, _sm.AuthManager.User);

            _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.gameObject.SetActive(false);

            // sizeDelta is a struct, so it is copied, changed and assigned back to resize the
            // panel.
            var contentSize = _sm.SalespersonViewsCreateActivity_Rect_ContentPanel.sizeDelta;
            contentSize.y = minimizedContentSize;
            _sm.SalespersonViewsCreateActivity_Rect_ContentPanel.sizeDelta = contentSize;
        }

        private void OnToggleTomorrowChanged(bool changed)
        {
            if (!changed) return;

            // Tomorrow is the current time plus one day, so 15:00 now gives 15:00 tomorrow before
            // conversion.
            selectedDate = DateTimeUtility.ToUniversalTime(DateTime.Now.AddDays(1), _sm.AuthManager.User);

            _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.gameObject.SetActive(false);

            var contentSize = _sm.SalespersonViewsCreateActivity_Rect_ContentPanel.sizeDelta;
            contentSize.y = minimizedContentSize;
            _sm.SalespersonViewsCreateActivity_Rect_ContentPanel.sizeDelta = contentSize;
        }

        private void OnToggleSelectDate(bool changed)
        {
            if (!changed) return;

            // Switching back to the calendar resets it to today and reapplies that day, replacing
            // a value set by Today or Tomorrow.
            _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.GoToToday();
            OnSelectDate(_sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.GetSelectedDate());

            _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.gameObject.SetActive(true);

            var contentSize = _sm.SalespersonViewsCreateActivity_Rect_ContentPanel.sizeDelta;
            contentSize.y = maximizedContentSize;
            _sm.SalespersonViewsCreateActivity_Rect_ContentPanel.sizeDelta = contentSize;
        }

        private void OnInputChanged(string value)
        {
            UpdateMainActionInteractibility();
        }

        private void OnCustomerDropdownValueChanged(int value)
        {
            UpdateMainActionInteractibility();
        }

        private void OnSelectDate(DateTime dt)
        {
            // Adds 23:59:59 to the picked day, so a day picked at midnight becomes its last second
            // before conversion to universal time; the label shows month/day/year.
            selectedDate = DateTimeUtility.ToUniversalTime(dt.Add(new TimeSpan(23, 59, 59)), _sm.AuthManager.User);
            _sm.SalespersonViewsCreateActivity_Text_SelectedDateLabel.text = dt.ToString("MM/dd/yyyy");
        }

        private void UpdateMainActionInteractibility()
        {
            // Handle when empty name field
            if (_sm.SalespersonViewsCreateActivity_InputField_NameOfActivity.text.Trim() == "" ||
                _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.value == 0)
            {
                // Blocks creation when the trimmed name is empty or the None entry is chosen.
                _sm.SalespersonViewsCreateActivity_Button_CreateActivity.interactable = false;
                return;
            }
            _sm.SalespersonViewsCreateActivity_Button_CreateActivity.interactable = true;
        }
    }

    /// <summary>
    /// Forwards to Close() with its default argument, so the onClose callback runs; the instant
    /// flag is not used.
    /// </summary>
    public static class DesktopSalespersonCreateActivityPanelCallForms
    {
        // instant: the panel has no close animation, it always closes at once
        public static void Close(this DesktopSalespersonCreateActivityPanel panel, bool instant) => panel.Close();
    }
}
