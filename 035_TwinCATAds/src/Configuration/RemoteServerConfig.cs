/*
 * Reads server-side security settings from a server XML element: one TLS configuration and a list
 * of PSK entries nested inside the Tls element.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Security;

namespace TwinCAT.Ads.Configuration
{
    public class RemoteServerConfig
    {
        private TlsConfig _tls;
        public TlsConfig Tls { get { return _tls; } set { _tls = value; } }

        private PskConfig[] _psk;
        public PskConfig[] Psk { get { return _psk; } set { _psk = value; } }

        internal RemoteServerConfig(XElement serverNode)
        {
            ParseElement(serverNode);
        }

        /// <summary>
        /// Both Tls and Psk stay null when the element has no Tls child, because PSK entries are
        /// looked for only under Tls.
        /// </summary>
        protected virtual void ParseElement(XElement serverNode)
        {
            var tlsNode = serverNode.Element("Tls");
            if(tlsNode != null)
            {
                _tls = new TlsConfig(tlsNode);

                // Unlike RouteConfig, every Psk element here is collected, not only the first one.
                var pskNodes = tlsNode.Elements("Psk");
                var pskList = new List<PskConfig>();
                foreach (XElement pskNode in pskNodes) {
                    if (pskNode != null)
                    {
                        var idNode = pskNode.Element("Identity");
                        var keyNode = pskNode.Element("Key");
                        var pwdNode = pskNode.Element("Pwd");
                        // Each Psk needs Identity and either Key or Pwd to be added. An entry missing
                        // these is skipped without an error.
                        if (idNode != null && keyNode != null) {
                        var identity = idNode.Value;
                        var key = keyNode.Value;

                        // The key variant passes null as the middle constructor argument and
                        // leaves case sensitivity unspecified.
                        pskList.Add(new PskConfig(identity, null, key));
                        }
                        else if (idNode != null && pwdNode != null) {
                            var caseSensitive = pwdNode.Attribute("IdentityCaseSensitive");
                            bool? identityCaseSensitive = null;
                            if (caseSensitive != null) {
                                // A missing attribute leaves the value null. XmlConvert accepts
                                // "true", "false", "1" and "0".
                                identityCaseSensitive = XmlConvert.ToBoolean(caseSensitive.Value);
                            }
                            var identity = idNode.Value;
                            var key = keyNode?.Value;

                            // The password text is copied character by character into a
                            // SecureString before being passed on.
                            SecureString securePassword = new SecureString();
                            foreach (char ch in pwdNode.Value)
                            {
                                securePassword.AppendChar(ch);
                            }
                            pskList.Add(new PskConfig(identity, null, securePassword, identityCaseSensitive));
                        }
                    }
                }
                // With Tls present but no usable Psk entries, Psk becomes an empty array, not
                // null.
                _psk = pskList.ToArray();
            }
        }
    }
}
