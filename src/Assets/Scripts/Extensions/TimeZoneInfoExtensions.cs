/*
 * Formats a zone's standard UTC offset with an explicit sign, so -5 hours with suffix "Eastern"
 * gives "(UTC-05:00) Eastern".
 */
using System;

namespace App
{
    public static class TimeZoneInfoExtensions 
    {
        public static string DisplayNameIOS(this TimeZoneInfo timezoneInfo, string suffix)
        {
            // The custom hh format drops the sign of a negative TimeSpan, so it is added back
            // below. BaseUtcOffset ignores daylight saving.
            var offsetString = timezoneInfo.BaseUtcOffset.ToString(@"hh\:mm");

            if (timezoneInfo.BaseUtcOffset >= TimeSpan.Zero)
            {
                offsetString = $"+{offsetString}";
            }
            else if (timezoneInfo.BaseUtcOffset < TimeSpan.Zero)
            {
                offsetString = $"-{offsetString}";
            }

            return $"(UTC{offsetString}) {suffix}";
        }
    }
}
