using System;
using System.Globalization;

using TwinCAT.Ads;
using TwinCAT.Core;
using System.Security.Cryptography.X509Certificates;

namespace TwinCAT.Router
{
	/// <summary>
	/// Implements a router port.
	/// </summary>
	/// <see cref="AmsRouter"/>
	/// <see cref="AmsPortAttributes"/>
	public class RouterPort
	{
		protected int fixedPort;
		protected string portName;
		protected int port;
		protected int portQueueSize;
		protected AmsPortType portType;
		protected AmsPortAttributes portAttributes;
		
		/// <summary>
		/// Protected constructor
		/// </summary>
		protected RouterPort()
		{
		}

		/// <summary>
		/// Copies the native registration record field by field; no validation is done.
		/// </summary>
		internal RouterPort(AmsRegisterPort intPort)
		{
			this.portName = intPort.m_szPortName;
			this.fixedPort = intPort.m_bFixedPort;
			this.port = intPort.m_port;
			this.portQueueSize = intPort.m_queueSize;
			this.portType = intPort.m_portType;
			this.portAttributes = intPort.m_dwPortAttrib;
		}

		/// <summary>
		/// Returns <see cref="bool"/> value whether this is the standard device port or not.
		/// </summary>
		/// <remarks>
		/// A fixed port is a port with a pre-defined port address starting from 1. 
		/// This port address cannot be changed. Typically, fixed ports are used in 
		/// conjunction with a fixed Net ID. Example: Port 801 and 30.0.803.130.1.1 for 
		/// TwinCAT PLC. Please note that the NetID can be changed if the fixed NetIDs are not 
		/// to be used.
		/// </remarks>
		public bool IsFixedPort
		{
			// The native flag is an integer; any non-zero value counts as fixed.
			get { return this.fixedPort != 0;  }
		}
		
		/// <summary>
		/// Returns the port name as string.
		/// </summary>
		public string Name
		{
			get { return this.portName; }
		}

		/// <summary>
		/// Returns the port.
		/// </summary>
		public int PortID
		{
			get { return this.port; }
		}

		/// <summary>
		/// Returns the port queue size.
		/// </summary>
		public int QueueSize
		{
			get { return this.portQueueSize; }
		}

		/// <summary>
		/// Returns the type of the port.
		/// </summary>
		public AmsPortType Type
		{
			get { return this.portType; }
		}

		/// <summary>
		/// Specifies the port attributes.
		/// </summary>
		public AmsPortAttributes Attributes
		{
			get { return this.portAttributes; }
		}

		/// <summary>
		/// Returns wether this port has symbol information or not.
		/// </summary>
		/// <seealso cref="AmsPortAttributes"/>		
		public bool HasSymbols
		{
			// Attributes is a flag set, so each of these tests a single bit and several can be
			// true at the same time.
			get { return (this.portAttributes & AmsPortAttributes.Symbols) != 0; }
		}

		/// <summary>
		/// Returns true if this port is handled in a synchronized way.
		/// </summary>
		/// <seealso cref="AmsPortAttributes"/>		
		public bool IsSynchronized
		{
			get { return (this.portAttributes & AmsPortAttributes.Synchronized) != 0; }
		}
		
		/// <summary>
		/// Returns true if this port is a client port.
		/// </summary>
		public bool IsClientPort
		{
			get { return (this.portAttributes & AmsPortAttributes.Client) != 0; }			
		}

		/// <summary>
		/// Returns tre if this port is a server port.
		/// </summary>
		public bool IsServerPort
		{
			get { return (this.portAttributes & AmsPortAttributes.Server) != 0; }			
		}

		/// <summary>
		/// Returns true if this port is a secure port.
		/// </summary>
		/// <remarks>For future purpose.</remarks>
		public bool IsAdsSecurePort
		{
			get { return (this.portAttributes & AmsPortAttributes.Secure) != 0; }			
		}

		/// <summary>
		/// Implements <see cref="Object.ToString"/> to return some human readable information.
		/// </summary>
		/// <returns><see cref="PortID"/>:<see cref="Name"/></returns>
		public override string ToString()
		{
			// Example: port 851 named "PLC" gives "851: PLC".
			string AmsPortString = string.Format(CultureInfo.CurrentCulture, "{0}: {1}", this.PortID.ToString(), this.Name);
			return AmsPortString;
		}
	}

	/// <summary>
	/// Implements a TransportProtocol port.
	/// </summary>
	public class RouterTpPortIn : RouterPort
	{
		private AmsNetId _netId;
		private bool _unregister;

		internal RouterTpPortIn(AmsRegisterTpPortIn intPort) : base(intPort)
		{
			this._netId = intPort.m_netId;
			// Copied as-is from the native flag.
			this._unregister = intPort.m_bUnRegister;
		}

		/// <summary>
		/// Denotes the <see cref="TwinCAT.Ads.AmsNetId"/> of the <see cref="RouterTpPortIn"/>.
		/// </summary>
		public AmsNetId NetId
		{
			get { return this._netId; }
		}

		/// <summary>
		/// Indicates whether <see cref="TwinCAT.Router.RouterTpPortIn"/> is registered or not.
		/// </summary>
		public bool Unregister
		{
			get { return this._unregister; }
		}
	}

}
