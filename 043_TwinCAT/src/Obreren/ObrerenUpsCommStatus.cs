namespace TwinCAT.Obreren;

/// <summary>
/// Defines the Uninterruptable Power Supply (UPS) communications state.
/// </summary>
public enum ObrerenUpsCommStatus: byte
{
	/// <summary>
	/// Communications is ok.
	/// </summary>
	OK = 0,

	/// <summary>
	/// Communications is lost.
	/// </summary>
	Lost = 1,
} // public enum ObrerenUpsCommStatus
