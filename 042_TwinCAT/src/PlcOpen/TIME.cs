using System;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.PlcOpen
{
    /// <summary>
    /// Represent the <c>TIME</c> type of the IEC 61131-3 standard.
    /// </summary>

    public sealed class TIME : TimeBase
    {
        /// <summary>
        /// Constructor for an instance with
        /// time value set to zero.
        /// </summary>
        public TIME()
        {
        }

        /// <summary>
        /// Constructor to create an instance of <see cref="TIME"/>.
        /// </summary>
        /// <param name="timeValue">The value of the time duration specified in milliseconds.</param>
        public TIME(uint timeValue) : base(timeValue) { }

        /// <summary>
        /// Constructor to create an instance of <see cref="TIME"/>.
        /// </summary>
        /// <param name="timeValue">The value of the time duration specified in milliseconds.</param>
        public TIME(long timeValue) : base((uint)timeValue) { }

        /// <summary>
        /// Constructor to create an instance of <see cref="TIME"/>.
        /// </summary>
        /// <param name="time">The value of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        public TIME(TimeSpan time) : base() { internalTimeValue = (uint)TimeBase.TimeToValue(time); }

        /// <summary>
        /// Constructor to create an instance of <see cref="TIME"/>.
        /// </summary>
        /// <param name="days">Day of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        /// <param name="hours">Hours of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        /// <param name="minutes">Minutes of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        /// <param name="seconds">Seconds of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        /// <param name="milliseconds">Millseconds of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        public TIME(int days, int hours, int minutes, int seconds, int milliseconds)
        {
            // TimeSpan carries overflow between fields, so (0, 0, 90, 0, 0) is 1 h 30 min, or
            // 5,400,000 ms. A span beyond TimeSpan's range throws ArgumentOutOfRangeException.
            this.internalTimeValue = PlcOpenTimeConverter.ToMilliseconds(new TimeSpan(days, hours, minutes, seconds, milliseconds));
        }


        /// <summary>
        /// Constructor to create an instance of <see cref="TIME"/>.
        /// </summary>
        /// <param name="seconds">Seconds of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        /// <param name="milliseconds">Millseconds of the time duration specified as C# type <see cref="TimeSpan"/>.</param>
        public TIME(int seconds, int milliseconds) : this(0, 0, 0, seconds, milliseconds) { }

        /// <summary>
        /// Constructs the string representation of the time duration.
        /// </summary>
        public override string ToString()
        {
            // Formatting is delegated to the same converter that TryParse uses.
            return PlcOpenTimeConverter.MillisecondsToString(this.internalTimeValue);
        }

        /// <summary>
        /// Try to parse a string to an .NET/TwinCAT.Ads representation of a PLC time type.
        /// </summary>
        /// <param name="str">The string to parse.</param>
        /// <param name="ret">The value on success</param>
        /// <returns>true if successfully parsed; otherwise false.</returns>
        public static bool TryParse(string str, [NotNullWhen(returnValue: true)] out TIME? ret)
        {
            // Null throws instead of returning false. An empty string is not rejected here and
            // goes on to the converter.
            if (str == null)
                throw new ArgumentNullException(nameof(str));

            uint res = 0;

            // The converter alone decides the accepted syntax. res is only used when it reports
            // success.
            if (PlcOpenTimeConverter.TryParseToMilliseconds(str, out res))
            {
                ret = new TIME(res);
                return true;
            }
            // ret must be null on every false return to honour NotNullWhen(true).
            ret = null;
            return false;
        }

        /// <summary>
        /// Try to parse a string to an .NET/TwinCAT.Ads representation of a <c>TIME</c> type.
        /// If unsuccessfull, it throws a <c>FormatException</c>.
        /// </summary>
        /// <param name="str">The string to parse.</param>
        /// <returns>The <c>TIME</c> object.</returns>
        /// <exception cref="FormatException">On invalid format.</exception>
        /// <exception cref="ArgumentNullException">On null string.</exception>
        public static TIME Parse(string str)
        {
            // Null input still throws ArgumentNullException from TryParse. Only a rejected format
            // becomes a FormatException.
            bool ok = TIME.TryParse(str, out TIME? ret);
            if (!ok)
            {
                throw new FormatException("Cannot create TIME DataType!");
            }
            // TryParse sets ret on every true return, so the null-forgiving operator holds.
            return ret!;
        }
    }
}
