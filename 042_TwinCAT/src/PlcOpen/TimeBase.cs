using System;

namespace TwinCAT.PlcOpen
{
    /// <summary>
    /// Base of the 32 bit PLCopen time types (TIME, TOD): the value in milliseconds.
    /// </summary>
    public abstract class TimeBase : IPlcOpenTimeBase<TimeSpan, uint>
    {
        protected uint internalTimeValue;

        protected TimeBase()
        {
        }

        protected TimeBase(uint timeValue)
        {
            internalTimeValue = timeValue;
        }

        protected TimeBase(long timeValue) : this((uint)timeValue)
        {
        }

        /// <summary>The time span as count of milliseconds.</summary>
        public static long TimeToValue(TimeSpan time) => (long)time.TotalMilliseconds;

        public static TimeSpan ValueToTime(uint value) => TimeSpan.FromMilliseconds(value);

        public TimeSpan Time => ValueToTime(internalTimeValue);

        public TimeSpan Value => Time;

        public uint Ticks => internalTimeValue;

        public override bool Equals(object? obj) => obj is TimeBase other && other.GetType() == GetType() && other.internalTimeValue == internalTimeValue;

        public override int GetHashCode() => internalTimeValue.GetHashCode();
    }
}
