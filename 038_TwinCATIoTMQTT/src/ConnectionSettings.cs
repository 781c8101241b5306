using System;
using System.IO;
using System.Xml.Serialization;

namespace TwinCAT.IoT.MQTT
{
    /// <summary>
    /// Settings class for connection settings
    /// </summary>
    public class ConnectionSettings
    {
        /// <summary>
        /// create new ConnectionSettings
        /// </summary>
        public ConnectionSettings()
        {
            // Defaults for a new instance; XML deserialization also starts from these, so elements
            // missing from a file keep these values.
            this.Broker = "";
            // 1883 is the standard unencrypted MQTT port.
            this.BrokerPort = 1883;
            this.UserID = "";
            this.WithCertificates = false;
            this.CA_Certificate = "";
            this.Cert_Certificate = "";
            this.Key_Certificate = "";
            // 30,000,000 ticks × 100 ns = 3 seconds.
            this.CommunicationTimeout = 30000000;
            // 600,000,000 ticks × 100 ns = 60 seconds.
            this.KeepAlivePeriod = 600000000;
            // 32768 bytes = 32 KiB.
            this.TcpBufferSize = 32768;
        }

        /// <summary>
        /// Returns a new instance with every setting copied from this one.
        /// </summary>
        public ConnectionSettings Clone()
        {
            ConnectionSettings settings = new ConnectionSettings();
            settings.Clone(this);
            return settings;
        }

        /// <summary>
        /// Copies the encrypted password fields directly rather than going through Password and
        /// Key_Pwd, so no decrypt and re-encrypt happens. Every property must be listed here, or
        /// Clone, ReadFromFile and ReadFromString silently drop it.
        /// </summary>
        private void Clone(ConnectionSettings org)
        {
            this.Broker = org.Broker;
            this.BrokerPort = org.BrokerPort;
            this.UserID = org.UserID;
            this.PasswordCrypted = org.PasswordCrypted;
            this.WithCertificates = org.WithCertificates;
            this.CA_Certificate = org.CA_Certificate;
            this.Cert_Certificate = org.Cert_Certificate;
            this.Key_Certificate = org.Key_Certificate;
            this.Key_PwdCrypted = org.Key_PwdCrypted;
            this.CommunicationTimeout = org.CommunicationTimeout;
            this.KeepAlivePeriod = org.KeepAlivePeriod;
            this.TcpBufferSize = org.TcpBufferSize;
        }

        /// <summary>
        /// Compares the decrypted passwords, so a null and an empty encrypted value count as equal,
        /// since both read back as an empty string. Throws if x is null; Equals checks the type
        /// first.
        /// </summary>
        public bool IsEqualTo(ConnectionSettings x)
        {
            return ( this.Broker             == x.Broker
                && this.BrokerPort           == x.BrokerPort
                && this.UserID               == x.UserID
                && this.Password             == x.Password
                && this.WithCertificates     == x.WithCertificates
                && this.CA_Certificate       == x.CA_Certificate
                && this.Cert_Certificate     == x.Cert_Certificate
                && this.Key_Certificate      == x.Key_Certificate
                && this.Key_Pwd              == x.Key_Pwd
                && this.CommunicationTimeout == x.CommunicationTimeout
                && this.KeepAlivePeriod      == x.KeepAlivePeriod
                && this.TcpBufferSize        == x.TcpBufferSize);
        }

        public override bool Equals(object obj)
        {
            return (obj is ConnectionSettings)
                && (IsEqualTo(obj as ConnectionSettings));
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }


        public override string ToString()
        {
            // Without a broker the other fields say nothing useful, so the result is a fixed
            // marker. The password is never part of the text.
            if (string.IsNullOrEmpty(Broker))
            {
                return "<Unconfigured ConnectionSettings>";
            }

            if (string.IsNullOrEmpty(UserID))
            {
                return string.Format("{0}:{1}", Broker, BrokerPort);
            }

            return string.Format("{0}:{1} User:{2}", Broker, BrokerPort, UserID);
        }


        #region Properties

        /// <summary>
        /// IP Adress of the MQTT Broker
        /// </summary>
        public string Broker { get; set; }

        /// <summary>
        /// Port number of the remote MQTT Broker
        /// </summary>
        public int BrokerPort { get; set; }

        /// <summary>
        /// User name for authentification
        /// </summary>
        public string UserID { get; set; }

        /// <summary>
        /// Password for authentification (stored encrypted)
        /// </summary>
        [XmlIgnore]
        public string Password
        {
            get
            {
                // Null and empty both read back as an empty string, so callers never get null from
                // this property.
                if (string.IsNullOrEmpty(PasswordCrypted))
                {
                    return string.Empty;
                }
                return Encryption.DecryptString(PasswordCrypted);
            }

            set
            {
                // Null or empty is stored unchanged rather than encrypted, so "no password" stays
                // recognizable in PasswordCrypted and in the XML.
                if (string.IsNullOrEmpty(value))
                {
                    PasswordCrypted = value;
                }
                else
                {
                    PasswordCrypted = Encryption.EncryptString(value);
                }
            }
        }

