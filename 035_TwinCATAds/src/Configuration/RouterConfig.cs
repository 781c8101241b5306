/*
 * Holds the settings of one AMS router: local identity (name and NetId), channel options, loopback
 * and TCP ports, and arrays of route, MQTT, server, JSON and EtherCAT connection entries. Values
 * come either from the property setters or from an XML document, whose TcConfig/Local and
 * TcConfig/RemoteConnections elements are read by the XDocument constructor. Each connection entry
 * type parses its own XML element, and this class only finds those elements and collects the
 * results.
 */
using System;
using System.Collections.Generic;
using Ads = TwinCAT.Ads;
using System.Xml.Serialization;
using System.Linq;
using System.Xml.Schema;
using TwinCAT.Ams;
using System.Xml.XPath;
using Microsoft.Extensions.Configuration;
using System.Xml.Linq;
using System.Net;
using System.ComponentModel;

namespace TwinCAT.Ads.Configuration
{
    public class RouterConfig
    {
        /// <summary>
        /// Null until set or parsed. The XML constructor replaces it with an array that is empty
        /// when no Route element exists.
        /// </summary>
        RouteConfig[]? _routes;

        MqttConfig[]? _mqtt;

        /// <summary>
        /// Only one Server element is read, so this is a single entry, not an array.
        /// </summary>
        RemoteServerConfig? _server;

        RemoteJsonConfig[]? _json;

        RemoteEtherCATConfig[]? _etherCAT;

        /// <summary>
        /// These defaults hold for the parameterless constructor and for any Local value that the
        /// XML leaves out or that fails to parse.
        /// </summary>
        string? _localName = String.Empty;
        /// <summary>
        /// Empty until a NetId is set or parsed. The static routes provider treats an empty NetId
        /// as absent and writes no NetId key for it.
        /// </summary>
        Ads.AmsNetId _localNetId = Ads.AmsNetId.Empty;
        ChannelProtocol _channelProtocol = ChannelProtocol.None;
        ChannelPortType _channelPortType = ChannelPortType.None;
        string _loopbackIP = "";
        int _loopbackPort = AmsConfiguration.DefaultRouterPort;
        /// <summary>
        /// Starts as an empty array rather than null, so readers can enumerate it without a null
        /// check. The XML constructor does not set it.
        /// </summary>
        IPConfig[] _loopbackExternals = new IPConfig[] { };
        string _loopbackExternalsSubnet = String.Empty;
        int _tcpPort = AmsConfiguration.DefaultRouterPort;
        int _udpDiscoveryPort = AmsConfiguration.DefaultUdpDiscoveryPort;

        public RouterConfig()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public RouterConfig(XDocument? doc)
        {
            // Local values are applied first through the property setters. The five connection
            // sections are read independently of each other.
            this.parseLocalSection(doc);
            this._routes = this.parseRoutesSection(doc);
            this._server = this.parseServerSection(doc);
            this._mqtt = this.parseMqttSection(doc);
            this._json = this.parseJsonSection(doc);
            this._etherCAT = this.parseEtherCATSection(doc);
        }

        /// <summary>
        /// Lists the remote connections.
        /// </summary>
        public RouteConfig[]? RemoteConnections
        {
            get { return this._routes; }
            set { this._routes = value; }
        }

        /// <summary>
        /// List the Mqtt connections
        /// </summary>
        public MqttConfig[]? Mqtt
        {
            get { return this._mqtt; }
            set { this._mqtt = value; }
        }

        /// <summary>
        /// The channel protocol which should be used
        /// </summary>
        public ChannelProtocol ChannelProtocol
        {
            get { return this._channelProtocol; }
            set { this._channelProtocol = value; }
        }
        /// <summary>
        /// The channel porttype which should be used
        /// </summary>
        public ChannelPortType ChannelPortType
        {
            get { return this._channelPortType; }
            set { this._channelPortType = value; }
        }
        /// <summary>
        /// The local target NetId 
        /// </summary>
        public AmsNetId NetId
        {
            get { return this._localNetId; }
            set { this._localNetId = value; }
        }

