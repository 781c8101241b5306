/*
 * Holds the settings for one MQTT broker connection and moves them to and from XML through a
 * single shared XmlSerializer. The two secrets, Password and Key_Pwd, are never stored as plain
 * text: their setters encrypt into PasswordCrypted and Key_PwdCrypted, their getters decrypt, and
 * only the encrypted properties reach the XML because the plain ones carry XmlIgnore. Clone copies
 * the encrypted strings unchanged, while IsEqualTo compares the decrypted values.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using TwinCAT.IoT;
using TwinCAT.IoT.Definition;
using System.Collections.Concurrent;

namespace TwinCAT.IoT.MQTT
{
    public class ConnectionSettings : IMqttConnectionSettings
    {
        /// <summary>
        /// Cached XML text of a default instance, filled the first time EmptyXMLString is read and
        /// reused afterwards.
        /// </summary>
        private static string _EmptyXMLString;

        public static string EmptyXMLString
        {
            get
            {
                if (_EmptyXMLString == null)
                {
                    // Empty yields a fresh default instance, so the cached text reflects the
                    // constructor defaults.
                    Empty.Write(out _EmptyXMLString);
                }
                return _EmptyXMLString;
            }
        }


        /// <summary>
        /// A new instance is built on each read, so a caller may change the result without
        /// affecting any other caller.
        /// </summary>
        public static ConnectionSettings Empty
        {
            get
            {
                return new ConnectionSettings();
            }
        }

        private static System.Xml.Serialization.XmlSerializer _Serializer;
        private static System.Xml.Serialization.XmlSerializer Serializer
        {
            get
            {
                if (_Serializer == null)
                {
                    // FromTypes returns one serializer per type passed; index 0 is the serializer
                    // for ConnectionSettings. It is built once and kept.
                    _Serializer = System.Xml.Serialization.XmlSerializer.FromTypes(new[] { typeof(ConnectionSettings) })[0];
                }
                return _Serializer;
            }
        }
        public ConnectionSettings()
        {
            Broker = "";
            BrokerPort = 1883;
            UserID = "";
            WithCertificates = false;
            CA_Certificate = "";
            Cert_Certificate = "";
            Key_Certificate = "";

            // Both timeouts are held in ticks, not seconds: 30 s is 300,000,000 ticks and 10 min
            // is 6,000,000,000 ticks, which is why the properties are Int64.
            CommunicationTimeout = TimeSpan.TicksPerSecond * 30;
            KeepAlivePeriod = TimeSpan.TicksPerMinute * 10;
            TcpBufferSize = 32768;
        }

        public ConnectionSettings Clone()
        {
            ConnectionSettings res = new ConnectionSettings();
            // The new default instance has every field overwritten by the private Clone, so no
            // constructor default survives.
            res.Clone(this);
            return res;
        }

        private void Clone(ConnectionSettings org)
        {
            Broker = org.Broker;
            BrokerPort = org.BrokerPort;
            UserID = org.UserID;
            // The encrypted string is copied directly. Assigning through Password would encrypt
            // again with a new random key, which would give different stored text for the same
            // secret.
            this.PasswordCrypted = org.PasswordCrypted;
            WithCertificates = org.WithCertificates;
            CA_Certificate = org.CA_Certificate;
            Cert_Certificate = org.Cert_Certificate;
            Key_Certificate = org.Key_Certificate;
            Key_PwdCrypted = org.Key_PwdCrypted;
            CommunicationTimeout = org.CommunicationTimeout;
            KeepAlivePeriod = org.KeepAlivePeriod;
            TcpBufferSize = org.TcpBufferSize;
        }


        IConnectionSettings IConnectionSettings.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// Any IConnectionSettings implementation other than ConnectionSettings compares unequal.
        /// </summary>
        bool IConnectionSettings.IsEqualTo(IConnectionSettings x)
        {
            if (x is ConnectionSettings)
            {
                return IsEqualTo((ConnectionSettings)x);
            }
            return false;
        }

        public bool IsEqualTo(ConnectionSettings x)
        {
            // Password and Key_Pwd are compared after decryption rather than through their
            // encrypted forms. The same secret encrypted twice gives different strings, so
            // comparing the encrypted forms would report equal settings as different.
            return (Broker == x.Broker &&
              BrokerPort == x.BrokerPort &&
              UserID == x.UserID &&
              Password == x.Password &&
              WithCertificates == x.WithCertificates &&
              CA_Certificate == x.CA_Certificate &&
              Cert_Certificate == x.Cert_Certificate &&
              Key_Certificate == x.Key_Certificate &&
              Key_Pwd == x.Key_Pwd &&
              CommunicationTimeout == x.CommunicationTimeout &&
              KeepAlivePeriod == x.KeepAlivePeriod &&
              TcpBufferSize == x.TcpBufferSize
              );
        }
        public override bool Equals(object obj) => (obj is ConnectionSettings ? IsEqualTo((ConnectionSettings)obj) : false);

        public override int GetHashCode()
        {
            return 0;
        }

        public override string ToString()
        {
            // Example: Broker "host", BrokerPort 1883 and an empty UserID give "host:1883"; adding
            // UserID "u" gives "host:1883 User:u".
            if (string.IsNullOrEmpty(Broker))
            {
                return "<Unconfigured ConnectionSettings>";
            }
            else if (string.IsNullOrEmpty(UserID))
            {
                return $"{Broker}:{BrokerPort}";
            }

            return $"{Broker}:{BrokerPort} User:{UserID}";
        }

        /// <summary>
        /// Gets or sets the broker.
        /// </summary>
        /// <value>
        /// The broker.
        /// </value>
        public string Broker { get; set; }

        /// <summary>
        /// Gets/Sets the broker port.
        /// </summary>
        /// 
        public Int32 BrokerPort { get; set; }

        /// <summary>
        /// Gets/Sets the user identifier.
        /// </summary>
        /// 
        public String UserID { get; set; }

        /// <summary>
        /// Gets/Sets the password.
        /// </summary>
        /// 
        [System.Xml.Serialization.XmlIgnore]
        public String Password
        {
            get
            {
                // A null or empty stored value gives an empty string without calling the
                // decryption. DecryptString also returns an empty string when decryption fails.
                if (string.IsNullOrEmpty(PasswordCrypted))
                    return string.Empty;

                return Encryption.DecryptString(PasswordCrypted);
            }
            set
            {
                // A null or empty value is stored unencrypted as given, so reading Password
                // afterwards returns an empty string in both cases.
                if (string.IsNullOrEmpty(value))
                    PasswordCrypted = value;
                else
                    PasswordCrypted = Encryption.EncryptString(value);
            }
        }

        /// <summary>
        /// The form that is serialized and cloned; set it only with text produced by
        /// Encryption.EncryptString, or the Password getter returns an empty string.
        /// </summary>
        public String PasswordCrypted { get; set; }
#region Cert related stuff
        /// <summary>
        /// Gets/Sets if the Channel shoud use TLS connection
        /// </summary>
        /// 
        public Boolean WithCertificates { get; set; }
        /// <summary>
        /// Gets/Sets the channel CA Certificate.
        /// </summary>
        /// 
        public String CA_Certificate { get; set; }
        /// <summary>
        ///  Gets/Sets the Client Certificate.
        /// </summary>
        /// 
        public String Cert_Certificate { get; set; }
        /// <summary>
        ///  Gets/Sets the client key of the client cert
        /// </summary>
        /// 
        public String Key_Certificate
        {
            get;
            set;
        }

        /// <summary>
        /// Gets/Sets the passord of the client key of the client cert.
        /// </summary>
        /// 
        [System.Xml.Serialization.XmlIgnore]
        public String Key_Pwd
        {
            get
            {
                if (string.IsNullOrEmpty(Key_PwdCrypted))
                    return string.Empty;

                return Encryption.DecryptString(Key_PwdCrypted);
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                    Key_PwdCrypted = value;
                else
                    Key_PwdCrypted = Encryption.EncryptString(value);
            }
        }


        /// <summary>
        /// Encrypted counterpart of Key_Pwd, handled the same way as PasswordCrypted.
        /// </summary>
        public String Key_PwdCrypted { get; set; }

        #endregion

        public Int64 CommunicationTimeout { get; set; }

        public Int64 KeepAlivePeriod { get; set; }
        /// <summary>
        /// TCP buffer size in bytes; the default is 32768.
        /// </summary>
        public Int32 TcpBufferSize { get; set; }



        public static ConnectionSettings FromFile(String path)
        {
            // A missing file raises FileNotFoundException instead of returning defaults.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException();
            }
            using (FileStream fs = File.Open(path, FileMode.OpenOrCreate))
            {
                // Secrets stay encrypted after loading and are decrypted only when Password or
                // Key_Pwd is read.
                return (ConnectionSettings)Serializer.Deserialize(fs);
            }
        }

        public static ConnectionSettings FromString(String xmlText)
        {

            using (StringReader sr = new StringReader(xmlText))
            {
                return (ConnectionSettings)Serializer.Deserialize(sr);
            }
        }

        public void Write(string path)
        {
            // The parent directory is created first so that File.CreateText can open the file.
            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }

            // File.CreateText replaces the contents of any existing file at this path.
            using (StreamWriter sw = File.CreateText(path))
            {
                Serializer.Serialize(sw, this);
            }
        }
        /// <summary>
        /// Gives the same XML as the file overload, returned as a string; EmptyXMLString uses it.
        /// </summary>
        public void Write(out String xmlText)
        {
            using (StringWriter sw = new StringWriter())
            {
                Serializer.Serialize(sw, this);
                xmlText = sw.ToString();
            }
        }
    }

}
