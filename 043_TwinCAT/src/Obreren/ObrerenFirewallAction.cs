namespace TwinCAT.Obreren;

/// <summary>
/// Firewall action to take when firewall rule triggered. Do note that it does not matter what this is set to if an Allow rule is executed, the rule will be allowed.
/// </summary>
public enum ObrerenFirewallAction: uint
{
	/// <summary>
	/// Packet action is to allow.
	/// </summary>
	Allow = 0x00000000,

	/// <summary>
	/// Packet action is to deny.
	/// </summary>
	Deny = 0x00000001,
} // public enum ObrerenFirewallAction