        /// <summary>
        /// Optional machine name
        /// </summary>
        public string? Name
        {
            get { return this._localName; }
            set { this._localName = value; }
        }

        /// <summary>
        /// Optional loopback ip address
        /// </summary>
        public string LoopbackIP
        {
            get { return this._loopbackIP; }
            set { this._loopbackIP = value; }
        }

        /// <summary>
        /// Optional local loopback port. 48898 is default
        /// </summary>
        public int LoopbackPort
        {
            get { return this._loopbackPort; }
            set { this._loopbackPort = value; }
        }

        /// <summary>
        /// The local loopback external subnets
        /// </summary>
        public IPConfig[] LoopbackExternalIPs
        {
            get { return this._loopbackExternals; }
            set { this._loopbackExternals = value; }
        }


        /// <summary>
        /// The subnet which to use for computing the loopback external ip addresses
        /// </summary>
        public string LoopbackExternalSubnet
        {
            get { return this._loopbackExternalsSubnet; }
            set { this._loopbackExternalsSubnet = value; }
        }

        /// <summary>
        /// The local TCP port
        /// </summary>
        public int TcpPort
        {
            get { return this._tcpPort; }
            set { this._tcpPort = value; }
        }

        /// <summary>
        /// Port on which the UDP discovery should react (both ends)
        /// </summary>
        public int UdpDiscoveryPort
        {
            get { return this._udpDiscoveryPort; }
            set { this._udpDiscoveryPort = value; }
        }

        /// <summary>
        /// Server Connection
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public RemoteServerConfig? Server
        {
            get { return this._server; }
            set { this._server = value; }
        }


        [EditorBrowsable(EditorBrowsableState.Never)]
        public RemoteJsonConfig[]? Json
        {
            get { return this._json; }
            set { this._json = value; }
        }


        /// <summary>
        /// Local EtherCAT
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public RemoteEtherCATConfig[]? EtherCAT
        {
            get { return this._etherCAT; }
            set { this._etherCAT = value; }
        }


        /// <summary>
        /// Reads TcConfig/Local as an all-or-nothing block. Each child value is parsed into a
        /// temporary, and none is stored unless NetId parses, so a Local element with Name and
        /// TcpPort but a NetId of abc leaves every property at its default.
        /// </summary>
        void parseLocalSection(XDocument? doc)
        {
            var xloc = doc?.XPathSelectElement("TcConfig/Local");
            if (xloc != null)
            {
                // The explicit string cast on XElement yields null for a missing element, so
                // absent children stay null instead of throwing.
                var name = (string?)xloc!.XPathSelectElement("Name");
                var strNetId = (string?)xloc!.XPathSelectElement("NetId");
                // The LoopbackIP, LoopbackPort and LoopbackExternalSubNet values are parsed here
                // and stored together with the other local settings below.
                var xLoopbackIP = xloc!.XPathSelectElement("LoopbackIP");
                IPAddress? ipAddress = null;
                if (xLoopbackIP != null)
                {
                    var strIpAddress = (string?)xLoopbackIP;
                    // An unparsable address leaves ipAddress null, so LoopbackIP keeps its current
                    // value.
                    IPAddress.TryParse(strIpAddress, out ipAddress);
                }
                var strLoopbackPort = (string?)xloc.XPathSelectElement("LoopbackPort");
                int? loopbackPort = null;
                // Int32.TryParse returns false for null, so a missing LoopbackPort element simply
                // leaves loopbackPort null.
                if (Int32.TryParse(strLoopbackPort, out var iLoopbackPort))
                {
                    loopbackPort = iLoopbackPort;
                }
                var strTcpPort = (string?)xloc.XPathSelectElement("TcpPort");
                int? tcpPort = null;
                if (Int32.TryParse(strTcpPort, out var iTcpPort))
                {
                    tcpPort = iTcpPort;
                }
                var xExternalNet = xloc.XPathSelectElement("LoopbackExternalSubNet");
                System.Net.IPNetwork? subnet = null;
                if (xExternalNet != null)
                {
                    var strExternalSubnet = (string?)xExternalNet;
                    if (System.Net.IPNetwork.TryParse(strExternalSubnet, out var netWork))
                    {
                        subnet = netWork;
                    }
                }

                AmsNetId? localNetId = null;
                if (strNetId != null)
                {
                    AmsNetId.TryParse(strNetId, out localNetId);
                }

                if (localNetId != null)
                {
                    this.NetId = localNetId;
                    // An empty Name element still sets Name to an empty string; only a missing
                    // element keeps the current Name.
                    if (name != null)
                    {
                        this.Name = name;
                    }
                    if (tcpPort.HasValue)
                    {
                        this.TcpPort = tcpPort.Value;
                    }
                    if (ipAddress != null)
                    {
                        // Stores the address as IPAddress formats it, not the raw element text.
                        this.LoopbackIP = ipAddress.ToString();
                    }
                    if (loopbackPort.HasValue)
                    {
                        this.LoopbackPort = loopbackPort.Value;
                    }
                    if (subnet != null)
                    {
                        this.LoopbackExternalSubnet = subnet.ToString()!;
                    }
                }
            }
        }

