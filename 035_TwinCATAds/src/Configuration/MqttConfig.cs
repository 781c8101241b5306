/*
 * Holds the settings for an MQTT connection, filled either from constructor arguments or from an
 * XML element read by the virtual ParseElement, which subclasses can extend. Passwords are kept in
 * SecureString fields and only turned back into strings when the Password or KeyPwd property is
 * read. The Security property works out the effective security mode from whichever of user
 * credentials, TLS data or PSK identity is filled, checking them in that order. TlsConfig holds
 * certificate, key, cipher and revocation data for the TLS case and parses its own XML element,
 * which MqttConfig hands to it. Both types offer Dump, which returns readable lines with passwords
 * masked.
 */
using System;
using System.Xml.Linq;
using System.Security;
using System.Collections.Generic;

namespace TwinCAT.Ads.Configuration
{
    public class MqttConfig
    {
        public bool CleanSession { get { return _cleanSession; } set { _cleanSession = value; } }
        public int KeepAlive { get { return _keepAlive; } set { _keepAlive = value; } }

        /// <summary>
        /// These defaults apply when neither a constructor nor the XML sets a value: clean session
        /// on and a keep-alive of 60.
        /// </summary>
        bool _cleanSession = true;
        int _keepAlive = 60;
        string _clientId;
        /// <summary>
        /// Optional. Default is MACHINENAME
        /// </summary>
        public string ClientId
        {
            // While the field is null the getter returns Environment.MachineName, so assigning
            // null brings the fallback back. An empty string is stored and returned as is.
            get
            {
                if (_clientId == null)
                {
                    return Environment.MachineName;
                }
                return _clientId;
            }
            set
            {
                _clientId = value;
            }
        }
        string _displayName;
        /// <summary>
        /// Optional name for the GUI, Default is MACHINENAME
        /// </summary>
        public string DisplayName
        {
            // Uses the same fallback as ClientId: machine name while the field is null.
            get
            {
                if (_displayName == null)
                {
                    return Environment.MachineName;
                }
                return _displayName;
            }
            set
            {
                _displayName = value;
            }
        }

        bool _noRetain;
        bool _unidirectional;
        /// <summary>
        /// WildcardWorkaround starts true, while NoRetain and Unidirectional start false.
        /// </summary>
        bool _wildcardWorkaround = true;


        string _address;
        /// <summary>
        /// 1883 is kept when the constructor gets a null port or the XML Address element has no
        /// Port attribute.
        /// </summary>
        int _port = 1883;
        string _topic;
        /// <summary>
        /// Nullable so that "not set" can be told apart from a level of 0. Dump leaves out the Qos
        /// line while it is null.
        /// </summary>
        int? _qos;

        string _user;
        /// <summary>
        /// Only this SecureString is stored. The Password getter builds a plain string from it on
        /// each read.
        /// </summary>
        SecureString _encryptedPassword;


