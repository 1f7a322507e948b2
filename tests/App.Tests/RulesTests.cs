/*
 * Checks the time-zone helpers, the call-to-action and late-activity labels, and the online guard,
 * using fixed inputs and exact expected strings. The time cases convert one UTC instant both ways
 * and format it in two zones. The last test changes the static reachability setting, which later
 * tests also read, so it restores that setting at the end.
 */
using System;
using UnityEngine;
using Xunit;

namespace App.Tests
{
    // The rules the screens rest on: times in the user's zone, the call-to-action labels, late activities, being online.
    public class RulesTests
    {
        [Fact]
        public void TimesAreShownInTheUsersZoneAndSavedBackInUtc()
        {
            var user = new User { TimeZoneId = "America/New_York" };
            // 03:30 UTC on 1 January is 22:30 on 31 December in New York (UTC-5 in winter), so the
            // date rolls back a day.
            var utc = new DateTime(2024, 1, 1, 3, 30, 0, DateTimeKind.Utc);

            Assert.Equal(new DateTime(2023, 12, 31, 22, 30, 0), utc.ToLocalTime(user));
            Assert.Equal("12/31/2023 10:30 PM", DateTimeUtility.GetFormattedDateTime_UTCtoLocalTime(utc, user));
            // Converting the local 22:30 back through the same user must give the original UTC
            // instant.
            Assert.Equal(utc, DateTimeUtility.ToUniversalTime(new DateTime(2023, 12, 31, 22, 30, 0), user));

            // A Windows-style zone id is used here, next to the IANA id above; Tokyo is UTC+9, so
            // 03:30 UTC becomes 12:30 PM on 1 January.
            var tokyo = new User { TimeZoneId = "Tokyo Standard Time" };
            Assert.Equal("January 1, 12:30 PM", DateTimeUtility.GetFormattedDateTime_UTCtoLocalTime_LongNoYear(utc, tokyo));
        }

        [Fact]
        public void CallToActionLabelsAndLateActivityTimes()
        {
            // Combined flags produce one label per set flag, joined by a comma and a space.
            Assert.Equal("Request quote, Request estimate", (ProjectCTA.RequestQuote | ProjectCTA.RequestEstimate).ToSpacedString());
            Assert.Equal("Start quoting process", ProjectCTA.RequestQuote.ToSalesProjectLabel());
            Assert.Equal("Request a quote", ProjectCTA.RequestQuote.ToCustomerProjectLabel());
            // With no call to action, the customer label is an empty string.
            Assert.Equal("", ProjectCTA.NoCallToAction.ToCustomerProjectLabel());
            Assert.Equal(TimeSpan.FromHours(48), LateActivitySettings.Hours48.ToTimeSpan());
        }

        [Fact]
        public void ExecuteIfOnlineRunsTheActionOnlyWhenOnlineAndShowsTheOfflinePopupOtherwise()
        {
            var sm = TestData.Start<AppStateMachine>("mobile");
            int runs = 0;
            try
            {
                // While offline, the action must not run and the offline popup's canvas must be
                // shown.
                Application.internetReachability = NetworkReachability.NotReachable;
                AppManager.instance.ExecuteIfOnline(() => runs++);
                Assert.Equal(0, runs);
                Assert.False(AppManager.HasDeviceAccessToInternet);
                Assert.True(sm.ModalPopup_Offline.GetComponent<Canvas>().enabled);

                // Once reachable again, the action runs exactly once and the popup's canvas is
                // hidden.
                Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
                AppManager.instance.ExecuteIfOnline(() => runs++);
                Assert.Equal(1, runs);
                Assert.True(AppManager.HasDeviceAccessToInternet);
                Assert.False(sm.ModalPopup_Offline.GetComponent<Canvas>().enabled);
            }
            finally { Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork; }
        }
    }
}
