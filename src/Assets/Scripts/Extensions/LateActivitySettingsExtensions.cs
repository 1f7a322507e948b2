/*
 * Converts a LateActivitySettings value into the duration it names: 12, 24, 48 or 72 hours.
 */
using System;

namespace App
{
    public static class LateActivitySettingsExtensions
    {
        public static TimeSpan ToTimeSpan(this LateActivitySettings value)
        {
            switch (value)
            {
                case LateActivitySettings.Hours12:
                    return TimeSpan.FromHours(12);
                case LateActivitySettings.Hours24:
                    return TimeSpan.FromHours(24);
                case LateActivitySettings.Hours48:
                    return TimeSpan.FromHours(48);
                case LateActivitySettings.Hours72:
                    return TimeSpan.FromHours(72);
                // Any other value, such as an undefined integer cast to the enum, throws instead
                // of returning a default duration.
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }
        }
    }
}
