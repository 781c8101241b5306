using System;

namespace TwinCAT.IoT.Communication
{
    public static class Utilities
    {
        private static readonly long Ticks1970 = new DateTime(1970, 1, 1).Ticks;

        /// <summary>
        /// The value of a PLC DATE_AND_TIME: whole seconds since 1970-01-01.
        /// </summary>
        public static uint GetTcDateTimeTicks(this DateTime value)
        {
            return (uint)((value.Ticks - Ticks1970) / TimeSpan.TicksPerSecond);
        }
    }
}
