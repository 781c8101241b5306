/*
 * Describes one route to a remote device: its name, address, AMS NetId, transport type, timing and
 * fragment settings, optional sub-routes and optional TLS or PSK security. The XML constructor
 * fills these from a route element, reads optional attributes and child elements, and keeps the
 * defaults where they are missing. TLS parsing is handed to TlsConfig, and a single PSK is read
 * from inside the Tls element. Security reports the mode from which of the Tls and Psk objects is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Xml;
using System.Xml.Linq;

namespace TwinCAT.Ads.Configuration
{
    /// <summary>
    /// Route Entry
    /// </summary>
    public class RouteConfig
    {
        #region Attributes
        private string _name = string.Empty;
        private string _address = string.Empty;
        private AmsNetId _netId = AmsNetId.Empty;
        private string _type = string.Empty;
        /// <summary>
        /// Default reconnect delay of 2000 ms, used when the AutoConnectDelay attribute is absent.
        /// </summary>
        private int _autoConnectDelay = 2000;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public RouteConfig()
        {
        }

        /// <summary>
        /// Attributes use bool.Parse and int.Parse, so malformed text throws FormatException.
        /// Absent ones keep their defaults.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public RouteConfig(System.Xml.Linq.XElement routeNode)
        {
            // attributes
            var unidirectionalAttribute = routeNode.Attribute("Unidirectional");
            if (unidirectionalAttribute != null)
            {
                Unidirectional = bool.Parse(unidirectionalAttribute.Value);
            }
            var autoConnectAttribute = routeNode.Attribute("AutoConnect");
            if (autoConnectAttribute != null)
            {
                AutoConnect = bool.Parse(autoConnectAttribute.Value);
            }
            var autoConnectDelayAttribute = routeNode.Attribute("AutoConnectDelay");
            if (autoConnectDelayAttribute != null)
            {
                AutoConnectDelay = int.Parse(autoConnectDelayAttribute.Value);
            }

            // A missing Name or Address element sets the property to null, replacing the
            // empty-string default.
            Name = routeNode.Element("Name")?.Value;
            Address = routeNode.Element("Address")?.Value;
            XElement netIdNode = routeNode.Element("NetId");
            // For example, a NetId element holding the text "1.2.3.4.5.6" plus a RemoteNetId child
            // gives "1.2.3.4.5.6". Whitespace around the text is trimmed.
            string amsNetIdString = netIdNode == null ? null : string.Concat(netIdNode.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
            if (!string.IsNullOrEmpty(amsNetIdString))
            {
                // Only the direct text of the element is used. The text of RemoteNetId or
                // RemoteMask children is not part of this string.
                NetId = AmsNetId.Parse(amsNetIdString);
                // RemoteNetId and RemoteMask are read only when the NetId element has its own
                // text. Otherwise they stay at their field defaults.
                string remoteHexString = netIdNode.Element("RemoteNetId")?.Value;
                if (!string.IsNullOrEmpty(remoteHexString))
                {
                    RemoteNetId = AmsNetId.Parse(remoteHexString);
                }
                string maskString = netIdNode.Element("RemoteMask")?.Value;
                if (!string.IsNullOrEmpty(maskString))
                {
                    RemoteMask = AmsNetId.Parse(maskString);
                }
            }

            // Like Name, a missing Type element leaves Type null.
            Type = routeNode.Element("Type")?.Value;
            var timeoutNode = routeNode.Element("Timeout");
            if (timeoutNode != null)
            {
                Timeout = int.Parse(timeoutNode.Value);
            }
            var maxFragmentNode = routeNode.Element("MaxFragment");
            if (maxFragmentNode != null)
            {
                MaxFragment = int.Parse(maxFragmentNode.Value);
            }
            var amsCompressionNode = routeNode.Element("AmsCompression");
            if (amsCompressionNode != null)
            {
                AmsCompression = int.Parse(amsCompressionNode.Value);
            }
            // ushort.Parse limits Flags to 0 through 65535. A larger value throws
            // OverflowException, and an empty element is skipped.
            string flagsString = routeNode.Element("Flags")?.Value;
            if (!string.IsNullOrEmpty(flagsString))
            {
                Flags = ushort.Parse(flagsString);
            }

            IEnumerable<XElement> xSubRoutes = routeNode.Elements("SubRoute");
            List<SubRouteConfig> subRouteList = new List<SubRouteConfig>();
            foreach (XElement subRouteElement in xSubRoutes)
            {
                // Each SubRoute element is expected to carry both a Name and a NetId child.
                string name = subRouteElement.Element("Name").Value;
                AmsNetId netId = new AmsNetId(subRouteElement.Element("NetId").Value);
                subRouteList.Add(new SubRouteConfig(name, netId));
            }
            // SubRoutes stays null when there are no SubRoute elements, rather than becoming an
            // empty array.
            if (subRouteList.Count > 0)
            {
                SubRoutes = subRouteList.ToArray();
            }
            var tlsNode = routeNode.Element("Tls");
            if (tlsNode != null)
            {
                Tls = new TlsConfig(tlsNode);

                // psk nested in Tls
                var pskNode = tlsNode.Element("Psk");
                // Only the first Psk element inside Tls is read. A Psk placed directly under the
                // route element is not looked at.
                if (pskNode != null)
                {
                    var idNode = pskNode.Element("Identity");
                    var keyNode = pskNode.Element("Key");
                    var pwdNode = pskNode.Element("Pwd");
                    // If a Key is present it wins over a Pwd. If neither matches, Psk stays null.
                    if (idNode != null && keyNode != null) {
                        var identity = idNode.Value;
                        var key = keyNode.Value;
                        Psk = new PskConfig(identity, null, key);
                    }
                    else if (idNode != null && pwdNode != null) {
                        XAttribute caseSensitiveAttr = pwdNode.Attribute("IdentityCaseSensitive");
                        bool? identityCaseSensitive = null;
                        if(caseSensitiveAttr != null) {
                            // XmlConvert.ToBoolean accepts "1" and "0" as well as "true" and
                            // "false". Without the attribute the value stays null.
                            identityCaseSensitive = XmlConvert.ToBoolean(caseSensitiveAttr.Value);
                        }
                        var identity = idNode.Value;
                        // keyNode is always null on this branch, because the first branch takes
                        // every case that has a Key.
                        var key = keyNode?.Value;

                        // The password is copied into a SecureString before being passed to
                        // PskConfig.
                        SecureString securePassword = new SecureString();
                        foreach (char ch in pwdNode.Value)
                        {
                            securePassword.AppendChar(ch);
                        }
                        Psk = new PskConfig(identity, null, securePassword, identityCaseSensitive);
                    }
                }

            }

        }
        #endregion

        #region Properties
        /// <summary>
        /// Name
        /// </summary>
        public string Name { get { return _name; } set { _name = value; } }

        /// <summary>
        /// IP Address
        /// </summary>
        public string Address { get { return _address; } set { _address = value; } }

        /// <summary>
        /// NetID
        /// </summary>
        public AmsNetId NetId { get { return _netId; } set { _netId = value; } }

        /// <summary>
        /// Transport Type
        /// </summary>
        public string Type { get { return _type; } set { _type = value; } }

        bool _unidirectional;
        /// <summary>
        /// Route only used in one direction
        /// </summary>
        public bool Unidirectional { get { return _unidirectional; } set { _unidirectional = value; } }

        
        /// <summary>
        /// Automatic reconnect target if the connection is interrupted
        /// </summary>
        public bool AutoConnect { get { return _autoConnect; } set { _autoConnect = value; } }

        /// <summary>
        /// Interval in milliseconds
        /// </summary>
        public int AutoConnectDelay { get { return _autoConnectDelay; } set { _autoConnectDelay = value; } }

        /// <summary>
        /// Remote NetID
        /// </summary>
        public AmsNetId RemoteNetId { get { return _remoteNetId; } set { _remoteNetId = value; } }

        /// <summary>
        /// Remote Mask
        /// </summary>
        public AmsNetId RemoteMask { get { return _remoteMask; } set { _remoteMask = value; } }

        bool _autoConnect;
        AmsNetId _remoteNetId;
        AmsNetId _remoteMask;
        /// <summary>
        /// -1 is the default timeout, used when the XML has no Timeout element.
        /// </summary>
        int _timeout = -1;
        /// <summary>
        /// Connection timeout in milliseconds. (Default: -1)
        /// </summary>
        public int Timeout { get { return _timeout; } set { _timeout = value; } }

        /// <summary>
        /// Max Size of Commands in bytes
        /// </summary>
        public int MaxFragment { get { return _maxFragment; } set { _maxFragment = value; } }
        /// <summary>
        /// AMS Compression for decoding ADS commands
        /// </summary>
        public int AmsCompression { get { return _amsCompression; } set { _amsCompression = value; } }
        /// <summary>
        /// Specific Flags for this route
        /// </summary>
        public ushort Flags { get { return _flags; } set { _flags = value; } }

        int _maxFragment;
        int _amsCompression;
        ushort _flags;
        /// <summary>
        /// Set only when at least one SubRoute was parsed, so readers must allow null.
        /// </summary>
        SubRouteConfig[] _subRoutes;
        public SubRouteConfig[] SubRoutes { get{ return _subRoutes; } set { _subRoutes = value; } }
        /// <summary>
        /// TLS
        /// </summary>
        public TlsConfig Tls { get { return _tls; } set { _tls = value; } }
        /// <summary>
        /// PSK
        /// </summary>
        public PskConfig Psk { get { return _psk; } set { _psk = value; } }
        TlsConfig _tls;
        PskConfig _psk;
        /// <summary>
        /// Is local
        /// </summary>
        public bool IsLocal { get { return NetId.IsLocal; } }

        /// <summary>
        /// Is loopback
        /// </summary>
        public bool IsLoopback { get { return NetId.IsLoopback; } }

        /// <summary>
        /// Connection is secured with TLS or Pre-Shared-Key.
        /// </summary>
        public SecurityType Security
        {
            get
            {
                // TLS takes precedence over PSK. Because the XML constructor fills Psk only when
                // Tls also exists, a route parsed from XML never reports PSK.
                if (_tls != null)
                {
                    return SecurityType.TLS;
                }
                if (_psk != null)
                {
                    return SecurityType.PSK;
                }

                return SecurityType.None;
            }
        }
        #endregion
    }
}
