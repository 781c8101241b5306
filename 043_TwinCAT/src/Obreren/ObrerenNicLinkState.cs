namespace TwinCAT.Obreren;

/// <summary>
/// Defines the values for the Link State flag in the <see cref="ObrerenNicInterfaceFlags"/> enum.
/// </summary>
public enum ObrerenNicLinkState: byte
{
	/// <summary>
	/// The network interface link state is down.
	/// </summary>
	Down = 0,

	/// <summary>
	/// The network interface link state is up.
	/// </summary>
	Up = 1,
} // public enum ObrerenNicLinkState
