using System;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.PlcOpen
{
    /// <summary>
    /// Represents the <c>LTIME</c> type of IEC 61131.3
    /// </summary>
    /// 
    public sealed class LTIME : LTimeBase
    {
        /// <summary>
        /// Constructor for an instance with
        /// time value set to zero.
        /// </summary>
        public LTIME()
        {
        }

        /// <summary>
        /// Constructor to create an instance of <see cref="LTIME"/>.
        /// </summary>
        /// <param name="timeValue">LTIME value in nanoseconds.</param>
        public LTIME(ulong timeValue) : base(timeValue) { }

        /// <summary>
        /// Constructor to create an instance of <see cref="LTIME"/>.
        /// </summary>
        /// <param name="timeValue">LTIME value in nanoseconds.</param>
        public LTIME(long timeValue) : base((ulong)timeValue) { }

        /// <summary>
        /// Constructor to create an instance of <see cref="LTIME"/>.
        /// </summary>
        /// <param name="time">The time value as .NET type <see cref="TimeSpan"/>.</param>
        public LTIME(TimeSpan time) : base() { internalTimeValue = LTimeBase.TimeToValue(time); }

        /// <summary>
        /// Constructor to create an instance of <see cref="LTIME"/>.
        /// </summary>
        /// <param name="days">Day of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        /// <param name="hours">Hour of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        /// <param name="minutes">Minute of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        /// <param name="seconds">Second of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        /// <param name="milliseconds">Millisecond of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        /// <param name="microseconds">Microsecond of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        /// <param name="nanoseconds">Nanosecond of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        public LTIME(int days, int hours, int minutes, int seconds, int milliseconds, int microseconds, int nanoseconds)
        {
            // Unlike TIME, the parts go straight to the converter instead of through TimeSpan.
            // TimeSpan's 100 ns tick cannot hold the microsecond and nanosecond parts.
            this.internalTimeValue = PlcOpenTimeConverter.ToNanoseconds(days, hours, minutes, seconds, milliseconds, microseconds, nanoseconds);
        }

        /// <summary>
        /// Constructor to create an instance of <see cref="LTIME"/>.
        /// </summary>
        /// <param name="seconds">Second of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        /// <param name="milliseconds">Millisecond of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        /// <param name="microseconds">Microsecond of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        /// <param name="nanoseconds">Nanosecond of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        public LTIME(int seconds, int milliseconds, int microseconds, int nanoseconds)
        {
            // Same as the seven-part constructor with days, hours and minutes fixed at zero.
            this.internalTimeValue = PlcOpenTimeConverter.ToNanoseconds(0, 0, 0, seconds, milliseconds, microseconds, nanoseconds);
        }

        /// <summary>
        /// Constructor to create an instance of <see cref="LTIME"/>.
        /// </summary>
        /// <param name="seconds">Second of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        /// <param name="milliseconds">Millisecond of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        /// <param name="microseconds">Microsecond of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        public LTIME(int seconds, int milliseconds, int microseconds)
        {
            // Nanoseconds are fixed at zero. For example, (1, 2, 3) stands for 1 s 2 ms 3 µs,
            // which is 1,002,003,000 ns.
            this.internalTimeValue = PlcOpenTimeConverter.ToNanoseconds(0, 0, 0, seconds, milliseconds, microseconds, 0);
        }

        /// <summary>
        /// Constructs the string representation of the time duration.
        /// </summary>
        public override string ToString()
        {
            // Formats from the nanosecond value through the converter, not through TimeSpan, so
            // sub-tick precision is kept.
            return PlcOpenTimeConverter.NanosecondsToString(this.internalTimeValue);
        }

        /// <summary>
        /// Try to parse a string to an .NET/TwinCAT.Ads representation of a <c>LTIME</c> type.
        /// </summary>
        /// <param name="str">String to parse.</param>
        /// <param name="ret">The type ot success.</param>
        /// <returns><c>True</c> on success; otherwise <c>false</c>.</returns>
        public static bool TryParse(string str, [NotNullWhen(returnValue: true)] out LTIME? ret)
        {
            // Null and empty both throw ArgumentOutOfRangeException here, unlike TIME, which
            // throws ArgumentNullException and only for null. A malformed non-empty string returns
            // false.
            if (string.IsNullOrEmpty(str))
                throw new ArgumentOutOfRangeException(nameof(str));

            ulong value = 0;

            // value is only used when the converter reports success.
            if (PlcOpenTimeConverter.TryParseToNanoseconds(str, out value))
            {
                ret = new LTIME(value);
                return true;
            }
            // ret is null on every false return, as NotNullWhen(true) requires.
            ret = null;
            return false;
        }

        /// <summary>
        /// Try to parse a string to an .NET/TwinCAT.Ads representation of a <c>LTIME</c> type.
        /// If unsuccessfull, it throws a <c>FormatException</c>.
        /// </summary>
        /// <param name="str">The string to parse.</param>
        /// <returns>The <c>LTIME</c> object.</returns>
        /// <exception cref="FormatException">On invalid format.</exception>
        /// <exception cref="ArgumentOutOfRangeException">On null or empty string.</exception>
        public static LTIME Parse(string str)
        {
            // Null or empty input surfaces as ArgumentOutOfRangeException from TryParse. Only a
            // rejected format becomes a FormatException.
            bool ok = LTIME.TryParse(str, out LTIME? ret);
            if (!ok)
            {
                throw new FormatException("Cannot create LTIME DataType!");
            }
            // ret is set whenever TryParse returns true, so the null-forgiving operator holds.
            return ret!;
        }
    }
}
