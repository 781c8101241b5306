using System;

namespace TwinCAT.Obreren;

/// <summary>
/// Defines the desired firewall rules with allowed/denied action.
/// </summary>
[Flags]
public enum ObrerenFirewallFlags: uint
{
	/// <summary>
	/// Sets the flags to none
	/// </summary>
	None = 0x00000000,

	/// <summary>
	/// Firewall rule for inbound packets.
	/// </summary>
	In = 0x00000001,

	/// <summary>
	/// Firewall rule for outbound packers.
	/// </summary>
	Out = 0x00000002,

	/// <summary>
	/// Firewall rule is explicitly allowed.
	/// </summary>
	AllowExplicitly = 0x00000004,

	/// <summary>
	/// Firewall rule will be logged when triggered.
	/// </summary>
	Log = 0x00000008,
} // public enum ObrerenFirewallFlags
