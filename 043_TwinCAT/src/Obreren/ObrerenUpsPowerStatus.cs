namespace TwinCAT.Obreren;

/// <summary>
/// Defines the Uninterruptable Power Supply (UPS) power state.
/// </summary>
public enum ObrerenUpsPowerStatus: byte
{
	/// <summary>
	/// The power is connected and is online against the power supply.
	/// </summary>
	Online = 0,

	/// <summary>
	/// The power supply is offline and running on battery power.
	/// </summary>
	OnBattery = 1,
} // public enum ObrerenUpsPowerStatus
