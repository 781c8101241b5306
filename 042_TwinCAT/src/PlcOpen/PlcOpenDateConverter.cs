/*
 * Turns DATE values into D# literals and back; only the day is read or printed, so parsed values
 * are whole days of 86400 seconds since 1970-01-01.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TwinCAT.PlcOpen
{
    /// <summary>
    /// Converts PLCopen DATE values (seconds since 1970-01-01) from and to their literals (D#2024-01-31).
    /// </summary>
    public static class PlcOpenDateConverter
    {
        public static string ToString(uint seconds) => "D#" + DateBase.ValueToDate(seconds).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        public static bool TryParseToTicks(string str, out uint seconds)
        {
            seconds = 0;
            // Accepts DATE# or D# in any case, or no prefix at all; only the first matching prefix
            // is removed.
            var s = PlcOpenTODConverter.StripPrefix(str, "DATE#", "D#");
            if (DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                seconds = DateBase.DateToValue(date);
                return true;
            }
            return false;
        }
    }
}