        TlsConfig _tlsConfig;
        PskConfig _pskConfig;

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public MqttConfig() { }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public MqttConfig(string address, int? tcpIpPort, string topic, int? qos, SecurityConfigBase sec)
        {
            Address = address;
            // A null port leaves the 1883 default in place. A null qos leaves Qos null, as it was.
            if (tcpIpPort.HasValue) Port = tcpIpPort.Value;
            Topic = topic;
            if (qos.HasValue) Qos = qos;

            if (sec != null)
            {
                // The cast in each case relies on the Security tag matching the object's runtime
                // type. A mismatch throws InvalidCastException. Any tag not listed, such as None,
                // throws ArgumentOutOfRangeException, so a config with no security must be passed
                // as a null sec.
                switch (sec.Security)
                {
                    case SecurityType.TLS:
                        _tlsConfig = (TlsConfig)sec;
                        break;
                    case SecurityType.PSK:
                        _pskConfig = (PskConfig)sec;
                        break;
                    case SecurityType.User:
                        var user = (UserSecurityConfig)sec;
                        // The field takes the same SecureString instance that
                        // UserSecurityConfig.Password returns, not a copy of its characters.
                        _user = user.User;
                        _encryptedPassword = user.Password;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("sec");
                }
            }
        }
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public MqttConfig(string address, int? port) : this(address, port, string.Empty, null, null)
        {

        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        internal MqttConfig(XElement element)
        {
            // ParseElement is virtual, so an override in a subclass runs here, before that
            // subclass's own constructor body.
            ParseElement(element);
        }
        /// <summary>
        /// Every attribute and element is optional, and a missing one leaves the current value.
        /// bool.Parse accepts only "true" or "false" in any letter case, and int.Parse needs a
        /// plain integer. Any other text throws FormatException, which ends parsing part way
        /// through.
        /// </summary>
        protected virtual void ParseElement(XElement mqttElement)
        {

            // attributes
            var cleanSessionAttribute = mqttElement.Attribute("CleanSession");
            if (cleanSessionAttribute != null)
            {
                CleanSession = bool.Parse(cleanSessionAttribute.Value);
            }
            var keepAliveAttribute = mqttElement.Attribute("KeepAlive");
            if (keepAliveAttribute != null)
            {
                KeepAlive = int.Parse(keepAliveAttribute.Value);
            }
            var clientIdAttribute = mqttElement.Attribute("ClientId");
            if (clientIdAttribute != null)
            {
                ClientId = clientIdAttribute.Value;
            }
            var displayNameAttribute = mqttElement.Attribute("DisplayName");
            if (displayNameAttribute != null)
            {
                DisplayName = displayNameAttribute.Value;
            }
            var unidirectionalAttribute = mqttElement.Attribute("Unidirectional");
            if (unidirectionalAttribute != null)
            {
                Unidirectional = bool.Parse(unidirectionalAttribute.Value);
            }
            var noRetainAttribute = mqttElement.Attribute("NoRetain");
            if (noRetainAttribute != null)
            {
                NoRetain = bool.Parse(noRetainAttribute.Value);
            }
            var wildcardWorkaroundAttribute = mqttElement.Attribute("WildcardWorkaround");
            if (wildcardWorkaroundAttribute != null)
            {
                WildcardWorkaround = bool.Parse(wildcardWorkaroundAttribute.Value);
            }

            // child elements
            var addressNode = mqttElement.Element("Address");
            // Port, Topic, Qos and all security settings are read only inside this block. Without
            // an Address element they keep their defaults even if their own elements are present.
            if (addressNode != null)
            {
                Address = addressNode.Value;
                var portAttribute = addressNode.Attribute("Port");
                if (portAttribute != null)
                {
                    Port = int.Parse(portAttribute.Value);
                }
                var topicNode = mqttElement.Element("Topic");
                if (topicNode != null)
                {
                    Topic = topicNode.Value;
                }
                var qosNode = mqttElement.Element("Qos");
                if (qosNode != null)
                {
                    Qos = int.Parse(qosNode.Value);
                }
                var userNode = mqttElement.Element("User");
                var tlsNode = mqttElement.Element("Tls");
                var pskNode = mqttElement.Element("Psk");
                // At most one security kind is applied. User wins over Tls, and Tls wins over Psk,
                // even when several elements are present.
                if (userNode != null)
                {
                    User = userNode.Value;
                    // Pwd is looked up as a sibling of User under the MQTT element, not as a child
                    // of User.
                    var pwdNode = mqttElement.Element("Pwd");
                    if (pwdNode != null)
                    {
                        Password = pwdNode.Value;
                    }
                }
                else if (tlsNode != null)
                {
                    Tls = new TlsConfig(tlsNode);
                }
                else if (pskNode != null)
                {
                    var idNode = pskNode.Element("Identity");
                    var keyNode = pskNode.Element("Key");
                    var pwdNode = pskNode.Element("Pwd");
                    // A PskConfig is created as soon as a Psk element exists, even when neither
                    // branch below matches. In that case Identity stays unset and Security does
                    // not report PSK.
                    Psk = new PskConfig();
                    if (idNode != null && keyNode != null)
                    {
                        Psk.Identity = idNode.Value;
                        Psk.Key = keyNode.Value;
                    }
                    else if (idNode != null && pwdNode != null) {
                        var caseSensitiveAttr = pwdNode.Attribute("IdentityCaseSensitive");
                        if (caseSensitiveAttr != null) {
                            Psk.IdentityCaseSensitive = System.Xml.XmlConvert.ToBoolean(caseSensitiveAttr.Value);
                        }
                        Psk.Identity = idNode.Value;
                        Psk.Key = keyNode?.Value;
                        Psk.Password = pwdNode.Value;
                    }
                }
            }
        }

        public bool NoRetain { get { return _noRetain; } set { _noRetain = value; } }
        public bool Unidirectional { get { return _unidirectional; } set { _unidirectional = value; } }
        public bool WildcardWorkaround { get { return _wildcardWorkaround; } set { _wildcardWorkaround = value; } }

        public string Address { get { return _address; } set { _address = value; } }
        public int Port { get { return _port; } set { _port = value; } }
        public string Topic { get { return _topic; } set { _topic = value; } }
        public int? Qos { get { return _qos; } set { _qos = value; } }

        public string User { get { return _user; } set { _user = value; } }
        public string Password
        {
            get
            {
                string password = null;
                if (_encryptedPassword != null)
                {
                    // Returns null when no password was set. Otherwise it returns a new string
                    // built from the decrypted SecureString contents.
                    password = _encryptedPassword.UseDecryptedSecureString(str => string.Copy(str));
                }
                return password;
            }
            set
            {
                // Any non-null value, including "", creates a fresh SecureString filled one
                // character at a time. Null clears the stored password.
                if (value != null)
                {
                    _encryptedPassword = new SecureString();
                    foreach (char ch in value)
                    {
                        _encryptedPassword.AppendChar(ch);
                    }
                }
                else
                {
                    _encryptedPassword = null;
                }
            }
        }

        public TlsConfig Tls { get { return _tlsConfig; } set { _tlsConfig = value; } }
        public PskConfig Psk { get { return _pskConfig; } set { _pskConfig = value; } }

        public override string ToString()
        {
            return $"MqttRoute (Address:{Address}, Port:{Port})";
        }

        public SecurityType Security
        {
            get
            {
                // An empty password counts as no credentials. For example, User "plc" with
                // Password "" falls through to the TLS and PSK checks.
                if (!string.IsNullOrEmpty(User) && !string.IsNullOrEmpty(Password))
                {
                    return SecurityType.User;
                }

                if(Tls != null)
                {
                    // Only the first CA entry is checked. TLS is reported only when that entry,
                    // Cert or Key holds text. A TlsConfig with all three empty falls through to
                    // PSK.
                    if(!string.IsNullOrEmpty(Tls.CA?[0]) || !string.IsNullOrEmpty(Tls.Cert) || !string.IsNullOrEmpty(Tls.Key))
                    {
                        return SecurityType.TLS;
                    }
                }

                // A PSK is reported only when it has a non-empty Identity, so an empty PskConfig
                // yields None.
                if (Psk != null && !string.IsNullOrEmpty(Psk.Identity))
                {
                    return SecurityType.PSK;
                }

                return SecurityType.None;
            }
        }

        /// <summary>
        /// For debugging purpose. No sensitive data are included.
        /// </summary>
        /// <returns>An array of strings.</returns>
        public string[] Dump()
        {
            // Lines are read from the raw fields, not from the properties. An unset ClientId
            // therefore shows as "ClientId: " rather than the machine name, and DisplayName
            // appears only when it was set explicitly.
            var list = new List<string>();
                        list.Add("Address: " + _address);
            if (_displayName != null)
            {
                list.Add("DisplayName: " + _displayName);
            }
                        list.Add($"Port: {_port}");
                        list.Add("Topic: " + _topic);
                        list.Add("ClientId: " + _clientId);
            if (_user != null)
            {
                list.Add("User: " + _user);
            }
            if (_encryptedPassword != null)
            {
                // Only the fact that a password exists is written, never its value.
                list.Add("EncryptedPassword: ****");
            }
            if (_qos.HasValue)
            {
                list.Add($"Qos: {_qos}");
            }
                        list.Add($"CleanSession: {_cleanSession}");
                        list.Add($"KeepAlive: {_keepAlive}");
                        list.Add($"NoRetain: {_noRetain}");
                        list.Add($"Unidirectional: {_unidirectional}");
                        list.Add($"WildcardWorkaround: {_wildcardWorkaround}");
                        // Works the mode out through the Security property, which reads Password
                        // to compare it with empty.
                        list.Add($"SecurityType: {Security}");
            // The PSK lines and then the TLS lines are appended after the MQTT lines, in that
            // order.
            if (_pskConfig != null)
            {
                foreach (string line in _pskConfig.Dump())
                {
                    list.Add(line);
                }
            }
            if (_tlsConfig != null)
            {
                foreach (string line in _tlsConfig.Dump())
                {
                    list.Add(line);
                }
            }
            return list.ToArray();
        }
    }

