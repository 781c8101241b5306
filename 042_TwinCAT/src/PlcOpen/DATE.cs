using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.PlcOpen
{
    /// <summary>
    /// This class represents the <c>DATE</c> of the PLC.
    /// </summary>
    /// 

    public sealed class DATE : DateBase
    {
        /// <summary>
        /// Creates a new instance with 0 date.
        /// </summary>
        public DATE() { }

        /// <summary>
        /// Creates a new instance with the given date.
        /// </summary>
        public DATE(uint dateValue) : base(dateValue) { }

        /// <summary>
        /// Constructor to create an instance of <see cref="DATE"/> with date.
        /// </summary>
        /// <param name="date">Time value with date.</param>
        public DATE(DateTimeOffset date) : base(date.Date) { }

        /// <summary>
        /// Creates a new instance with the given date.
        /// </summary>
        /// <param name="date">Time and date.</param>
        public DATE(DateTime date) : base(date.Date) { }

        /// <summary>
        /// Create new instance.
        /// </summary>
        /// <param name="year"></param>
        /// <param name="month"></param>
        /// <param name="day"></param>
        public DATE(int year, int month, int day) : base(new DateTime(year, month, day)) { }

        /// <summary>
        /// Return the PLC representation as string.
        /// </summary>
        public override string ToString()
        {
            // Formats the stored seconds value, not the Date property.
            return PlcOpenDateConverter.ToString(this.plcTimeSeconds);
        }

        /// <summary>
        /// Tries to parse the given PLC string and returns the PLC type tick value.
        /// </summary>
        /// <param name="s">Text to parse.</param>
        protected override long ParseToTicks(string s)
        {
            uint val = 0;
            // Uses the same converter as TryParse, so both entry points accept the same text.
            bool ok = PlcOpenDateConverter.TryParseToTicks(s, out val);
            if (!ok)
            {
                // A plain FormatException with no message. The public Parse reports a message
                // instead.
                throw new FormatException();
            }
            // uint widens to long without loss, so every value up to 4,294,967,295 passes through
            // unchanged.
            return val;
        }


        /// <summary>
        /// Try to Parse the given string for content.
        /// </summary>
        /// <param name="s">Text to parse.</param>
        /// <param name="date">Receives if this was successfull.</param>
        /// <returns></returns>
        public static bool TryParse(string s, [NotNullWhen(returnValue: true)] out DATE? date)
        {
            // An empty string throws ArgumentNullException here rather than returning false.
            if (string.IsNullOrEmpty(s))
                throw new ArgumentNullException(nameof(s));

            uint val = 0;
            bool ok = PlcOpenDateConverter.TryParseToTicks(s, out val);
            if (ok)
            {
                // The parsed value is stored as is. Only the DateTime and DateTimeOffset
                // constructors cut off the time of day.
                date = new DATE(val);
                return true;
            }
            date = null;
            return false;
        }

        /// <summary>
        /// Parse to this type.
        /// </summary>
        /// <param name="s"></param>
        /// <returns>The <see cref="DATE"/> value.</returns>
        /// <exception cref="ArgumentNullException">Invalid argument.</exception>
        /// <exception cref="FormatException">Invalid value.</exception>
        public static DATE Parse(string s)
        {
            // Null and empty both end as ArgumentNullException, the same outcome TryParse would
            // give.
            if (string.IsNullOrEmpty(s))
                throw new ArgumentNullException(nameof(s));

            // Only a format the converter rejects reaches the FormatException below.
            if (!DATE.TryParse(s, out DATE? ret))
            {
                throw new FormatException("Cannot parse DATE object!");
            }
            return ret!;
        }

        ///<summary>
        /// Returns only the date of the PLC value.
        /// </summary>
        public DateTime Date => DateBase.ValueToDate(this.plcTimeSeconds).Date;

        /// <summary>
        /// The value like <c>DateTime</c>.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override DateTime Value => this.Date;

        /// <summary>
        /// Always true.
        /// </summary>
        protected override bool IsDate => true;
    }
}
