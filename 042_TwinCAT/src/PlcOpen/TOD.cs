using System;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.PlcOpen
{
    /// <summary>
    /// This class represents the <c>Time Of Day</c> value of the PLC.
    /// </summary>

    public sealed class TOD : TimeBase
    {
        /// <summary>
        /// Constructor for an instance with
        /// time value set to zero.
        /// </summary>
        public TOD() { }

        /// <summary>
        /// Constructor for an instance with
        /// time value.
        /// </summary>
        public TOD(uint time) : base(time) { }

        /// <summary>
        /// Constructor for an instance with
        /// time value.
        /// </summary>
        /// <param name="time">Value of the day time.</param>
        public TOD(long time) : base(time) { }

        /// <summary>
        /// Constructor for an instance with
        /// time value.
        /// </summary>
        /// <param name="timeSpan">Value of the day time.</param>
        public TOD(TimeSpan timeSpan) : base() { this.internalTimeValue = (uint)TimeBase.TimeToValue(timeSpan); }

        /// <summary>
        /// Constructs TOD with the given parameters.
        /// </summary>
        /// <param name="days">Days.</param>
        /// <param name="hours">Hours.</param>
        /// <param name="minutes">Minutes.</param>
        /// <param name="seconds">Seconds.</param>
        /// <param name="milliseconds">Milliseconds.</param>
        public TOD(int days, int hours, int minutes, int seconds, int milliseconds)
        {
            // TimeSpan normalises the parts before conversion. Days above zero give a span longer
            // than one day, and ToTicks receives that span unchanged.
            this.internalTimeValue = PlcOpenTODConverter.ToTicks(new TimeSpan(days, hours, minutes, seconds, milliseconds));
        }

        /// <summary>
        /// As PLC string.
        /// </summary>
        public override string ToString()
        {
            // The PLC text form comes entirely from the converter.
            return PlcOpenTODConverter.ToString(this.internalTimeValue);
        }

        /// <summary>
        /// Try to Parse the given string for content.
        /// </summary>
        /// <param name="str">Text to parse.</param>
        /// <param name="ret">Receives if this was successfull.</param>
        /// <returns></returns>
        public static bool TryParse(string str, [NotNullWhen(returnValue: true)] out TOD? ret)
        {
            // Null and empty input are left entirely to the converter, unlike TIME and LTIME,
            // which check before parsing.
            return PlcOpenTODConverter.TryParse(str, out ret);
        }

        /// <summary>
        /// Parse a string to an instance.
        /// </summary>
        /// <param name="str">String to parse.</param>
        /// <returns>The value as <see cref="TOD"/> instance.</returns>
        /// <exception cref="FormatException">On invalid format.</exception>
        public static TOD Parse(string str)
        {
            // Whatever the converter does with null is what Parse does. Only a false return is
            // turned into a FormatException.
            if (!TOD.TryParse(str, out TOD? ret))
            {
                throw new FormatException("Cannot parse TOD object!");
            }
            // TryParse's NotNullWhen(true) contract makes ret non-null here.
            return ret!;
        }
    }
}
