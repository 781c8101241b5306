namespace TwinCAT.Obreren;

/// <summary>
/// Represents the protocol number defined by the Internet Assigned Numbers Authority, (IANA). See <![CDATA[https://www.iana.org/assignments/protocol-numbers/protocol-numbers.xhtml]]>
/// </summary>
public enum ObrerenFirewallProtocol: uint
{
	/// <summary>
	/// Protocol is any protocol.
	/// </summary>
	Any = 0x00,

	/// <summary>
	/// Protocol for the Internet Control Message Protocol (ICMP). See <![CDATA[https://tools.ietf.org/html/rfc792]]>
	/// </summary>
	ICMP = 0x01,

	/// <summary>
	/// Protocol for the Transmission Control Protocol (TCP). See <![CDATA[https://tools.ietf.org/html/rfc793]]>
	/// </summary>
	TCP = 0x06,

	/// <summary>
	/// Protocol for the User Datagram Protocol (UDP). See <![CDATA[https://tools.ietf.org/html/rfc768]]>
	/// </summary>
	UDP = 0x11,
} // public enum ObrerenFirewallProtocol
