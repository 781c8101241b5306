using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.PlcOpen;

/// <summary>
/// Datatype DT (date and time) as defined in PLCopen Technical Committee 2, Coding Style and Programming Guidelines
/// (ISO 9001 environment), Version 1.0 Official Release, 6/19/2003
/// </summary>
public sealed class DT : DateBase
{
	/// <summary>
	/// Constructs a new DT instance and initializes the value with DateTime.MinValue
	/// </summary>
	public DT()
	{
	}

	/// <summary>
	/// Constructs a new DT instance and initializes the value with the supplied PLC open time
	/// </summary>
	/// <param name="dateValue">The PLC open time as a long format where bits are
	/// 0..6 seconds
	/// 7..13 minutes
	/// 14..18 hours
	/// 19..23 day
	/// 24..27 month
	/// 28..31 (years since 1970)</param>
	public DT(uint dateValue)
		:base(dateValue)
	{
	}

	/// <summary>
	/// Executes the value in the supplied DateTime structure
	/// </summary>
	/// <param name="date">The DateTime structure to initialize the DT object with</param>
	public DT(System.DateTime date)
		:base(date)
	{
	}

	/// <summary>
	/// Executes the value in the supplied DateTimeOffset structure
	/// </summary>
	/// <param name="date">The DateTimeOffset structure to initialize the DT object with</param>
	public DT(System.DateTimeOffset date)
		: base(date.LocalDateTime)
	{
	}

	/// <summary>
	/// Executes the value in the supplied year, month, day, hour, minute and second values
	/// </summary>
	/// <param name="year">The target year</param>
	/// <param name="month">The target month</param>
	/// <param name="day">The target day</param>
	/// <param name="hour">The target hour</param>
	/// <param name="minute">The target minute</param>
	/// <param name="second">The target second</param>
	public DT(int year, int month, int day, int hour, int minute, int second) :
		base(new System.DateTime(year, month, day, hour, minute, second))
	{
	}

	/// <summary>
	/// Returns the current value as a string formatted according to the PlcOpen specification
	/// </summary>
	public override string ToString()
	{
		// Formatting is left to PlcOpenDTConverter, so this text follows the same converter that
		// Parse and TryParse use.
		return PlcOpenDTConverter.TicksToString(plcTimeSeconds);
	}

	/// <summary>
	/// Parses a time in PlcOpen string format and converts it to .NET time span values
	/// </summary>
	/// <param name="s">The string containing the PlcOpen time format "hh:mm:ss.mmm"</param>
	/// <returns>The system tick values associated with the time. Caution: The timer values as returned
	/// by the system tick count are not compatible with the time values of the PLC!</returns>
	protected override long ParseToTicks(string s)
	{
		// The converter yields a uint. Widening it to long loses nothing, so the result is never
		// negative.
		uint ticks;
		// A failure here throws FormatException without a message, unlike Parse below.
		if(PlcOpenDTConverter.TryParseToTicks(s, out ticks))
			return ticks;
		else
			throw new System.FormatException();
	}

	/// <summary>
	/// Parses the supplied string to generate a DT object
	/// <param name="s">A PlcOpen compatible time string according to the formats
	/// </param>
	/// <para/>
	/// Returns true, if parsing the string was successful; false otherwise.
	/// <para/>
	/// </summary>
	public static bool TryParse(string s, [NotNullWhen(true)] out DT? dt)
	{
		// dt is non-null only when true is returned, as the NotNullWhen annotation promises to
		// callers.
		return PlcOpenDTConverter.TryParse(s, out dt);
	}

	/// <summary>
	/// Parses the supplied string to generate a DT object.
	/// <param name="s">A PlcOpen compatible time string according to the formats
	/// </param>
	/// <para/>
	/// Returns the resulting DT object; throws an exception otherwise.
	/// <para/>
	/// </summary>
	public static DT Parse(string s)
	{
		// An empty string also throws ArgumentNullException rather than FormatException. Callers
		// catching one type must expect both.
		if(string.IsNullOrEmpty(s))
			throw new System.ArgumentNullException(nameof(s));

		// This is reached only for non-empty input, so a false result here always means the text
		// was malformed.
		if(TryParse(s, out var dt))
			return dt;

		throw new System.FormatException("Cannot parse DT object!");
	}

	/// <summary>
	/// Returns the value as DateTime (.NET object)
	/// </summary>
	public System.DateTime DateTime => ValueToDate(plcTimeSeconds);

	/// <summary>
	/// Returns the value as DateTime (.NET object)
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public override System.DateTime Value => DateTime;

	/// <summary>
	/// Is true, if the object holds a day only
	/// </summary>
	/// <returns>Always false; this is a DT object</returns>
	protected override bool IsDate => false;

}
