/*
 * Adds date and time labels to the title-and-subtitle popup after the base Display has filled the
 * rest. The date and time arrive as separate DateTime values, and each goes through its own
 * DateTimeUtility formatter together with the user.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ConfirmationPopup_TitleSubtitleDatetime : ConfirmationPopup_TitleSubtitle
    {
        public TMP_Text DateLabel;
        public TMP_Text TimeLabel;

        public void Display(bool cancelButtonOutline, bool confirmButtonOutline, string cancelButtonText, string confirmButtonText, string title, string subtitle, DateTime date, DateTime time, User user, CancelButtonPress onCancelButtonClicked, ConfirmButtonPress onConfirmButtonClicked = null, bool showBackButton = true)
        {
            Display(cancelButtonOutline, confirmButtonOutline, cancelButtonText, confirmButtonText, title, subtitle, onCancelButtonClicked, onConfirmButtonClicked, showBackButton);

            DateLabel.text = DateTimeUtility.GetFormattedDate_UTCtoLocalTime_Long(date, user);
            TimeLabel.text = DateTimeUtility.GetFormattedTime_UTCtoLocalTime(time, user);
        }
    }
}
