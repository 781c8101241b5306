/*
 * Extends RouteTarget with security settings, a certificate fingerprint, a transport protocol and
 * a stored FQDN, and adds XML reading and writing and equality. The constructors fill the
 * inherited name, address, host name and NIC fields, and derive the address through createAddress
 * when none is given. Align takes over how another route reaches its target. Reading XML walks the
 * child elements through the virtual readXmlElement, so subclasses can handle more tags and fall
 * back to this one. Serialize wraps the virtual writeXmlElements in a root element.
 */
namespace TwinCAT
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Xml;
    using TwinCAT.Ads;
    using TwinCAT.Network;

    /// <summary>
    /// A route target with its addressing: the address (IP, host name or NetId string) it is
    /// reached by, its network interfaces, the transport and the security settings.
    /// </summary>
    public class ConfiguredRoute : RouteTarget, IRouteNICAddress, IRouteSecureable, IRouteInfo
    {
        /// <summary>
        /// These defaults (no security, empty fingerprint, TCP/IP) are what the protected
        /// constructor leaves, since it sets none of them.
        /// </summary>
        protected AdsSecureSettings security = AdsSecureSettings.None;
        protected string fingerPrint = string.Empty;
        protected RouteProtocolType routeProtocol = RouteProtocolType.TcpIp;
        protected string fqdnName = string.Empty;

        public ConfiguredRoute(string name, AmsNetId netId, AdsSecureSettings security, string fingerPrint, RouteAddressingType addressing,
            IList<NICInfo> nics, string hostName, RouteProtocolType routeProtocol, AmsNetId context)
            : base(name, netId, context)
        {
            this.security = security;
            // Null fingerprints and host names are stored as empty strings, so later IsNullOrEmpty
            // checks and XML writing need no null handling.
            this.fingerPrint = fingerPrint ?? string.Empty;
            this.addressing = addressing;
            if (nics != null) this.nics.AddRange(nics);
            this.hostName = hostName ?? string.Empty;
            this.routeProtocol = routeProtocol;
            this.address = createAddress();
        }

        /// <summary>
        /// The null check sits in the base initializer because that runs before the body; a null
        /// route throws before any field is set.
        /// </summary>
        public ConfiguredRoute(IRouteAddressed route, AdsSecureSettings security, string fingerPrint, RouteProtocolType routeProtocol, AmsNetId context)
            : base(route?.Name ?? throw new ArgumentNullException(nameof(route)), route.NetId, context)
        {
            this.security = security;
            this.fingerPrint = fingerPrint ?? string.Empty;
            this.routeProtocol = routeProtocol;
            this.addressing = route.Addressing;
            this.hostName = route.HostName ?? string.Empty;
            // NICs come from the route's own interface list when it has one; otherwise each plain
            // IP address gets IPAddress.None as its mask.
            if (route is IRouteNICAddress nicRoute)
                this.nics.AddRange(nicRoute.NetworkInterfaces);
            else if (route.IPAddresses != null)
                this.nics.AddRange(route.IPAddresses.Select(ip => new NICInfo(ip, IPAddress.None)));
            // An address the route already carries is kept; only an empty one is derived.
            this.address = string.IsNullOrEmpty(route.Address) ? createAddress() : route.Address;
        }

        public ConfiguredRoute(ConfiguredRoute copy)
            : base(copy)
        {
            this.security = copy.security;
            this.fingerPrint = copy.fingerPrint;
            this.routeProtocol = copy.routeProtocol;
            this.fqdnName = copy.fqdnName;
        }

        protected ConfiguredRoute(AmsNetId context)
            : base(context)
        {
        }

        /// <summary>Takes over how <paramref name="other"/> reaches the target: addresses, host name, security and transport.</summary>
        public override void Align(RouteTarget other)
        {
            base.Align(other);
            // Security, fingerprint and protocol come over only from another ConfiguredRoute; a
            // plain RouteTarget changes only what base.Align covers.
            if (other is ConfiguredRoute configured)
            {
                this.security = configured.security;
                this.fingerPrint = configured.fingerPrint;
                this.routeProtocol = configured.routeProtocol;
            }
        }

        public string FQDNName
        {
            get
            {
                // A stored FQDN wins; otherwise DNS is asked for the host name's canonical name on
                // every call, since the result is not stored. Any lookup failure returns the host
                // name itself.
                if (!string.IsNullOrEmpty(fqdnName)) return fqdnName;
                if (string.IsNullOrEmpty(hostName)) return string.Empty;
                try
                {
                    return Dns.GetHostEntry(hostName).HostName;
                }
                catch (Exception)
                {
                    return hostName;
                }
            }
        }

        public RouteProtocolType RouteProtocol => routeProtocol;

        public string FingerPrint => fingerPrint;

        public AdsSecureSettings Security => security;

        /// <summary>
        /// True when any bit of Mask_TLS is set in the security settings.
        /// </summary>
        public bool IsSecure => (security & AdsSecureSettings.Mask_TLS) != 0;

        public virtual ConfiguredRoute Clone() => new ConfiguredRoute(this);

        #region Xml
        /// <summary>Reads the route element <paramref name="rootTag"/> with its child elements.</summary>
        protected void readXml(string rootTag, XmlReader reader)
        {
            reader.MoveToContent();
            bool empty = reader.IsEmptyElement;
            reader.ReadStartElement(rootTag);
            // An empty element such as <Route/> has no children and no end tag, so reading stops
            // here; ReadEndElement would fail on it.
            if (empty) return;
            reader.MoveToContent();
            while (reader.NodeType != XmlNodeType.EndElement && !reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // An unknown child is skipped whole, including its content, so the loop
                    // resumes at its next sibling.
                    if (!readXmlElement(reader))
                        reader.Skip();
                }
                else
                {
                    // Nodes that are not elements and that MoveToContent leaves, such as text, are
                    // read past.
                    reader.Read();
                }
                reader.MoveToContent();
            }
            // Consumes the root end tag and moves to the next content, leaving the reader after
            // this route.
            reader.ReadEndElement();
            reader.MoveToContent();
        }

        /// <summary>Reads one child element of the route; false if it is not known here.</summary>
        protected virtual bool readXmlElement(XmlReader reader)
        {
            switch (reader.Name)
            {
                case "Name":
                    name = reader.ReadElementContentAsString();
                    return true;
                case "NetId":
                    netId = AmsNetId.Parse(reader.ReadElementContentAsString());
                    return true;
                case "Address":
                    setAddress(reader.ReadElementContentAsString());
                    return true;
                case "HostName":
                    hostName = reader.ReadElementContentAsString();
                    return true;
                case "Fingerprint":
                    fingerPrint = reader.ReadElementContentAsString();
                    return true;
                case "Type":
                    string type = reader.ReadElementContentAsString();
                    // Type text is parsed ignoring case; text that does not parse leaves the
                    // protocol unchanged, yet the element still counts as read.
                    if (Enum.TryParse(type, true, out RouteProtocolType protocol))
                        routeProtocol = protocol;
                    return true;
                default:
                    return false;
            }
        }

        protected virtual void writeXmlElements(XmlWriter writer, bool simple, bool remote)
        {
            writer.WriteElementString("Name", name);
            writer.WriteElementString("Address", address);
            writer.WriteElementString("NetId", netId?.ToString() ?? string.Empty);
            // A simple write stops after Name, Address and NetId.
            if (!simple)
            {
                writer.WriteElementString("Type", routeProtocol.ToString());
                // The fingerprint is written only when set, so reading it back leaves the empty
                // default in place.
                if (!string.IsNullOrEmpty(fingerPrint))
                    writer.WriteElementString("Fingerprint", fingerPrint);
            }
        }

        public void Serialize(string rootTag, XmlWriter writer, bool simple, bool remote)
        {
            writer.WriteStartElement(rootTag);
            writeXmlElements(writer, simple, remote);
            writer.WriteEndElement();
        }
        #endregion

        /// <summary><paramref name="full"/> also compares name, address and security.</summary>
        public virtual bool Equals(bool full, ConfiguredRoute? other)
        {
            // Base criteria are checked first; when full is false they alone decide.
            if (!base.Equals(full, other)) return false;
            if (!full) return true;
            // The address is compared ignoring case, so "PLC1" matches "plc1"; security must match
            // exactly.
            return StringComparer.OrdinalIgnoreCase.Equals(address, other!.address) && security == other.security;
        }

        public override bool Equals(bool full, RouteTarget? other)
        {
            // Routes of this type use the fuller comparison; any other RouteTarget is compared by
            // base rules only.
            if (other is ConfiguredRoute configured) return Equals(full, configured);
            return base.Equals(full, other);
        }

        /// <summary>
        /// The hash leaves out address and security, so routes equal under the full comparison
        /// still hash alike.
        /// </summary>
        public override int GetHashCode(bool full) => base.GetHashCode(full);

        /// <summary>
        /// Object equality always uses the full comparison, against any RouteTarget.
        /// </summary>
        public override bool Equals(object? obj) => obj is RouteTarget other && Equals(true, other);

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString(string? format, IFormatProvider? formatProvider)
        {
            if (format == "a") return address;
            if (format == "g" || string.IsNullOrEmpty(format))
                return string.Format(formatProvider ?? CultureInfo.CurrentCulture, "{0} ({1}, {2})", name, netId, address);
            return base.ToString(format, formatProvider);
        }
    }
}
