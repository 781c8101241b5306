using System;

namespace TwinCAT.PlcOpen
{
    /// <summary>
    /// Base of the 64 bit PLCopen time type (LTIME): the value in nanoseconds.
    /// </summary>
    public abstract class LTimeBase : IPlcOpenTimeBase<TimeSpan, ulong>
    {
        protected ulong internalTimeValue;

        protected LTimeBase()
        {
        }

        protected LTimeBase(ulong timeValue)
        {
            internalTimeValue = timeValue;
        }

        /// <summary>The time span as count of nanoseconds.</summary>
        public static ulong TimeToValue(TimeSpan time) => (ulong)time.Ticks * 100UL;

        public static TimeSpan ValueToTime(ulong value) => TimeSpan.FromTicks((long)(value / 100UL));

        public TimeSpan Time => ValueToTime(internalTimeValue);

        public TimeSpan Value => Time;

        public ulong Ticks => internalTimeValue;

        public override bool Equals(object? obj) => obj is LTimeBase other && other.GetType() == GetType() && other.internalTimeValue == internalTimeValue;

        public override int GetHashCode() => internalTimeValue.GetHashCode();
    }
}
