/*
 * Turns TOD values, milliseconds since midnight, into TOD# literals and back, and holds the prefix
 * stripping that the DATE and DT converters share.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TwinCAT.PlcOpen
{
    /// <summary>
    /// Converts PLCopen TOD values (milliseconds since midnight) from and to their literals (TOD#12:30:15.250).
    /// </summary>
    public static class PlcOpenTODConverter
    {
        /// <summary>
        /// Fractions of a millisecond are cut off.
        /// </summary>
        public static uint ToTicks(TimeSpan time) => (uint)time.TotalMilliseconds;

        public static string ToString(uint milliseconds)
            => "TOD#" + TimeSpan.FromMilliseconds(milliseconds).ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);

        public static bool TryParse(string str, out TOD? tod)
        {
            tod = null;
            var s = StripPrefix(str, "TIME_OF_DAY#", "TOD#");
            // TimeSpan.TryParse also takes days and negative spans, so the range check keeps only
            // values from midnight up to just before the next one; "TOD#12:30:15.250" gives
            // 45015250.
            if (TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var time) && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1))
            {
                tod = new TOD(ToTicks(time));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Trims, then removes the first listed prefix that matches ignoring case; when none
        /// matches, the trimmed text comes back unchanged.
        /// </summary>
        internal static string StripPrefix(string str, params string[] prefixes)
        {
            var s = str.Trim();
            foreach (var prefix in prefixes)
            {
                if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return s.Substring(prefix.Length);
                }
            }
            return s;
        }
    }
}
