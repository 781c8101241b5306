/*
 * Holds configured routes and indexes them by the IP address of each of their network interfaces,
 * alongside the base collection's netIdDictionary and routeNameDictionary. The add, clear and
 * remove hooks keep that IP index in step with the collection, so every query by IP reflects the
 * current contents. One constructor fills the collection from XML, turning "Route" elements into
 * RegisteredRoute and "SubRoute" elements into GatewayRoute, and Serialize writes the same tags
 * back. TryMatch resolves a free-form string by trying NetId, IP address, route name and host name
 * in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Xml;
using System.Collections;
using TwinCAT.Ads;
using TwinCAT.Network;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT
{
    /// <summary>
    /// ConfiguredRouteCollection
    /// </summary>
    public class ConfiguredRouteCollection : RouteTargetCollectionBase<ConfiguredRoute, ConfiguredRouteCollection>
    {
        /// <summary>
        /// Maps an IP address to every route that has a network interface with that address; a
        /// route with several interfaces appears under each of their IPs, and a route with two
        /// interfaces on the same IP sits twice in that key's list.
        /// </summary>
        protected MultiDictionary<IPAddress, ConfiguredRoute> ipDictionary = new MultiDictionary<IPAddress, ConfiguredRoute>();

        /// <summary>
        /// Uses the default route comparer, so equality follows the routes' own Equals.
        /// </summary>
        public ConfiguredRouteCollection()
            : this(RouteTargetEqualityComparer<ConfiguredRoute>.Default)
        { }

        public ConfiguredRouteCollection(IEqualityComparer<ConfiguredRoute> comparer)
            : base(comparer)
        { }

        public ConfiguredRouteCollection(IEnumerable<ConfiguredRoute> coll)
            : base(coll, RouteTargetEqualityComparer<ConfiguredRoute>.Default)
        { }

        public ConfiguredRouteCollection(IEnumerable<ConfiguredRoute> coll, IEqualityComparer<ConfiguredRoute> comparer)
            : base(coll, comparer)
        { }

        /// <summary>
        /// Reads routes from the reader, starting either on the collection element itself or
        /// already inside it, and returns once the matching end tag has been consumed; context is
        /// handed to every route parsed.
        /// </summary>
        public ConfiguredRouteCollection(string collectionTagName, XmlReader reader, AmsNetId context)
            : base(RouteTargetEqualityComparer<ConfiguredRoute>.Default)
        {
            // Stops at end of input even if the closing tag never comes.
            while (!reader.EOF)
            {
                // check for end of collection
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == collectionTagName)
                {
                    // Consumes the closing tag so the caller's reader stands on the following
                    // content.
                    reader.ReadEndElement();
                    reader.MoveToContent(); // move past ws
                    return;
                }
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // check for start of collection
                    if (reader.Name == collectionTagName)
                    {
                        // After stepping inside, the next pass checks the node now under the
                        // reader, so an end tag right after the start tag ends the collection.
                        bool isEmpty = reader.IsEmptyElement;
                        reader.ReadStartElement();
                        reader.MoveToContent(); // move past ws
                        // An empty element such as <Routes/> has no end tag to wait for, so the
                        // collection is complete here.
                        if (isEmpty)
                            return;
                        continue;
                    }

                    // read individual routes found in the collection
                    if (reader.Name == "Route")
                    {
                        RegisteredRoute targ = new RegisteredRoute("Route", context, reader);
                        // Route elements that yield no NetId are read but not added.
                        if (targ.NetId != null) Add(targ);
                    }
                    else if (reader.Name == "SubRoute")
                    {
                        GatewayRoute subroute = new GatewayRoute(context, reader);
                        Add(subroute);
                    }
                    else // not a route element ... skip
                    {
                        // Skip passes over the whole element including its children, so unknown
                        // nested content is never scanned for routes.
                        reader.Skip();
                        reader.MoveToContent(); // move past ws
                    }
                }
                else // not element, skip ws
                {
                    // Text, comments and other non-element nodes are stepped over one at a time.
                    reader.Read();
                    reader.MoveToContent(); // move past ws
                }
            }
        }

        #region Static Members

        /// <summary>
        /// Creates a new instance on each access, so changes made to one result never show in
        /// another.
        /// </summary>
        public static ConfiguredRouteCollection Empty => new ConfiguredRouteCollection();

        #endregion

        /// <summary>
        /// After the base bookkeeping, indexes the route under the IP of each of its interfaces.
        /// </summary>
        protected override void OnAddedRoute(ConfiguredRoute item)
        {
            base.OnAddedRoute(item);
            foreach (NICInfo nic in item.NetworkInterfaces)
            {
                ipDictionary.Add(nic.IP, item);
            }
        }

        protected override void OnClear()
        {
            base.OnClear();
            // Clears the IP index together with the base, else removed routes would still answer
            // Contains(IPAddress).
            ipDictionary.Clear();
        }

        protected override bool OnRemoveRoute(ConfiguredRoute item)
        {
            // Only routes the base actually removed leave the IP index; RemoveValue deletes one
            // occurrence per call and drops the key once its list is empty, so each interface's
            // entry is undone.
            bool ok = base.OnRemoveRoute(item);
            if (ok)
            {
                // must also remove from IP dictionary...
                foreach (NICInfo nic in item.NetworkInterfaces)
                {
                    ipDictionary.RemoveValue(nic.IP, item);
                }
            }
            return ok;
        }

        /// <summary>
        /// A GatewayRoute is written as a "SubRoute" element and every other route as "Route", the
        /// tags the reading constructor takes them from.
        /// </summary>
        public void Serialize(string collectionTagName, XmlWriter writer, bool simple, bool remote)
        {
            writer.WriteStartElement(collectionTagName);
            foreach (ConfiguredRoute route in this)
            {
                route.Serialize(route is GatewayRoute ? GatewayRoute.XML_ROOT : "Route", writer, simple, remote);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Determines whether the collection contains routes to an IP Address
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public bool Contains(IPAddress ip)
        {
            // True only while some route with an interface on ip remains, since emptied keys are
            // removed.
            return ipDictionary.ContainsKey(ip);
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown IP, as the Dictionary indexer does; the
        /// result is the stored list itself.
        /// </summary>
        public ICollection<ConfiguredRoute> this[IPAddress ip] => ipDictionary[ip];

        public bool ContainsHostName(string hostName)
        {
            // Delegates to TryGetHostName, so null or empty names throw here as well.
            ConfiguredRoute dummy = null;
            return TryGetHostName(hostName, out dummy);
        }

        /// <summary>
        /// Scans routes in collection order and returns the first whose HostNameInternal equals
        /// hostName ignoring case; an empty string throws ArgumentNullException just as null does.
        /// </summary>
        public bool TryGetHostName(string hostName, [NotNullWhen(true)] out ConfiguredRoute? route)
        {
            // need a hostname
            if (hostName == null) throw new ArgumentNullException(nameof(hostName));
            // host name must not be empty
            if (hostName == String.Empty) throw new ArgumentNullException();

            StringComparer cmp = StringComparer.OrdinalIgnoreCase;

            foreach (ConfiguredRoute route2 in this)
            {
                if (cmp.Compare(route2.HostNameInternal, hostName) == 0)
                {
                    route = route2;
                    return true;
                }
            }
            route = null;
            return false;
        }

        /// <summary>
        /// Tries to return the routes (collection) pointing to an IP address
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="routes"></param>
        /// <returns>true if routes were found</returns>
        public bool TryGetValue(IPAddress ip, [NotNullWhen(true)] out ConfiguredRouteCollection? routes)
        {
            // Lookup gives null for an unknown IP; found routes are copied into a new collection
            // that uses this collection's comparer, so its membership does not follow later
            // changes here.
            ICollection<ConfiguredRoute> results = ipDictionary.Lookup(ip);
            if (results != null && results.Count > 0)
            {
                ConfiguredRouteCollection routes2 = new ConfiguredRouteCollection();
                routes2.SetComparer(this.Comparer);
                routes2.AddRange(results);
                routes = routes2;
                return true;
            }
            routes = null;
            return false;
        }

        /// <summary>
        /// A string that AmsNetId.TryParse accepts is matched by NetId only, even when that finds
        /// nothing; otherwise IP, then an exact route name key, then host name. For example "Plc1"
        /// fails both parses, and with no route name key "Plc1" the host name scan finds a route
        /// whose host is "PLC1".
        /// </summary>
        public bool TryMatch(string addressOrName, [NotNullWhen(true)] out ICollection<ConfiguredRoute>? matches)
        {
            if (AmsNetId.TryParse(addressOrName, out AmsNetId netId))
            {
                // Lookup returns null when the key is missing; the check below turns that into
                // false.
                matches = netIdDictionary.Lookup(netId);
            }
            else if (IPAddress.TryParse(addressOrName, out IPAddress ip))
            {
                matches = ipDictionary.Lookup(ip);
            }
            else if (routeNameDictionary.ContainsKey(addressOrName))
            {
                matches = routeNameDictionary.Lookup(addressOrName);
            }
            else
            {
                // try just as hostname
                ConfiguredRoute dummy = null;
                var list = new List<ConfiguredRoute>();
                if (TryGetHostName(addressOrName, out dummy))
                {
                    list.Add(dummy);
                }
                matches = list;
            }
            // Null and empty results both end as false with matches set to null.
            if (matches != null && matches.Count > 0 == true)
            {
                return true;
            }
            matches = null;
            return false;
        }

        /// <summary>
        /// Returns a fresh copied collection, or null when no route has an interface on ip.
        /// </summary>
        public ConfiguredRouteCollection? Lookup(IPAddress ip)
        {
            ConfiguredRouteCollection routes = null;
            TryGetValue(ip, out routes);
            return routes;
        }

        public ConfiguredRoute? LookupFirst(IPAddress ip)
        {
            ConfiguredRouteCollection? coll = null;
            TryGetValue(ip, out coll);
            // Returns null when no route has an interface on ip.
            if (coll != null && coll.Count > 0) return coll[0];
            return null;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (ConfiguredRoute l in this)
            {
                // One line per route, formatted with "g" and no format provider.
                builder.AppendLine(l.ToString("g", null));
            }
            return builder.ToString();
        }

    }
}
