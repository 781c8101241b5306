using System;
using TwinCAT.Router.Native;

namespace TwinCAT.Router;

/// <summary>
/// Class provides information about the router port.
/// </summary>
public class RouterPort : RouterPortInfo
{
	/// <summary>
	/// fixed port number
	/// </summary>
	protected bool fixedPort;
	/// <summary>
	/// port queue size
	/// </summary>
	protected int portQueueSize;
	/// <summary>
	/// port type
	/// </summary>
	protected AmsPortType portType;
	/// <summary>
	/// port attributes
	/// </summary>
	protected AmsPortAttributes portAttributes;

	/// <summary>
	/// Initializes a new instance of class <see cref="RouterPort"/>.
	/// </summary>
	protected RouterPort()
	{
	}

	/// <summary>
	/// Initializes a new instance of class <see cref="RouterPort"/>.
	/// </summary>
	/// <param name="intPort">port parameter</param>
	public RouterPort(AmsRegisterPort intPort)
	{
		// Every field is read once here; the properties below return only these stored values.
		portName = intPort.m_szPortName;
		fixedPort = intPort.m_bFixedPort;
		port = intPort.m_port;
		portQueueSize = intPort.m_queueSize;
		portType = intPort.m_portType;
		// The attributes are kept as raw flags. Each Is/Has property tests one bit, so several can
		// be true together.
		portAttributes = intPort.m_dwPortAttrib;
	}

	/// <summary>
	/// Returns whether the port has a fixed port number.
	/// </summary>
	public bool IsFixedPort => fixedPort;

	/// <summary>
	/// Returns the queue size of the port.
	/// </summary>
	public int QueueSize => portQueueSize;

	/// <summary>
	/// Returns the type of the port.
	/// </summary>
	public AmsPortType PortType => portType;

	/// <summary>
	/// Use the <see cref="PortType"/> property instead!
	/// </summary>
	[Obsolete($"Use the {nameof(RouterPort)}.{nameof(PortType)} property instead!"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public AmsPortType Type => portType;

	/// <summary>
	/// Returns the port attributes.
	/// </summary>
	public AmsPortAttributes Attributes => portAttributes;

	/// <summary>
	/// Returns if the port host symbols.
	/// </summary>
	public bool HasSymbols => (portAttributes & AmsPortAttributes.HasSymbols) != 0;

	/// <summary>
	/// Returns if the communication is synchronous (attribute AdsSync).
	/// </summary>
	public bool IsSynchronized => (portAttributes & AmsPortAttributes.IsSync) != 0;

	/// <summary>
	/// Returns if the port can be a client port.
	/// </summary>
	public bool IsClientPort => (portAttributes & AmsPortAttributes.Client) != 0;

	/// <summary>
	/// Returns if the port can be a server port.
	/// </summary>
	public bool IsServerPort => (portAttributes & AmsPortAttributes.Server) != 0;

	/// <summary>
	/// Returns if the port communication has been secured by AMS Security Service.
	/// </summary>
	public bool IsAdsSecurePort => (portAttributes & AmsPortAttributes.AdsSecure) != 0;

	/// <summary>
	/// Returns the information contained in this class in text form.
	/// </summary>
	public override string ToString()
	{
		// "number: name" differs from the base "name(number)" form, so RouterPortInfo.TryParse
		// cannot read this text back.
		return String.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}: {1}", PortID.ToString(), Name);
	}
}
