using System;
using System.Xml;
using System.Globalization;
using TwinCAT.Utilities;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Represents an AMS address (AmsNetId and Start Port) and an Os Port.
    /// </summary>
    /// <remarks>
    /// Application interface might (should) be aware of ADS-only (AmsAddress) as well as ADS and OS (AmsAddressType).  On the other hand - pure ADS communication (AmsClient) should not bother about OS ports.
    /// </remarks>
		public class AmsAddressType : AmsAddress
    {

        /// <summary>
        /// XML ams address root constant.
        /// </summary>
        public const string XML_AMSADDRESS_ROOT = "AmsAddress";

        /// <summary>
        /// Xml net id constant.
        /// </summary>
        const string XML_AMSADDRESS_NETID = "AmsNetId";
        
        /// <summary>
        /// Xml AMS port constant.
        /// </summary>
        const string XML_AMSADDRESS_PORT = "AmsPort";
        
        /// <summary>
        /// XML AMS port timeout
        /// </summary>
        const string XML_AMSADDRESS_PORTTIMEOUT = "AmsPortTimeout";

        /// <summary>
        /// -1 stays the value when the XML has no AmsPortTimeout element or another constructor is
        /// used.
        /// </summary>
        int portTimeout = -1;

		/// <summary>
		/// Constructor.
		/// </summary>
		public AmsAddressType(XmlReader reader)
        {
            // Starts from the empty net id, so an XML block without AmsNetId leaves the address
            // empty rather than local.
            this.SetNetId(AmsNetId.Empty);
            // Consumes the reader up to and including the closing AmsAddress tag and leaves it on
            // the next content node.
            this.readXml(reader);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="port">OS port.</param>
				public AmsAddressType(AmsPort port)
            : base(AmsNetId.Local, port)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="port">OS port.</param>
        public AmsAddressType(int port)
            : base(port)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
				public AmsAddressType(AmsAddressType address)
            : base(address)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="netId">AmsNetId.</param>
        /// <param name="port">OS port.</param>
				public AmsAddressType(AmsNetId netId, AmsPort port)
            : base(netId, port)
        { 
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="netId">AmsNetId.</param>
        /// <param name="port">OS port.</param>
        public AmsAddressType(AmsNetId netId, int port)
            : base(netId, port)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="netId">AmsNetId.</param>
        /// <param name="port">OS port.</param>
				public AmsAddressType(string netId, AmsPort port)
            : base(netId, port)
        { 
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="netId">AmsNetId.</param>
        /// <param name="port">OS port.</param>
        public AmsAddressType(string netId, int port)
            : base(netId, port)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="netId">AmsNetId.</param>
        /// <param name="port">OS port.</param>
				public AmsAddressType(byte[] netId, AmsPort port)
            : base(netId, port)
        { 
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="netId">AmsNetId.</param>
        /// <param name="port">OS port.</param>
        public AmsAddressType(byte[] netId, int port)
            : base(netId, (AmsPort)port)
        {
        }

        /// <summary>
        /// AmsAddress.
        /// </summary>
        public AmsAddress AmsAddress
        {
            // Returns a new plain AmsAddress each call; the port timeout is not carried over.
            get { return new AmsAddress(this.NetId, this.Port); }
        }

        /// <summary>
        /// Address of local TC2_SERVER (port 10000).
        /// </summary>
        public static AmsAddressType LocalSystemService
        {
			get { return new AmsAddressType(AmsNetId.Local, AmsPort.SystemService); }
        }

        /// <summary>
        /// Address of local TwinCAT ADS router (port 1).
        /// </summary>
        public static AmsAddressType LocalRouter
        {
            get { return new AmsAddressType(AmsNetId.Local, AmsPort.Router); }
        }

        /// <summary>
        /// Converts a runtime system to an AMS port.
        /// </summary>
        /// <param name="i">Runtime System.</param>
        /// <returns>AMS Port.</returns>
		public static AmsPort ConvertRuntimeSystemToPort(int i)
        {
			// Runtime index to port mapping is left entirely to PlcRuntimeConverter.
			return PlcRuntimeConverter.ToPort(i);
        }

        /// <summary>
        /// Converts a port to a runtime system.
        /// </summary>
        /// <param name="port">Port.</param>
        /// <returns></returns>
        public static TwinCAT.PlcRuntime ConvertPortToRuntimeSystem(AmsPort port)
        {
			return PlcRuntimeConverter.ToRuntime(port);
        }

		/// <summary>
		/// Parse all xml elements.
		/// </summary>
		private void readXml(XmlReader reader)
        {
			UtilitiesModule.Trace.TraceInformation("Calling AmsAddressType.readXml");
            // Loops until the closing AmsAddress tag returns early; reaching EOF first means the
            // root was never closed and parsing just stops.
            while (!reader.EOF)
            {
                if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == AmsAddressType.XML_AMSADDRESS_ROOT))
                {
                    // Eats the end tag and moves to the next content so the caller can keep
                    // reading siblings.
                    reader.ReadEndElement();
                    reader.MoveToContent();

					UtilitiesModule.Trace.TraceInformation("Leaving AmsAddressType.readXml");
                    return;
                }

                if (reader.NodeType == XmlNodeType.Element)
                {
                    // The root start tag is stepped into and the same pass then checks the first
                    // child, so no extra loop turn is needed.
                    if (reader.Name == AmsAddressType.XML_AMSADDRESS_ROOT)
                    {
                        reader.ReadStartElement();
                        reader.MoveToContent();
                    }

                    if (reader.Name == AmsAddressType.XML_AMSADDRESS_NETID)
                    {
                        string netIdStr = reader.ReadElementString();
                        SetNetId(new AmsNetId(netIdStr));
						UtilitiesModule.Trace.TraceInformation(String.Format(CultureInfo.InvariantCulture, "NetId = {0}", this.NetId));
                    }
                    else if (reader.Name == AmsAddressType.XML_AMSADDRESS_PORT)
                    {
                        // Parsed with the invariant culture; a non-numeric or out-of-range value
                        // throws FormatException or OverflowException out of the constructor.
                        SetPort(Int32.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture));
						UtilitiesModule.Trace.TraceInformation(String.Format(CultureInfo.InvariantCulture, "Port = {0}", this.Port));
                    }
                    else if (reader.Name == AmsAddressType.XML_AMSADDRESS_PORTTIMEOUT)
                    {
                        // Same parsing rules as the port; a bad value aborts construction.
                        this.portTimeout = Int32.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
						UtilitiesModule.Trace.TraceInformation(String.Format(CultureInfo.InvariantCulture, "PortTimeout = {0}", this.PortTimeout));
                    }
                    else
                    {
						UtilitiesModule.Trace.TraceInformation(String.Format(CultureInfo.InvariantCulture, "AmsAddressType.readXml() NotProcessed XML element <{0}>", reader.Name));
                        // Unknown elements are only stepped into, not skipped, so their children
                        // are visited and any known names inside them are still applied.
                        reader.Read();
                    }
                }
                else
                {
                    reader.Read();
                }
                // Skips whitespace and comments so the next check sees an element or end tag.
                reader.MoveToContent();
            }
        }

        /// <summary>
		/// Gets the port connect timeout.
		/// </summary>
        /// <value>The port timeout.</value>
        public int PortTimeout
        {
            get { return this.portTimeout; }
        }
    }
}
