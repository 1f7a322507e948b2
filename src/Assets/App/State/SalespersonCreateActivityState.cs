/*
 * Lets a salesperson create a task activity with a name, a due date and a customer, then save it.
 * Enter shows the canvas, subscribes the form's handlers (Exit unsubscribes the same set), resets
 * the form, and starts a coroutine that fills the customer dropdown with users matching the
 * signed-in user's id and company. The Today, Tomorrow and calendar handlers write selectedDate.
 * The name field and dropdown decide whether the create button is enabled. The create click builds
 * an Activity from the form and calls the state machine's Back once the save succeeds.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Aldalix.FiniteStateMachine;

namespace App
{
    public class SalespersonCreateActivityState : State
    {
        #region Members
        private AppStateMachine _sm;
        private float calendarSize;
        private float buttonYPos;
        /// <summary>
        /// Due date in universal time. Every date handler overwrites it, and the create click
        /// passes it to the new Activity.
        /// </summary>
        private DateTime selectedDate;
        /// <summary>
        /// Button position used while the calendar is hidden, so the button fills the space the
        /// calendar leaves.
        /// </summary>
        private Vector2 buttonUpPos;
        /// <summary>
        /// Button position used while the calendar is shown, captured once in the constructor from
        /// the layout.
        /// </summary>
        private Vector2 buttonOriginalPos;
        /// <summary>
        /// Label of the dropdown's first option. Index 0 means no customer, so dropdown index i
        /// maps to customers[i - 1].
        /// </summary>
        private const string DefaultCustomerDropdownValue = "None";
        /// <summary>
        /// Users loaded on Enter, in the same order as the dropdown options after the first.
        /// </summary>
        private List<User> customers = new List<User>();
        #endregion

        #region State Callbacks
        public SalespersonCreateActivityState(AppStateMachine stateMachine) : base("SalespersonCreateActivityState", stateMachine)
        {
            _sm = stateMachine;
            buttonOriginalPos = _sm.SalespersonViewsCreateActivity_Button_CreateActivity.GetComponent<RectTransform>().anchoredPosition;
            // X is set to 0, and Y is raised by the calendar's height. For example, a button at y
            // -400 with a 300-high calendar ends up at y -100.
            buttonUpPos = new Vector2(0, _sm.SalespersonViewsCreateActivity_Button_CreateActivity.GetComponent<RectTransform>().anchoredPosition.y + _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.GetComponent<RectTransform>().sizeDelta.y);
        }

        #region Lifecycle
        public override void Enter()
        {
            base.Enter();

            //Screen open

            _sm.SalespersonViewsCreateActivity_Canvas.enabled = true;

            // Handlers are added on every Enter and removed in Exit. Without the removal, each
            // return to this screen would stack another subscription and fire every handler again.
            _sm.SalespersonViewsCreateActivity_Toggle_Today.onValueChanged.AddListener(OnToggleTodayChanged);
            _sm.SalespersonViewsCreateActivity_Toggle_Tomorrow.onValueChanged.AddListener(OnToggleTomorrowChanged);
            _sm.SalespersonViewsCreateActivity_Toggle_SelectDate.onValueChanged.AddListener(OnToggleSelectDate);

            _sm.SalespersonViewsCreateActivity_InputField_NameOfActivity.onValueChanged.AddListener(OnInputChanged);
            _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.OnCalendarDayClickEvent.AddListener(OnSelectDate);

            _sm.SalespersonViewsCreateActivity_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsCreateActivity_Button_CreateActivity.onClick.AddListener(OnButtonCreateActivityClicked);
            _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.onValueChanged.AddListener(OnCustomerDropdownValueChanged);

            _sm.SalespersonViewsCreateActivity_InputField_NameOfActivity.text = "";
            _sm.SalespersonViewsCreateActivity_Toggle_SelectDate.isOn = true;
            _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.gameObject.SetActive(true);
            _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.GoToToday();
            // Sets selectedDate and the date label to today's calendar day.
            OnSelectDate(_sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.GetSelectedDate());

            // Stays disabled until a name is typed and a customer is chosen, which
            // UpdateMainActionInteractibility checks.
            _sm.SalespersonViewsCreateActivity_Button_CreateActivity.interactable = false;

            // Reset to 0 before the options are cleared. The dropdown stays empty until the
            // coroutine callback adds options.
            _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.value = 0;
            _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.ClearOptions();

            _sm.SalespersonViewsCreateActivity_Scrollbar.value = 1;

            // Loads users filtered on AssociatedUserId and CompanyId, using the signed-in user's
            // values. The success callback fills the dropdown, and the error callback leaves the
            // screen.
            _sm.StartCoroutine(new User().GetAllWithTask<User>(new Action<List<User>>((customers) =>
            {
                // Replaces the cached list so indices stay aligned with the options built below.
                this.customers = customers;
                _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.options.Add(new TMP_Dropdown.OptionData() { text = DefaultCustomerDropdownValue });

                for (int i = 0; i < customers.Count; i++)
                {
                    // Uses the email as the label when FullName is null or empty.
                    _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.options.Add(new TMP_Dropdown.OptionData() { text = string.IsNullOrEmpty(customers[i].FullName) ? customers[i].Email : customers[i].FullName });
                }

                // Options were added to the list directly, so the caption is refreshed after
                // selecting "None".
                _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.value = 0;
                _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.RefreshShownValue();

                AppManager.SetLoadingScreen(false);
            }),
            new Action<string>((error) =>
            {
                // On a failed load the error text is ignored and the screen is left.
                _sm.Back();
            }),
            new Dictionary<string, string>
            {
                { nameof(User.AssociatedUserId), _sm.AuthManager.User.Id},
                { nameof(User.CompanyId), _sm.AuthManager.User.CompanyId},
            },
            null, true, true, 3, 0));
        }

        public override void Exit()
        {
            base.Exit();

            _sm.SalespersonViewsCreateActivity_Canvas.enabled = false;

            _sm.SalespersonViewsCreateActivity_Toggle_Today.onValueChanged.RemoveListener(OnToggleTodayChanged);
            _sm.SalespersonViewsCreateActivity_Toggle_Tomorrow.onValueChanged.RemoveListener(OnToggleTomorrowChanged);
            _sm.SalespersonViewsCreateActivity_Toggle_SelectDate.onValueChanged.RemoveListener(OnToggleSelectDate);

            _sm.SalespersonViewsCreateActivity_InputField_NameOfActivity.onValueChanged.RemoveListener(OnInputChanged);
            _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.OnCalendarDayClickEvent.RemoveListener(OnSelectDate);

            _sm.SalespersonViewsCreateActivity_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsCreateActivity_Button_CreateActivity.onClick.RemoveListener(OnButtonCreateActivityClicked);
            _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.onValueChanged.RemoveListener(OnCustomerDropdownValueChanged);
        }

        public override bool Validate()
        {
            return true;
        }

        /// <summary>
        /// Empties the cached customers. Enter replaces the list anyway when its load succeeds.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            customers.Clear();
        }
        #endregion
        #endregion

        #region Events
        #region Buttons
        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnButtonCreateActivityClicked()
        {
            // Creates a TASK activity for the signed-in user's company and id. The customer is
            // taken at dropdown index minus one because index 0 is "None", so a value of 2 gives
            // customers[1]. The button is only interactable when the value is not 0. Only a
            // success callback is given, and it hides the loading screen and goes back.
            _sm.StartCoroutine(new Activity(
               _sm.SalespersonViewsCreateActivity_InputField_NameOfActivity.text,
               ActivityTypes.TASK,
               _sm.AuthManager.User.CompanyId,
               customers[_sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.value - 1].Id,
               _sm.AuthManager.User.Id,
               null,
               null,
               selectedDate).AddOrUpdateDbWithTask(new FirestoreCollection.OnAddedSuccess(() =>
               {
                   AppManager.SetLoadingScreen(false);
                   _sm.Back();
               }), null, null));
        }
        #endregion

        #region Forms
        private void OnToggleTodayChanged(bool changed)
        {
            if (changed)
            {
                // Keeps the current time of day rather than the end of the day, then hides the
                // calendar and moves the button up.
                selectedDate = DateTimeUtility.ToUniversalTime(DateTime.Now, _sm.AuthManager.User);

                _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.gameObject.SetActive(false);
                _sm.SalespersonViewsCreateActivity_Button_CreateActivity.GetComponent<RectTransform>().anchoredPosition = buttonUpPos;
            }
        }

        private void OnToggleTomorrowChanged(bool changed)
        {
            if (changed)
            {
                // Same as Today, but one day ahead at the current time of day.
                selectedDate = DateTimeUtility.ToUniversalTime(DateTime.Now.AddDays(1), _sm.AuthManager.User);

                _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.gameObject.SetActive(false);
                _sm.SalespersonViewsCreateActivity_Button_CreateActivity.GetComponent<RectTransform>().anchoredPosition = buttonUpPos;
            }
        }

        private void OnToggleSelectDate(bool changed)
        {
            if (changed)
            {
                // Returns the calendar to today and reuses OnSelectDate so the date and label
                // match what the calendar shows.
                _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.GoToToday();
                OnSelectDate(_sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.GetSelectedDate());

                _sm.SalespersonViewsCreateActivity_CalendarPicker_Calendar.gameObject.SetActive(true);
                _sm.SalespersonViewsCreateActivity_Button_CreateActivity.GetComponent<RectTransform>().anchoredPosition = buttonOriginalPos;
            }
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
            // Adds 23:59:59 so a day picked at midnight becomes the last second of that day before
            // conversion. The label shows the unconverted date as MM/dd/yyyy.
            selectedDate = DateTimeUtility.ToUniversalTime(dt.Add(new TimeSpan(23, 59, 59)), _sm.AuthManager.User);
            _sm.SalespersonViewsCreateActivity_Text_SelectedDateLabel.text = dt.ToString("MM/dd/yyyy");
        }
        #endregion
        #endregion

        #region Local Methods
        private void UpdateMainActionInteractibility()
        {
            // A name made only of whitespace counts as empty. Dropdown value 0 is the "None"
            // option, so both a name and a real customer are required.
            if (_sm.SalespersonViewsCreateActivity_InputField_NameOfActivity.text.Trim() == "" || _sm.SalespersonViewsCreateActivity_Dropdown_AssociatedCustomer.value == 0)
            {
                _sm.SalespersonViewsCreateActivity_Button_CreateActivity.interactable = false;
            }
            else
            {
                _sm.SalespersonViewsCreateActivity_Button_CreateActivity.interactable = true;
            }
        }
        #endregion
    }
}
