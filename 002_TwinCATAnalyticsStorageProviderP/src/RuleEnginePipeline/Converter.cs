using System;
using System.Collections.Generic;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    /// <summary>
    /// Helpers to turn symbol names into module names and to convert interval times between units,
    /// ns and 100 ns ticks.
    /// </summary>
    public static class Converter
    {
        /// <summary>
        /// Converts a plc symbol name in a valid module name. Just a search and replace function for special chars which are
        /// not supported within .net, for e.g. .Framework
        /// </summary>
        /// <param name="symbolName"></param>
        /// <returns></returns>
        public static string ConvertSymbolNameToModuleName(string symbolName)
        {
            // Replaces in place, so length stays the same; "a.b c" becomes "a_b_c". Throws on a
            // null name.
            for (int i = 0; i < symbolName.Length; i++)
            {
                var c = symbolName[i];
                if (!Char.IsLetterOrDigit(c) && c != '_' && c != '@' && c != '[' && c != ']')
                {
                    symbolName = symbolName.Remove(i, 1).Insert(i, "_");
                }
            }
            return symbolName;
        }

        /// <summary>
        /// Converts the Interval properties to Nanoseconds
        /// </summary>
        /// <param name="intervalValue"></param>
        /// <param name="timeInterval"></param>
        /// <returns></returns>
        public static UInt64 GetIntervalTimeNs(int intervalValue, TcIoTAlySPTimeIntervals timeInterval)
        {
            // Units without a case, such as Tick and Undefined, stay 0 and the result is 0.
            UInt64 timeMultiplicator = 0;
            switch (timeInterval)
            {
                case TcIoTAlySPTimeIntervals.Milliseconds:
                    timeMultiplicator = 1000000;
                    break;
                case TcIoTAlySPTimeIntervals.Seconds:
                    timeMultiplicator = 1000000000;
                    break;
                case TcIoTAlySPTimeIntervals.Minutes:
                    timeMultiplicator = 1000000000;
                    timeMultiplicator *= 60;
                    break;
                case TcIoTAlySPTimeIntervals.Hours:
                    timeMultiplicator = 1000000000;
                    timeMultiplicator = timeMultiplicator * 60  * 60;
                    break;
                case TcIoTAlySPTimeIntervals.Days:
                    timeMultiplicator = 1000000000;
                    timeMultiplicator = timeMultiplicator * 60 * 60;
                    timeMultiplicator *= 24;
                    break;
                case TcIoTAlySPTimeIntervals.Weeks:
                    timeMultiplicator = 1000000000;
                    timeMultiplicator = timeMultiplicator * 60 * 60;
                    timeMultiplicator *= 24 * 7;
                    break;
            }
           
            // Parsing through a string throws for a negative intervalValue instead of wrapping.
            // Example: 2 Minutes = 2 * 60e9 = 120e9 ns.
            return timeMultiplicator * UInt64.Parse(intervalValue.ToString());
        }

        public static UInt64 GetIntervalTimeTcBase(int intervalValue, TcIoTAlySPTimeIntervals timeInterval)
        {
            // 100 ns per TwinCAT base tick, e.g. 1 ms = 1e6 ns gives 10000.
            return GetIntervalTimeNs(intervalValue, timeInterval)/100;
        }

        /// <summary>
        /// The interval tuple is used in the UI, where you have a number and a unit. The number represents the
        /// intervalTimeInNs which is just the number in ns (actually hns to represent the .net Ticks value)
        /// </summary>
        public static UInt64 GetIntervalValueFromNS(UInt64 intervalNs)
        {
            // Only the number is returned; the unit is lost, so use GetTimeSpanWithUnit when both
            // are needed.
            return GetTimeSpanWithUnit(intervalNs).Item1;
        }

        /// <summary>
        /// This function return a perfect fitting number and interval value
        /// </summary>
        /// <param name="intervalNs"></param>
        /// <returns></returns>
        public static (UInt64 intervalValue, TcIoTAlySPTimeIntervals unit) GetTimeSpanWithUnit(UInt64 intervalNs)
        {
            //1 day is equal to 86400000 ms
            long timeInTicks = (long) (intervalNs / 100);
            // Sub-100 ns remainders are dropped here before any unit is chosen.
            TimeSpan time = new TimeSpan(timeInTicks);

            // Tried from largest unit down, so 14 days gives (2, Weeks) and 90 minutes gives (90,
            // Minutes).
            if (time.TotalDays >= 7 && (time.TotalDays % 7 == 0) )
            {
                return (((UInt64)(time.TotalDays / 7)), TcIoTAlySPTimeIntervals.Weeks);
            }

            if (time.TotalDays >= 1 && (time.TotalDays % 1 == 0) )
            {
                return ((UInt64) time.TotalDays, TcIoTAlySPTimeIntervals.Days);
            }

            if (time.TotalHours >= 1 && (time.TotalHours % 1 == 0))
            {
                return ((UInt64) time.TotalHours, TcIoTAlySPTimeIntervals.Hours);
            }

            if (time.TotalMinutes >= 1 && (time.TotalMinutes % 1 == 0))
            {
                return ((UInt64) time.TotalMinutes, TcIoTAlySPTimeIntervals.Minutes);
            }

            if (time.TotalSeconds >= 1 && (time.TotalSeconds % 1 == 0))
            {
                return ((UInt64) time.TotalSeconds, TcIoTAlySPTimeIntervals.Seconds);
            }

            if (time.TotalMilliseconds >= 1 && (time.TotalMilliseconds % 1 == 0))
            {
                return ((UInt64) time.TotalMilliseconds, TcIoTAlySPTimeIntervals.Milliseconds);
            }

            // No whole unit fits, so the ns value is returned rounded down to 100 ns, e.g. 1500 ns
            // gives (1500, Undefined). 0 ns also ends here.
            return ((UInt64) (time.Ticks * 100), TcIoTAlySPTimeIntervals.Undefined);
        }

        public static TcIoTAlySPTimeIntervals GetIntervalUnit(UInt64 intervalNs)
        {
            return GetTimeSpanWithUnit(intervalNs).unit;
        }

        /// <summary>
        /// Returns the total time in ns
        /// </summary>
        /// <param name="hours"></param>
        /// <param name="minutes"></param>
        /// <param name="seconds"></param>
        /// <returns></returns>
        public static UInt64 GetIntervalTime(int hours, int minutes, int seconds)
        {
            // Each term is computed in UInt64; negative arguments throw during parsing. Example: 1
            // h 2 min 3 s = 3723e9 ns.
            return (UInt64.Parse(seconds.ToString()) * 1000 * 1000 * 1000)
                          + (UInt64.Parse(minutes.ToString()) * 1000 * 1000 * 1000 * 60)
                          + (UInt64.Parse(hours.ToString()) * 1000 * 1000 * 1000 * 60 * 60);
        }
    }
}
