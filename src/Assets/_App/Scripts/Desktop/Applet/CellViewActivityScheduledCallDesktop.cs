/*
 * Shows one scheduled call activity as a card and lets the user join, reschedule or cancel that
 * call. After the base class has loaded the customer, the card listens for updates to the call
 * record if the activity has a call id. Each update stores the call in `call` and redraws the
 * card. `Display` shows either the coming-up panel, with a countdown and reschedule and cancel
 * buttons, or the ready-to-join panel. When the countdown ends, `Display` runs again, so the card
 * can switch panels. Cancelling deletes the call, then the activity, and then passes this card to
 * the owner's callback.
 */
using System;
using App;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Desktop
{
    public class CellViewActivityScheduledCallDesktop : CellViewActivityDesktop
    {
        public GameObject PanelComingUp;
        public GameObject PanelReadyToJoin;
        public TMP_Text CustomerNameLabel;
        public TMP_Text DateTimeLabel;
        public TMP_Text CustomerNameLabel2;
        public TMP_Text DateTimeLabel2;
        public TMP_Text TimeLeftLabel;
        public Button JoinCallButton;
        public Button CancelCallButton;
        public Button RescheduleCallButton;
        public Countdown Countdown;
        public RectTransform CountdownRect;
        /// <summary>
        /// Set only by the two-argument `SetData` and called without a null check in
        /// `OnCancelCallSuccess`, so a card that can be cancelled must be bound through that
        /// overload.
        /// </summary>
        private Action<CellViewActivityDesktop> OnCallDeleted;
        /// <summary>
        /// The latest snapshot from the listener; it is null until the first update arrives and
        /// after `Clear`, and each user action checks it through `IsCallValid`.
        /// </summary>
        private Call call;
        /// <summary>
        /// Holds the subscription so that `OnDisable` can stop it; it stays null when the activity
        /// has no call id.
        /// </summary>
        private Call callListener;

        /// <summary>
        /// Anchored x positions used by `CheckTimeLeftPosition`: right (-376) when the date label
        /// contains "Today", left (-524) otherwise.
        /// </summary>
        private int _countDownLeftPos = -524;
        private int _countDownRightPos = -376;

        /// <summary>
        /// Subscriptions here are matched one for one in `OnDisable`, so enabling the card again
        /// does not register the handlers twice.
        /// </summary>
        private void OnEnable()
        {
            CancelCallButton.onClick.AddListener(OnCancelCallButtonClick);
            RescheduleCallButton.onClick.AddListener(OnReScheduleCallButtonClick);
            JoinCallButton.onClick.AddListener(OnJoinCallButtonClick);
            Countdown.ReachedTargetDateTime.AddListener(CountdownReachedTargetDateTime);
        }

        private void OnDisable()
        {
            CancelCallButton.onClick.RemoveListener(OnCancelCallButtonClick);
            RescheduleCallButton.onClick.RemoveListener(OnReScheduleCallButtonClick);
            JoinCallButton.onClick.RemoveListener(OnJoinCallButtonClick);
            if (callListener != null)
            {
                callListener.StopListening();
            }

            Countdown.ReachedTargetDateTime.RemoveListener(CountdownReachedTargetDateTime);
        }

        /// <summary>
        /// Runs every frame because the date label text can change whenever `Display` runs.
        /// </summary>
        private void Update()
        {
            CheckTimeLeftPosition();
        }

        /// <summary>
        /// Keeps the deletion callback that `OnCancelCallSuccess` uses to remove this card from its
        /// list.
        /// </summary>
        public void SetData(DataActivityDesktop data, Action<CellViewActivityDesktop> onCallDeleted)
        {
            SetData(data);
            this.data = data;
            OnCallDeleted = onCallDeleted;
        }

        /// <summary>
        /// The call is fetched only after the customer has loaded, because `Display` reads
        /// `customer.FullName`.
        /// </summary>
        protected override void OnGetCustomerSuccess(User customer)
        {
            base.OnGetCustomerSuccess(customer);
            //Some activity might not have call id when this card is android
            if (!string.IsNullOrEmpty(data.Activity.CallId))
            {
                GetActivityCall();
            }
        }

        /// <summary>
        /// Every snapshot replaces `call` and redraws the card, so it follows later changes to the
        /// record; an error reports a load failure and nothing is displayed.
        /// </summary>
        private void GetActivityCall()
        {
            callListener = new Call(data.Activity.CallId);
            callListener.GetAndListenForUpdates<Call>(call =>
            {
                this.call = call;
                Display();
                DataLoaded();
            }, error =>
            {
                DataLoadedError("Call cancelled");
            });
        }


        /// <summary>
        /// Example: the call cannot be joined yet, so the countdown runs to `CanBeginDateTime` in
        /// the user's local time. When it ends, `CountdownReachedTargetDateTime` calls this again,
        /// and if `CanJoin` is now true the card switches to the ready panel.
        /// </summary>
        private void Display()
        {
            //Validate call
            if (!IsCallValid())
            {
                return;
            }

            //Title panel is common to all 
            string title = "Call with <b>" + customer.FullName + "</b>";
            if (call.CanJoin(_sm.AuthManager.User))
            {
                PanelComingUp.SetActive(false);
                PanelReadyToJoin.SetActive(true);
                // In the ready panel, joining is disabled once the activity is completed or the
                // call has expired for this user.
                if (data.Activity.IsCompleted || call.HasExpired(_sm.AuthManager.User))
                {
                    CustomerNameLabel2.text = GetStrikethrough(title);
                    DateTimeLabel2.text = GetStrikethrough(call.GetScheduledDateTimeFormatted(_sm.AuthManager.User));
                    JoinCallButton.interactable = false;
                }
                else
                {
                    CustomerNameLabel2.text = title;
                    DateTimeLabel2.text = call.GetScheduledDateTimeFormatted(_sm.AuthManager.User);
                    JoinCallButton.interactable = true;
                }
            }
            else
            {
                // The countdown starts even for a completed activity; only the labels and buttons
                // below depend on completion.
                Countdown.ShowAndUpdateCountdown(call.CanBeginDateTime.ToLocalTime(_sm.AuthManager.User));
                PanelComingUp.SetActive(true);
                PanelReadyToJoin.SetActive(false);
                if (data.Activity.IsCompleted)
                {
                    RescheduleCallButton.interactable = false;
                    CancelCallButton.interactable = false;
                    CustomerNameLabel.text = GetStrikethrough(title);
                    DateTimeLabel.text = GetStrikethrough(call.GetScheduledDateTimeFormatted(_sm.AuthManager.User));
                    TimeLeftLabel.text = "Call completed";
                }
                else
                {
                    RescheduleCallButton.interactable = true;
                    CancelCallButton.interactable = true;
                    CustomerNameLabel.text = title;
                    DateTimeLabel.text = call.GetScheduledDateTimeFormatted(_sm.AuthManager.User);
                    // Clears any "Call completed" text that an earlier redraw of this card may
                    // have set.
                    TimeLeftLabel.text = "";
                }
            }
        }

        /// <summary>
        /// Drops the snapshot so that actions report the call as missing; the listener keeps
        /// running and the next update sets `call` again.
        /// </summary>
        public void Clear()
        {
            call = null;
        }

        public void CountdownReachedTargetDateTime()
        {
            Display();
        }

        /// <summary>
        /// Example: the label reads "Today 3:00 PM" and x is -524, so x becomes -376. If x is
        /// already at the target, the early returns skip the write. Nothing happens while the
        /// coming-up panel is hidden.
        /// </summary>
        private void CheckTimeLeftPosition()
        {
            if (!PanelComingUp.activeInHierarchy) return;
            bool isTodayCall = DateTimeLabel.text.Contains("Today", StringComparison.InvariantCultureIgnoreCase);

            // Determine current state
            bool currentlyRight = Mathf.Approximately(CountdownRect.anchoredPosition.x, _countDownRightPos);
            bool currentlyLeft = Mathf.Approximately(CountdownRect.anchoredPosition.x, _countDownLeftPos);

            // Early exits if no change needed
            if (isTodayCall && currentlyRight) return;
            if (!isTodayCall && currentlyLeft) return;

            // Update position
            Vector2 newPos = CountdownRect.anchoredPosition;
            newPos.x = isTodayCall ? _countDownRightPos : _countDownLeftPos;
            CountdownRect.anchoredPosition = newPos;
        }


        #region CallActions

        /// <summary>
        /// The online check runs first, then the permission check; `JoinCall` runs only if the
        /// permissions are granted, and `OnPermissionsFailed` runs otherwise.
        /// </summary>
        private void OnJoinCallButtonClick()
        {
            _sm.AppManager.ExecuteIfOnline(() =>
            {
                //Check and request permissions.
                _sm.PermissionManager.CheckCallPermissions(
                    JoinCall,
                    OnPermissionsFailed);
            });
        }

        /// <summary>
        /// The checks run in order (call present, not already on a call, screen not being
        /// captured), and only then does the state change to the call state with this call's id.
        /// </summary>
        private void JoinCall()
        {
            //validate call
            if (!IsCallValid())
            {
                return;
            }

            //Return if already on a call
            if (DesktopCallState.IsOnCall)
            {
                string errorMessage = "Could not join to call. You are already on a call";
                _sm.Popup_ErrorMessagePopup.Display(errorMessage);
                Debug.LogError(errorMessage);
                return;
            }

            //check if screen is being captured already
            if (IOSBroadcastBridge.CheckIfScreenIsCaptured())
            {
                _sm.GotIt_Popup.Open("Broadcasting detected. Can't execute action while broadcasting. Please stop it using iOS Control Center");
                return;
            }

            _sm.ChangeState(_sm.callState, call.Id, true);
        }

        /// <summary>
        /// Explains that camera and microphone access is needed and offers a Settings button
        /// alongside Cancel.
        /// </summary>
        private void OnPermissionsFailed()
        {
            _sm.Popup_ConfirmationPopup_PermissionRequirement.Display(false, false, "Cancel", "Settings",
                "To join the video call, AxioAR needs access to your camera and microphone.\n\nPlease enable these permissions in your device settings to continue.",
                () =>
                {
                }
                , OpenSettingsClicked);
        }

        private void OpenSettingsClicked()
        {
        }

        /// <summary>
        /// Passes the current call snapshot and the activity's customer id to the schedule panel.
        /// </summary>
        private void OnReScheduleCallButtonClick()
        {
            //Validate call
            if (!IsCallValid())
            {
                return;
            }

            //Open Schedule Panel
            _sm.salespersonSchedulePanel.Open(call, data.Activity.CustomerId);
        }

        /// <summary>
        /// The popup shows the activity's scheduled time, not the call's, and confirming leads to
        /// `OnButtonConfirmCancelCallClicked`.
        /// </summary>
        private void OnCancelCallButtonClick()
        {
            //Validate call
            if (!IsCallValid())
            {
                return;
            }

            //Open confirmation popup
            _sm.Popup_ConfirmationPopup_TitleSubtitleDatetime.Display(
                false,
                false,
                "Cancel call",
                "Don't do it",
                "Are you sure that you want to cancel this call?",
                _sm.AuthManager.User.FirstName + " " + _sm.AuthManager.User.LastName,
                data.Activity.ScheduledDateTime,
                data.Activity.ScheduledDateTime,
                _sm.AuthManager.User,
                OnButtonConfirmCancelCallClicked);
        }

        /// <summary>
        /// Checks again because `call` may have been cleared while the popup was open.
        /// </summary>
        private void OnButtonConfirmCancelCallClicked()
        {
            //Validate call
            if (!IsCallValid())
            {
                return;
            }

            call.DeleteFromDb(OnCallDeletedSuccess);
        }

        /// <summary>
        /// The activity is deleted only after the call deletion succeeds, so a failed call deletion
        /// leaves both records in place.
        /// </summary>
        private void OnCallDeletedSuccess()
        {
            data.Activity.DeleteFromDb(OnCancelCallSuccess);
        }


        /// <summary>
        /// Runs after both deletions; the callback lets the owner remove this card.
        /// </summary>
        private void OnCancelCallSuccess()
        {
            AppManager.SetLoadingScreen(false);
            _sm.Popup_SuccessMessagePopup.Display("Successfully cancelled call");
            //delete activity from list
            OnCallDeleted(this);
        }

        /// <summary>
        /// Logs the missing call id and shows it in an error popup, so each action fails visibly
        /// instead of dereferencing null.
        /// </summary>
        private bool IsCallValid()
        {
            if (call == null)
            {
                string errorMsg = "Could not find the call with id:" + data.Activity.CallId;
                Debug.LogError(errorMsg);
                _sm.Popup_ErrorMessagePopup.Display(errorMsg, 3);

                return false;
            }

            return true;
        }

        #endregion
    }
}
