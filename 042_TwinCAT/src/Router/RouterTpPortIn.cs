using TwinCAT.Ads;
using TwinCAT.Router.Native;

namespace TwinCAT.Router;

/// <summary>
/// The class stores the endpoint information of the ADSTCP client.
/// </summary>
public class RouterTpPortIn : RouterPort
{
	AmsNetId _netId;
	bool _unregister;

	/// <summary>
	/// Initializes a new instance of the class <see cref="RouterTpPortIn"/>.
	/// </summary>
	/// <param name="intPort">The internal data structure of an incoming TCP endpoint.</param>
	public RouterTpPortIn(AmsRegisterTpPortIn intPort) : base(intPort)
	{
		// The base constructor has already taken the shared port fields; only the endpoint fields
		// are added here.
		_netId = intPort.m_netId;
		// Equality still compares only PortID and exact type, ignoring NetId and this flag.
		_unregister = intPort.m_bUnRegister;
	}

	/// <summary>
	/// Gets the <see cref="AmsNetId"/> of the source host
	/// </summary>
	public AmsNetId NetId => _netId;

	/// <summary>
	/// Gets a value indicating whether the registration is negative.
	/// </summary>
	public bool Unregister => _unregister;
}
