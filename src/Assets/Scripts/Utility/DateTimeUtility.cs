using System;
using System.Globalization;
using TimeZoneConverter;

namespace App
{
    // Dates are kept in UTC; the screens show them in the user's own time zone (User.TimeZoneId, IANA or Windows id).
    public static class DateTimeUtility
    {
        private const string TimeFormat = "hh:mm tt";
        private const string DateFormat_Long = "MMMM d, yyyy";
        private const string DateTimeFormat_LongNoYear = "MMMM d, hh:mm tt";
        private const string DateTimeFormat = "MM/dd/yyyy hh:mm tt";
        private const string DateFormat = "MM/dd/yyyy";

        private static TimeZoneInfo GetTimeZone(User user) =>
            TZConvert.TryGetTimeZoneInfo(user.TimeZoneId, out TimeZoneInfo timeZone) ? timeZone : TimeZoneInfo.Local;

        // A DateTime of unspecified kind coming from the database is UTC.
        public static DateTime AsUtc(DateTime dateTime) =>
            dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);

        public static DateTime ToLocalTime(this DateTime utcDateTime, User user) => ToLocalTime(utcDateTime, GetTimeZone(user));

        public static DateTime ToLocalTime(this DateTime utcDateTime, TimeZoneInfo timeZone) =>
            DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(AsUtc(utcDateTime), timeZone), DateTimeKind.Unspecified);

        public static DateTime ToUniversalTime(DateTime localDateTime, User user) => ToUniversalTime(localDateTime, GetTimeZone(user));

        // A time of unspecified kind is the wall time in that zone; DateTime.Now (local kind) and UTC times are instants already.
        public static DateTime ToUniversalTime(DateTime localDateTime, TimeZoneInfo timeZone)
        {
            if (localDateTime.Kind != DateTimeKind.Unspecified) return AsUtc(localDateTime);
            return TimeZoneInfo.ConvertTimeToUtc(localDateTime, timeZone);
        }

        public static string GetFormattedTime_UTCtoLocalTime(DateTime utcDateTime, User user) =>
            ToLocalTime(utcDateTime, user).ToString(TimeFormat, CultureInfo.InvariantCulture);

        public static string GetFormattedDate_Long(DateTime dateTime) =>
            dateTime.ToString(DateFormat_Long, CultureInfo.InvariantCulture);

        public static string GetFormattedDate_UTCtoLocalTime_Long(DateTime utcDateTime, User user) =>
            GetFormattedDate_Long(ToLocalTime(utcDateTime, user));

        public static string GetFormattedDateTime_UTCtoLocalTime(DateTime utcDateTime, User user) =>
            ToLocalTime(utcDateTime, user).ToString(DateTimeFormat, CultureInfo.InvariantCulture);

        public static string GetFormattedDateTime_UTCtoLocalTime_LongNoYear(DateTime utcDateTime, User user) =>
            ToLocalTime(utcDateTime, user).ToString(DateTimeFormat_LongNoYear, CultureInfo.InvariantCulture);

        // Header above the messages of one day: "Today", "Yesterday" or the long date.
        public static string GetFormattedDateHeader_UTCtoLocalTime(DateTime utcDateTime, User user)
        {
            int daysAgo = (ToLocalTime(DateTime.UtcNow, user).Date - ToLocalTime(utcDateTime, user).Date).Days;
            if (daysAgo == 0) return "Today";
            if (daysAgo == 1) return "Yesterday";
            return GetFormattedDate_UTCtoLocalTime_Long(utcDateTime, user);
        }

        // Time of the last message in a conversation list: the time today, "Yesterday", else the date.
        public static string GetMessageTimestamp_UTCtoLocalTime(DateTime utcDateTime, User user)
        {
            DateTime local = ToLocalTime(utcDateTime, user);
            int daysAgo = (ToLocalTime(DateTime.UtcNow, user).Date - local.Date).Days;
            if (daysAgo == 0) return local.ToString(TimeFormat, CultureInfo.InvariantCulture);
            if (daysAgo == 1) return "Yesterday";
            return local.ToString(DateFormat, CultureInfo.InvariantCulture);
        }
    }
}
