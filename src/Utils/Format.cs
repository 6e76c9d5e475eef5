/*
 * Turns dates, durations and long texts into what chat and the API take: a date in UTC, the time
 * left through the time_ texts, and a text cut to a length.
 */
using System;
using System.Globalization;

namespace dorraTro.Utils
{
    /// <summary>Text forms shared by the commands and services.</summary>
    internal static class Format
    {
        /// <summary>A moment for chat, such as 2026-03-01 18:30 UTC.</summary>
        public static string Date(DateTime time)
        {
            return time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";
        }

        /// <summary>
        /// Time left at one of three sizes: days and hours from one day up, hours and minutes from
        /// one hour up, else minutes.
        /// </summary>
        public static string Remaining(TimeSpan left)
        {
            Plugin plugin = Plugin.Instance;
            if (left.TotalDays >= 1)
            {
                return plugin.Translate("time_days", (int)left.TotalDays, left.Hours);
            }

            if (left.TotalHours >= 1)
            {
                return plugin.Translate("time_hours", left.Hours, left.Minutes);
            }

            return plugin.Translate("time_minutes", left.Minutes);
        }

        /// <summary>At most <paramref name="length"/> characters; null stays null.</summary>
        public static string Clip(string text, int length)
        {
            return text == null || text.Length <= length ? text : text.Substring(0, length);
        }
    }
}
