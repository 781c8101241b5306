using System;

namespace TwinCAT.PlcOpen
{
    /// <summary>
    /// Base of the PLCopen date types (DATE, DT): the value in seconds since 1970-01-01.
    /// </summary>
    public abstract class DateBase : IPlcOpenTimeBase<DateTime, uint>
    {
        private static readonly DateTime s_origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);

        protected uint plcTimeSeconds;

        protected DateBase()
        {
        }

        protected DateBase(uint dateValue)
        {
            plcTimeSeconds = dateValue;
        }

        protected DateBase(DateTime date)
        {
            plcTimeSeconds = DateToValue(date);
        }

        public static uint DateToValue(DateTime date) => (uint)(date - s_origin).TotalSeconds;

        public static DateTime ValueToDate(uint value) => s_origin.AddSeconds(value);

        public abstract DateTime Value { get; }

        public uint Ticks => plcTimeSeconds;

        /// <summary>Parses the PLCopen literal to the value in seconds.</summary>
        protected abstract long ParseToTicks(string s);

        /// <summary>Only the date part counts (DATE) or also the time of day (DT).</summary>
        protected abstract bool IsDate { get; }

        public override bool Equals(object? obj) => obj is DateBase other && other.GetType() == GetType() && other.plcTimeSeconds == plcTimeSeconds;

        public override int GetHashCode() => plcTimeSeconds.GetHashCode();
    }
}
