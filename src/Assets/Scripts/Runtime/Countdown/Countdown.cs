/*
 * Counts down to a target time, recomputing the remaining time from the local clock every frame
 * and writing it into whichever of three optional text labels are assigned. ShowAndUpdateCountdown
 * starts the count and HideCountdown stops it and blanks the labels. When the target passes, the
 * event fires once and the labels keep their last text.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using TMPro;


namespace App
{
    public class Countdown : AppComponent
    {
        public string DescriptionPostfix = " starts in";
        public UnityEvent ReachedTargetDateTime = new UnityEvent();
        public TMP_Text TimeLabel;
        public TMP_Text DescriptionLabel;
        public TMP_Text DescriptionTimeLabel;

        public string DescriptionPrefix;

        private TimeSpan timeRemaining;
        private bool timerIsRunning = false;

        DateTime targetDateTime;

        void Update()
        {
            if (timerIsRunning)
            {
                // Recomputed from the clock each frame rather than decremented, so dropped frames
                // or pauses never make the display drift.
                timeRemaining = targetDateTime - DateTime.Now;

                if (timeRemaining.TotalSeconds > 0)
                {
                    DisplayTime(timeRemaining);
                }
                else
                {
                    // timerIsRunning is cleared right after, so the event fires only once per call
                    // to ShowAndUpdateCountdown.
                    ReachedTargetDateTime.Invoke();
                    timeRemaining = TimeSpan.Zero;
                    timerIsRunning = false;
                }
            }
        }

        void DisplayTime(TimeSpan timeRemaining)
        {
            string descriptionText = "";
            string clockText = "";

            // A zero span leaves both strings empty, which is how HideCountdown clears the labels.
            if (timeRemaining != TimeSpan.Zero)
            {
                if (timeRemaining.TotalDays >= 365)
                {
                    descriptionText = DescriptionPrefix + DescriptionPostfix;
                    // The "00" format rounds, so 400 days gives 400 / 365.2425 ≈ 1.095, shown as
                    // "01 years".
                    clockText = string.Format("{0:00} years", timeRemaining.TotalDays / 365.2425);
                }
                else if (timeRemaining.TotalDays >= 1)
                {
                    descriptionText = DescriptionPrefix + DescriptionPostfix;
                    // Days counts whole days only, so 1.9 days shows "1 day".
                    if (timeRemaining.Days == 1)
                    {
                        clockText = string.Format("{0:0} day", timeRemaining.Days);
                    }
                    else
                    {
                        clockText = string.Format("{0:0} days", timeRemaining.Days);
                    }
                }
                else if(timeRemaining.TotalMinutes > 60 && timeRemaining.TotalDays < 1)
                {
                    // Under a day, so Hours stays within 0–23; for example, 1h30m5s shows
                    // "01:30:05".
                    clockText = string.Format("{0:00}:{1:00}:{2:00}", timeRemaining.Hours, timeRemaining.Minutes, timeRemaining.Seconds);
                    descriptionText = DescriptionPrefix + DescriptionPostfix;

                }
                else if(timeRemaining.TotalMinutes <= 60)
                {
                    clockText = String.Format("{0:00}:{1:00}", timeRemaining.Minutes, timeRemaining.Seconds);
                    descriptionText = DescriptionPrefix + DescriptionPostfix;
                }
            }

            if (TimeLabel != null)
            {
                TimeLabel.text = clockText;
            }
            if (DescriptionLabel != null)
            {
                DescriptionLabel.text = descriptionText;
            }
            if (DescriptionTimeLabel != null)
            {
                // The bold tags rely on the label rendering rich text.
                DescriptionTimeLabel.text = descriptionText + " <b>" + clockText + "</b>";
            }
        }

        public void ShowAndUpdateCountdown(DateTime targetDateTime)
        {
            // Calling again replaces the target and restarts, so the event can fire again.
            this.targetDateTime = targetDateTime;
            timerIsRunning = true;
        }
        public void HideCountdown()
        {
            timerIsRunning = false;

            DisplayTime(TimeSpan.Zero);
        }

    }
}