    /// <summary>
    /// Carries the TLS settings for a connection. Its base class tags it as SecurityType.TLS in
    /// every constructor.
    /// </summary>
    public class TlsConfig : SecurityConfigBase
    {

        /// <summary>
        /// Can hold several CA entries, but MqttConfig.Security only looks at the first one.
        /// </summary>
        string[] _ca;
        string _cert;
        string _key;
        string _sslProtocolVersion;
        /// <summary>
        /// The key password is kept as a SecureString, and KeyPwd turns it back into a string on
        /// read.
        /// </summary>
        SecureString _keyPwd;
        string[] _revokationList;
        string[] _cipher;
        bool _insecure;
        bool _ignoreCn;
        bool _ignoreCommonCa;
        bool _selfSigned;

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public TlsConfig() : base(SecurityType.TLS) { }
        /// <summary>
        /// The arrays and the SecureString are stored as passed, not copied. Insecure, IgnoreCn,
        /// IgnoreCommonCa and SelfSigned stay false.
        /// </summary>
        public TlsConfig(string[] ca, string cert, string key, SecureString keyPassword, string version, string[] cipher, string[] crl) : base(SecurityType.TLS)
        {
            _ca = ca;
            _cert = cert;
            _key = key;
            _keyPwd = keyPassword;
            _sslProtocolVersion = version;
            _cipher = cipher;
            _revokationList = crl;
        }
        internal TlsConfig(XElement element) : base(SecurityType.TLS)
        {
            // The four flag attributes use bool.Parse. A missing attribute leaves its flag false,
            // and text other than true or false throws FormatException.
            var insecureAttribute = element.Attribute("Insecure");
            if(insecureAttribute != null)
            {
                _insecure = bool.Parse(insecureAttribute.Value);
            }
            var ignoreCnAttribute = element.Attribute("IgnoreCn");
            if (ignoreCnAttribute != null)
            {
                _ignoreCn = bool.Parse(ignoreCnAttribute.Value);
            }
            var ignoreCommonCaAttribute = element.Attribute("IgnoreCommonCa");
            if (ignoreCommonCaAttribute != null)
            {
                _ignoreCommonCa = bool.Parse(ignoreCommonCaAttribute.Value);
            }
            var selfSignedAttribute = element.Attribute("SelfSigned");
            if (selfSignedAttribute != null)
            {
                _selfSigned = bool.Parse(selfSignedAttribute.Value);
            }
            var xCa = element.Elements("Ca");
            var caList = new List<string>();
            foreach (XElement caElement in xCa)
            {
                caList.Add(caElement.Value);
            }
            // CA stays null when there is no Ca element. Cipher is different and becomes an empty
            // array.
            if (caList.Count > 0)
            {
                _ca = caList.ToArray();
            }
            var certNode = element.Element("Cert");
            if (certNode != null)
            {
                _cert = certNode.Value;
            }
            var keyNode = element.Element("Key");
            if (keyNode != null)
            {
                _key = keyNode.Value;
            }
            var keyPwdNode = element.Element("KeyPwd");
            if (keyPwdNode != null)
            {
                // Goes through the KeyPwd setter so that the value is stored as a SecureString.
                KeyPwd = keyPwdNode.Value;
            }
            var versionNode = element.Element("Version");
            if (versionNode != null)
            {
                _sslProtocolVersion = versionNode.Value;
            }

            var xCiphers = element.Elements("Cipher");
            var cipherList = new List<string>();
            foreach (XElement cipherElement in xCiphers)
            {
                cipherList.Add(cipherElement.Value);
            }
            // Cipher is always non-null after XML parsing, even with no Cipher elements.
            _cipher = cipherList.ToArray();

            var xCrl = element.Elements("Crl");
            var crlList = new List<string>();
            foreach (XElement crlElement in xCrl)
            {
                crlList.Add(crlElement.Value);
            }
            if (crlList.Count > 0)
            {
                _revokationList = crlList.ToArray();
            }
        }
        public string[] CA { get { return _ca; } set { _ca = value; } }
        public string Cert { get { return _cert; } set { _cert = value; } }
        public string Key { get { return _key; } set { _key = value; } }
        public string Version { get { return _sslProtocolVersion; } set { _sslProtocolVersion = value; } }
        public string KeyPwd
        {
            get
            {
                string password = null;
                if (_keyPwd != null)
                {
                    password = _keyPwd.UseDecryptedSecureString(s => string.Copy(s));
                }
                return password;
            }
            set
            {
                if (value != null)
                {
                    _keyPwd = new SecureString();
                    foreach (char ch in value)
                    {
                        _keyPwd.AppendChar(ch);
                    }
                }
                else
                {
                    _keyPwd = null;
                }
            }
        }
        public string[] Crl { get { return _revokationList; } set { _revokationList = value; } }
        /// <summary>
        /// Read-only, so ciphers can only be supplied through one of the constructors.
        /// </summary>
        public string[] Cipher { get { return _cipher; } }


