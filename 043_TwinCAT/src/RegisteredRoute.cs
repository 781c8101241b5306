/*
 * Keeps a route as the context system's route list holds it, adding a description, the target's
 * runtime operating system and the sub-routes reached through it to what ConfiguredRoute keeps.
 * The constructors differ in how the target is reached: explicit addressing and network
 * interfaces, or an address text that setAddress turns into an IP interface or a host name. The
 * copy constructor backs Clone, and the XML constructor fills the object through readXml. Each
 * sub-route is linked back to this route as its gateway.
 */
namespace TwinCAT
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Net;
    using System.Xml;
    using TwinCAT.Ads;
    using TwinCAT.Network;

    /// <summary>
    /// A route as the system service of the <see cref="RouteTarget.Context"/> system holds it
    /// (or a broadcast search found it), with the target's runtime information and the targets
    /// reachable through it.
    /// </summary>
    public class RegisteredRoute : ConfiguredRoute, IBroadcastRoute
    {
        /// <summary>
        /// Never null: each constructor and setter replaces null with an empty string, and
        /// readXmlElement stores the element text.
        /// </summary>
        protected string description = string.Empty;
        /// <summary>
        /// Kept non-null the same way, so RTSystem and TcVersion always have an object to read.
        /// </summary>
        protected RTOperatingSystem osVersion = RTOperatingSystem.Empty;
        protected List<SubRoute> subRoutes = new List<SubRoute>();

        public RegisteredRoute(string name, AmsNetId netId, AdsSecureSettings security, string fingerPrint, RouteAddressingType addressing,
            IList<NICInfo> nics, string hostName, RouteProtocolType routeProtocol, string description, RTOperatingSystem rtSystem, AmsNetId context)
            : base(name, netId, security, fingerPrint, addressing, nics, hostName, routeProtocol, context)
        {
            this.description = description ?? string.Empty;
            this.osVersion = rtSystem ?? RTOperatingSystem.Empty;
        }

        /// <summary>Route whose operating system is not known (yet).</summary>
        public RegisteredRoute(string name, AmsNetId netId, AdsSecureSettings security, string fingerPrint, RouteAddressingType addressing,
            IList<NICInfo> nics, string hostName, RouteProtocolType routeProtocol, string description, AmsNetId context)
            : this(name, netId, security, fingerPrint, addressing, nics, hostName, routeProtocol, description, RTOperatingSystem.Empty, context)
        {
        }

        /// <summary>Route as entered with an address text (IP address or host name).</summary>
        public RegisteredRoute(string name, AmsNetId netId, AdsSecureSettings security, string fingerPrint, string address,
            RouteProtocolType routeProtocol, string description, AmsNetId context)
            : base(name, netId, security, fingerPrint, RouteAddressingType.Unknown, null, string.Empty, routeProtocol, context)
        {
            setAddress(address);
            this.description = description ?? string.Empty;
        }

        /// <summary>TCP route as entered with an address text (IP address or host name; none where empty).</summary>
        public RegisteredRoute(string name, AmsNetId netId, string address, string description, AmsNetId context)
            : this(name, netId, AdsSecureSettings.None, string.Empty, address, RouteProtocolType.TcpIp, description, context)
        {
        }

        public RegisteredRoute(RegisteredRoute copy)
            : base(copy)
        {
            this.description = copy.description;
            this.osVersion = copy.osVersion;
            // The clone gets its own list, so adding to one list leaves the other alone, but both
            // lists hold the same SubRoute instances.
            this.subRoutes = new List<SubRoute>(copy.subRoutes);
        }

        /// <summary>
        /// The base starts the route as an empty target of context, and readXml then reads the
        /// element that rootTag names.
        /// </summary>
        internal RegisteredRoute(string rootTag, AmsNetId context, XmlReader reader)
            : base(context)
        {
            readXml(rootTag, reader);
        }

        /// <summary>The route of the local system to itself (loopback).</summary>
        public static new RegisteredRoute Local => new RegisteredRoute(Dns.GetHostName(), AmsNetId.Local, AdsSecureSettings.None, string.Empty,
            RouteAddressingType.IPAddress, new[] { new NICInfo(IPAddress.Loopback, IPAddress.Any) }, Dns.GetHostName(), RouteProtocolType.TcpIp, string.Empty, RTOperatingSystem.Empty, AmsNetId.Local);

        public string Description => description;

        public RTOperatingSystem RTSystem => osVersion;

        public Version TcVersion => osVersion.TcVersion;

        /// <summary>
        /// A read-only view over the live list: sub-routes added later also show up in a view taken
        /// earlier.
        /// </summary>
        public ReadOnlyCollection<SubRoute> SubRoutes => subRoutes.AsReadOnly();

        public virtual bool IsUserModeRuntime => false;

        public void SetRTSystem(RTOperatingSystem system) => osVersion = system ?? RTOperatingSystem.Empty;

        public void AddSubRoute(SubRoute subRoute)
        {
            // Null is rejected before the list changes. If the same sub-route is added to two
            // routes, both lists hold it and its gateway is the route that added it last.
            subRoutes.Add(subRoute ?? throw new ArgumentNullException(nameof(subRoute)));
            subRoute.Gateway = this;
        }

        protected override bool readXmlElement(XmlReader reader)
        {
            // Handles only the Description element. ReadElementContentAsString consumes the
            // element, and true tells the caller it was handled. Every other element goes to the
            // base.
            if (reader.Name == "Description")
            {
                description = reader.ReadElementContentAsString();
                return true;
            }
            return base.readXmlElement(reader);
        }

        protected override void writeXmlElements(XmlWriter writer, bool simple, bool remote)
        {
            base.writeXmlElements(writer, simple, remote);
            // Neither the simple form nor an empty description writes the element, so reading such
            // XML back keeps the empty default.
            if (!simple && !string.IsNullOrEmpty(description))
                writer.WriteElementString("Description", description);
        }

        public override ConfiguredRoute Clone() => new RegisteredRoute(this);
    }
}
