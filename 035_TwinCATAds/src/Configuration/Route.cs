using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using AmsNetId = TwinCAT.Ads.AmsNetId;

namespace TwinCAT.Ads.Configuration
{
    /// <summary>
    /// Represents a single route to a known AMS network
    /// </summary>
    public class Route
    {
        private IPAddress[] _resolvedIPs;
        private string _name = string.Empty;
        private string _address = string.Empty;
        private AmsNetId _netId = AmsNetId.Empty;
        private string _hostName = string.Empty;

        internal Route(XmlReader reader)
        {
            // <Route>
            //     <Name>EE_CX5130.XAR</Name>
            //     <Address>172.16.3.225</Address>
            //     <NetId>172.16.3.225.1.1</NetId>
            //     <Type>TCP_IP</Type>
            // </Route>

            reader.ReadStartElement("Route");
            // ReadElementString requires the elements in exactly this order; a missing or
            // reordered element throws.
            this._name = reader.ReadElementString("Name");
            this._address = reader.ReadElementString("Address");
            this._netId = AmsNetId.Parse(reader.ReadElementString("NetId"));
            // The route type is read so the reader advances past it, but it is not stored.
            var type = reader.ReadElementString("Type");
            reader.ReadEndElement();

            // An empty address leaves the route unresolved with an empty host name.
            if (!string.IsNullOrEmpty(this._address))
            {
                // A literal IP counts as already resolved; anything else is kept as a host name to
                // be resolved later.
                if (IPAddress.TryParse(this._address, out IPAddress ipAddress))
                {
                    _resolvedIPs = new IPAddress[] { ipAddress };
                }
                else
                {
                    _hostName = this._address;
                }
            }
        }

        internal Route(XmlElement element)
        {
            // The indexer returns null for a missing child, so an absent Name, Address, NetId or
            // Type element throws NullReferenceException.
            this._name = element["Name"].InnerText;
            this._address = element["Address"].InnerText;
            this._netId = AmsNetId.Parse(element["NetId"].InnerText);
            var type = element["Type"].InnerText;

            if (!string.IsNullOrEmpty(this._address))
            {
                if (IPAddress.TryParse(this._address, out IPAddress ipAddress))
                {
                    _resolvedIPs = new IPAddress[] { ipAddress };
                }
                else
                {
                    _hostName = this._address;
                }
            }
        }

        /// <summary>
        /// Instantiates a route with N IPs.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="netId"></param>
        /// <param name="ips"></param>
        public Route(string name, AmsNetId netId, IList<IPAddress> ips)
        {
            this._name = name;
            this._netId = netId;
            this._address = string.Empty;
            // The address stays empty here, so IsIPAddressed is false and IsHostNameAddressed is
            // true even though IPs are known.
            this._resolvedIPs = ips.ToArray();
        }

        /// <summary>
        /// Instantiates a route with an address.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="netId"></param>
        /// <param name="address"></param>
        public Route(string name, AmsNetId netId, string address)
        {
            this._name = name;
            this._netId = netId;
            // A null address fails TryParse and becomes a null host name.
            if (IPAddress.TryParse(address, out IPAddress ipAddress))
            {
                this._resolvedIPs = new IPAddress[] { ipAddress };
            }
            else
            {
                _hostName = address;
            }
            _address = address;
        }

        /// <summary>
        /// Gets the route name
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Gets the AMS NetId
        /// </summary>
        public AmsNetId NetId
        {
            get { return _netId; }
        }

        /// <summary>
        /// Gets the (mostly unresolved remote route) address.
        /// E.g. "plc042". 
        /// </summary>
        /// <remarks>
        /// This is most often a host name, i.e. a name in DNS,
        /// mDNS or equivalent name resolution services.
        /// </remarks>
        public string Address
        {
            get { return _address; }
        }

        /// <summary>
        /// Gets the indication whether the route is resolved or not.
        /// </summary>
        public bool IsResolved
        {
            get { return _resolvedIPs != null; }
        }

        /// <summary>
        /// Resolves the route i.e. get the IP adresses for the route.
        /// </summary>
        /// <param name="entry">The IP host entry</param>
        public void Resolve(IPHostEntry entry)
        {
            // IPs parsed from a literal address take precedence over the host entry; only the host
            // name is always overwritten.
            if (_resolvedIPs == null || _resolvedIPs.Length == 0)
            {
                _resolvedIPs = entry.AddressList;
            }
            _hostName = entry.HostName;
        }

        /// <summary>
        /// Gets the resolved IP addresses. <c>null</c> when the route has not been resolved.
        /// </summary>
        public IPAddress[] IPAddresses { get { return _resolvedIPs; } }

        /// <summary>
        /// Gets the resolved host name. Empty (but not <c>null</c>) when the route has not been resolved with a call to Resolve().
        /// </summary>
        public string HostName { get { return _hostName; } }

        internal void SetHostName(string hostName)
        {
            this._hostName = hostName;
        }

        /// <summary>
        /// Indicates whether the route endpoint refers to an IP address.
        /// </summary>
        public bool IsIPAddressed
        {
            // Evaluated on every call from the address string, not from the resolved IPs.
            get { return IPAddress.TryParse(this._address, out _); }
        }

        /// <summary>
        /// Indicates whether the route endpoint refers to a host name.
        /// </summary>
        public bool IsHostNameAddressed
        {
            get { return !IsIPAddressed; }
        }

        /// <summary>
        /// Gets a string representation for the object.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}, {1}, {2}", _name, _netId, _address);
        }
        /// <summary>
        /// Compares instances for equality. Equality is determined if the NetIds are equal.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns><c>True</c> if NetIds are equal, <c>false</c> overwise.</returns>
        public override bool Equals(object obj)
        {
            if (object.Equals(obj, null)) { return false; }
            var item = obj as Route;
            if (object.Equals(item, null)) { return false; }
            return this.NetId.Equals(item.NetId);
        }

        /// <summary>
        /// Implements "==" operator.
        /// </summary>
        public static bool operator ==(Route item1, Route item2)
        {
            if (object.Equals(item1, null))
            {
                if (object.Equals(item2, null))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return item1.Equals(item2);
        }

        /// <summary>
        /// Implements "!=" operator.
        ///  </summary>
        public static bool operator !=(Route item1, Route item2)
        {
            return !(item1 == item2);
        }

        /// <summary>
        /// Serves a hashcode for the instance.
        /// </summary>
        public override int GetHashCode()
        {
            // Only the NetId feeds the hash, which keeps it consistent with Equals.
            int hash = 13;
            hash = (hash * 91) + NetId.GetHashCode();
            return hash;
        }
    }
}
