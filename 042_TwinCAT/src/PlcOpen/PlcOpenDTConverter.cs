/*
 * Turns DT values, seconds since 1970-01-01, into DT# literals and back, using DateBase for the
 * seconds and the TOD converter's prefix stripping.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TwinCAT.PlcOpen
{
    /// <summary>
    /// Converts PLCopen DT values (seconds since 1970-01-01) from and to their literals (DT#2024-01-31-12:30:15).
    /// </summary>
    public static class PlcOpenDTConverter
    {
        public static string TicksToString(uint seconds) => "DT#" + DateBase.ValueToDate(seconds).ToString("yyyy-MM-dd-HH:mm:ss", CultureInfo.InvariantCulture);

        public static bool TryParseToTicks(string str, out uint seconds)
        {
            seconds = 0;
            var s = PlcOpenTODConverter.StripPrefix(str, "DATE_AND_TIME#", "DT#");
            // Seconds may be left out, so "DT#2024-01-31-12:30" parses as 12:30:00, while
            // TicksToString always prints them; the prefix is optional and its case ignored.
            if (DateTime.TryParseExact(s, new[] { "yyyy-MM-dd-HH:mm:ss", "yyyy-MM-dd-HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                seconds = DateBase.DateToValue(date);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Wraps the parsed seconds in a DT; on failure dt stays null.
        /// </summary>
        public static bool TryParse(string str, out DT? dt)
        {
            dt = null;
            if (TryParseToTicks(str, out var seconds))
            {
                dt = new DT(seconds);
                return true;
            }
            return false;
        }
    }
}