        /// <summary>
        /// Collects every matching element, in document order, into a new entry built by the entry
        /// type's own constructor. Returns an empty array when there are none; the Json, Route and
        /// Mqtt parsers follow the same pattern.
        /// </summary>
        RemoteEtherCATConfig[] parseEtherCATSection(XDocument? doc)
        {
            List<RemoteEtherCATConfig> etherCATs = new List<RemoteEtherCATConfig>();
            var elRemoteConnections = doc?.XPathSelectElements("TcConfig/RemoteConnections/EtherCAT");
            foreach (var xr in elRemoteConnections!)
            {
                var remoteEtherCATConfig = new RemoteEtherCATConfig(xr);
                etherCATs.Add(remoteEtherCATConfig);
            }
            return etherCATs.ToArray();
        }

        RemoteJsonConfig[] parseJsonSection(XDocument? doc)
        {
            List<RemoteJsonConfig> jsons = new();
            var elRemoteConnections = doc?.XPathSelectElements("TcConfig/RemoteConnections/Json");
            foreach (var xr in elRemoteConnections!)
            {
                var remoteJsonConfig = new RemoteJsonConfig(xr);
                jsons.Add(remoteJsonConfig);
            }
            return jsons.ToArray();
        }

        /// <summary>
        /// Unlike the array sections, only the first Server element is used, and null is returned
        /// when there is none.
        /// </summary>
        RemoteServerConfig? parseServerSection(XDocument? doc)
        {
            RemoteServerConfig? remoteServerConfig = null;
            var elRemoteServerConnections = doc?.XPathSelectElement("TcConfig/RemoteConnections/Server");
            if (elRemoteServerConnections != null)
            {
                remoteServerConfig = new RemoteServerConfig(elRemoteServerConnections);
            }
            return remoteServerConfig;
        }

        RouteConfig[] parseRoutesSection(XDocument? doc)
        {
            List<RouteConfig> remoteRoutes = new List<RouteConfig>();
            var elRemoteConnections = doc?.XPathSelectElements("TcConfig/RemoteConnections/Route");
            foreach (var xr in elRemoteConnections!)
            {
                var remoteRouteConfig = new RouteConfig(xr);
                remoteRoutes.Add(remoteRouteConfig);
            }
            return remoteRoutes.ToArray();
        }

        MqttConfig[] parseMqttSection(XDocument? doc)
        {
            List<MqttConfig> mqttBrokers = new ();
            var elRemoteConnections = doc?.XPathSelectElements("TcConfig/RemoteConnections/Mqtt");
            foreach (var xr in elRemoteConnections!)
            {
                var mqttConfig = new MqttConfig(xr);
                mqttBrokers.Add(mqttConfig);
            }
            return mqttBrokers.ToArray();
        }
    }
}
