namespace TwinCAT.Obreren;

/// <summary>
/// Defines the Uninterruptable Power Supply (UPS) battery state.
/// </summary>
public enum ObrerenUpsBatteryStatus: byte
{
	/// <summary>
	/// The battery charge is ok.
	/// </summary>
	OK = 0,

	/// <summary>
	/// The battery charge is low.
	/// </summary>
	Low = 1,

	/// <summary>
	/// The battery charge is critical, e.g. empty.
	/// </summary>
	Critical = 2,

	/// <summary>
	/// The battery is charging.
	/// </summary>
	Charging = 3,
} // public enum ObrerenUpsBatteryStatus