        /// <summary>
        /// Maps the XML version names to SslProtocols, for example "tlsv1_2" to Tls12. The match is
        /// case-sensitive. Any other text, including null, throws NotSupportedException.
        /// </summary>
        static System.Security.Authentication.SslProtocols ParseFromXml(string versionString)
        {
            switch (versionString)
            {
                case "tlsv1":
                    return System.Security.Authentication.SslProtocols.Tls;
                case "tlsv1_1":
                    return System.Security.Authentication.SslProtocols.Tls11;
                case "tlsv1_2":
                    return System.Security.Authentication.SslProtocols.Tls12;
                case "tlsv1_3":
                    return System.Security.Authentication.SslProtocols.Tls13;
                default:
                    throw new System.NotSupportedException("TLS Version '" + versionString + "' not supported!");
            }
        }
        /// <summary>
        /// The inverse of ParseFromXml. Tls13 gives "tlsv1_3", and any other value, including
        /// combined flags, throws NotSupportedException.
        /// </summary>
        static string ProtocolString(System.Security.Authentication.SslProtocols protocol)
        {
            switch (protocol)
            {
                case System.Security.Authentication.SslProtocols.Tls:
                    return "tlsv1";
                case System.Security.Authentication.SslProtocols.Tls11:
                    return "tlsv1_1";
                case System.Security.Authentication.SslProtocols.Tls12:
                    return "tlsv1_2";
                case System.Security.Authentication.SslProtocols.Tls13:
                    return "tlsv1_3";
                default:
                    throw new System.NotSupportedException($"TLS Version '{protocol}' not supported!");
            }
        }

