/*
 * Reads router settings from an XML document: the local name and AMS net id from TcConfig/Local,
 * then each TcConfig/RemoteConnections/Route element, which is built into a Route and added
 * through TryAddRoute, the same method callers use afterwards.
 */
using System.Collections.Generic;
using System.Xml;
using TwinCAT.Ads.Configuration;

namespace TwinCAT.Ads.TcpRouter
{
    internal class RoutesConfig
    {
        private string _localName;
        private AmsNetId _localNetId;
        private RouteCollection _routes = new RouteCollection();
        public RoutesConfig(XmlDocument doc)
        {
            var xLocal = (XmlElement)doc.SelectSingleNode("TcConfig/Local");
            _localName = xLocal["Name"].InnerText;
            _localNetId = AmsNetId.Parse(xLocal["NetId"].InnerText);
            foreach (var node in doc.SelectNodes("TcConfig/RemoteConnections/Route"))
            {
                var xRoute = (XmlElement)node;
                var route = new Route(xRoute);
                // The boolean result is ignored here, so a route the collection refuses is dropped
                // without notice.
                TryAddRoute(route);
            }
        }

        public RouteCollection RemoteRoutes { get { return _routes; } }

        public AmsNetId LocalNetId => _localNetId;

        public string LocalName => _localName;

        public bool TryAddRoute(Route route) => _routes.TryAdd(route);
    }
}