        /// <summary>
        /// Encrypted version of password
        /// </summary>
        public string PasswordCrypted { get; set; }


        /// <summary>
        /// Flag to indicate if communication using TLS certificates
        /// </summary>
        public bool WithCertificates { get; set; }

        /// <summary>
        /// Certificate path for Certificate Authority (along with full path)
        /// </summary>
        public string CA_Certificate { get; set; }

        /// <summary>
        /// Certificate path for Client Certificate(along with full path)
        /// </summary>
        public string Cert_Certificate { get; set; }

        /// <summary>
        /// Certificate path for Client Private Key
        /// </summary>
        public string Key_Certificate { get; set; }

        /// <summary>
        /// Optional password for the private key
        /// </summary>
        [XmlIgnore]
        public string Key_Pwd
        {
            // Same rules as Password: null or empty reads as an empty string.
            get
            {
                if (string.IsNullOrEmpty(Key_PwdCrypted))
                {
                    return string.Empty;
                }
                return Encryption.DecryptString(Key_PwdCrypted);
            }

            set
            {
                // Null or empty is stored unchanged, so a key without a password keeps an empty
                // Key_PwdCrypted.
                if (string.IsNullOrEmpty(value))
                {
                    Key_PwdCrypted = value;
                }
                else
                {
                    Key_PwdCrypted = Encryption.EncryptString(value);
                }
            }
        }


        /// <summary>
        /// Encrypted version of Key_Password
        /// </summary>
        public string Key_PwdCrypted { get; set; }

        /// <summary>
        /// Communication timeout in 100-ns ticks
        /// </summary>
        public long CommunicationTimeout { get; set; }

        /// <summary>
        /// Keep Alive Period in ticks
        /// </summary>
        public long KeepAlivePeriod { get; set; }

        /// <summary>
        /// Size of the TCP client buffers
        /// </summary>
        public int TcpBufferSize { get; set; }

        #endregion

        /// <summary>
        /// Read settings from xml file
        /// </summary>
        /// <param name="path">Path of file</param>
        public static ConnectionSettings FromFile(string path)
        {
            // Throws FileNotFoundException for a missing file before the serializer is created.
            if ( !File.Exists(path) )
            {
                throw new FileNotFoundException();
            }

            // Only the encrypted password properties are serialized; Password and Key_Pwd are
            // marked XmlIgnore, so plain text never reaches the file.
            XmlSerializer serializer = XmlSerializer.FromTypes(new[] { typeof(ConnectionSettings) })[0];
            using (FileStream fileReader = File.Open(path, FileMode.OpenOrCreate))
            {
                return (ConnectionSettings)serializer.Deserialize(fileReader);
            }
        }

        /// <summary>
        /// Read settings from xml file
        /// </summary>
        /// <param name="path">Path of file</param>
        [Obsolete("Use static method FromFile instead.")]
        public void ReadFromFile(string path)
        {
            // Loads into a separate instance and copies its values over this one, so a failed load
            // leaves the current values as they were.
            ConnectionSettings org = FromFile(path);
            Clone(org);
        }

        /// <summary>
        /// Read settings from xml stringv
        /// </summary>
        /// <param name="xmlText">String that includes xml information</param>
        public static ConnectionSettings FromString(string xmlText)
        {
            // Throws InvalidOperationException from the serializer if the text is not valid XML
            // for this type.
            XmlSerializer serializer = XmlSerializer.FromTypes(new[] { typeof(ConnectionSettings) })[0];
            using (StringReader theReader = new StringReader(xmlText))
            {
                return (ConnectionSettings)serializer.Deserialize(theReader);
            }
        }

        /// <summary>
        /// Read settings from xml stringv
        /// </summary>
        /// <param name="xmlText">String that includes xml information</param>
        [Obsolete("Use static method FromFile instead.")]
        public void ReadFromString(string xmlText)
        {
            // Parses into a separate instance before copying, so bad XML leaves this instance
            // unchanged.
            var org = FromString(xmlText);
            Clone(org);
        }

        /// <summary>
        /// Write settings into xml file
        /// </summary>
        /// <param name="path">Path of file</param>
        public void Write(string path)
        {
            XmlSerializer serializer = XmlSerializer.FromTypes(new[] { typeof(ConnectionSettings) })[0];
            // GetDirectoryName returns an empty string for a bare file name, which means the
            // current directory, so nothing is created in that case.
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // CreateText overwrites any existing file at the path.
            using (StreamWriter streamWriter = File.CreateText(path))
            {
                serializer.Serialize(streamWriter, this);
            }
        }

        /// <summary>
        /// Write Connection settings into xml formatted string
        /// </summary>
        /// <param name="xmlText">string with xml information</param>
        public void Write(out string xmlText)
        {
            XmlSerializer serializer = XmlSerializer.FromTypes(new[] { typeof(ConnectionSettings) })[0];
            using (StringWriter textWriter = new StringWriter())
            {
                // StringWriter reports UTF-16, so the XML declaration in the result names utf-16.
                serializer.Serialize(textWriter, this);
                xmlText = textWriter.ToString();
            }

        }

    }
}