        public bool Insecure { get { return _insecure; } set { _insecure = value; } }
        public bool IgnoreCn { get { return _ignoreCn; } set { _ignoreCn = value; } }
        public bool IgnoreCommonCa { get { return _ignoreCommonCa; } set { _ignoreCommonCa = value; } }
        public bool SelfSigned { get { return _selfSigned; } set { _selfSigned = value; } }

        /// <summary>
        /// For debugging purpose. No sensitive data are included.
        /// </summary>
        /// <returns>An array of strings.</returns>
        public string[] Dump()
        {
            // Lists one line per CA, cipher and revocation entry. The key password appears only as
            // a mask, and the version line appears only when a version is set.
            var list = new List<string>();
            if (_ca != null)
            {
                foreach (string ca in _ca)
                {
                    list.Add("CA: '" + ca + "'");
                }
            }
            if (_cert != null)
            {
                list.Add("Cert: '" + _cert + "'");
            }
            if (_key != null)
            {
                list.Add("Key: '" + _key + "'");
            }
            if (_keyPwd != null)
            {
                list.Add("KeyPwd: ****");
            }
                        list.Add($"Insecure: {_insecure}");
                        list.Add($"IgnoreCn: {_ignoreCn}");
                        list.Add($"IgnoreCommonCa: {_ignoreCommonCa}");
            if (_cipher != null)
            {
                foreach (string cipher in _cipher)
                {
                    list.Add("Cipher: '" + cipher + "'");
                }
            }
            if (_revokationList != null)
            {
                foreach (string revoke in _revokationList)
                {
                    list.Add("Revokation: '" + revoke + "'");
                }
            }
                                    list.Add($"SelfSigned: {_selfSigned}");
            if (_sslProtocolVersion != null)
            {
                list.Add("TLSVersion: " + _sslProtocolVersion);
            }
            return list.ToArray();
        }
    }
}
