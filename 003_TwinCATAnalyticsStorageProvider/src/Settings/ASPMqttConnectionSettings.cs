/*
 * Keeps one MQTT broker's connection settings together with its Guid, alias and master flag, and
 * stores each broker as an XML file named after its Guid. One XmlSerializer is shared by the file
 * reads and writes and by the XML text of Write and FromString. A broker is either created new
 * with a fresh Guid from given connection values, or loaded by Guid with nonzero timeout,
 * keep-alive and buffer arguments laid over the saved values. Save writes one file, and ReadBroker
 * lists the saved ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.Settings
{
    /// <summary>
    /// MQTT connection settings of a broker, with the Guid, alias and master flag the ASP keeps
    /// for it. Each broker is stored as an XML file named after its Guid in sBrokerFolderPath.
    /// </summary>
    [Serializable]
    public class ASPMqttConnectionSettings : ConnectionSettings, IASPMqttConnectionSettings
    {
        /// <summary>
        /// These are counts of ticks: 30 s is 300,000,000 ticks and 60 s is 600,000,000. The buffer
        /// size is 131,072 bytes.
        /// </summary>
        public const long nStandard_ASP_CommunicationTimeOut = TimeSpan.TicksPerSecond * 30;
        public const long nStandard_ASP_KeepAlivePeriod = TimeSpan.TicksPerSecond * 60;
        public const int nStandard_ASP_TcpBufferSize = 128 * 1024;

        private static XmlSerializer _serializer;
        /// <summary>
        /// Built on first use and reused by every read and write after that.
        /// </summary>
        private static XmlSerializer Serializer => _serializer ??= new XmlSerializer(typeof(ASPMqttConnectionSettings));

        public static string sBrokerFolderPath => Path.Combine(ASPDefinitions.sConfigFolderPath, "BrokerSettings");

        #region Constructor
        public ASPMqttConnectionSettings()
        {
            // XmlSerializer calls this constructor when it reads a file, so a file with no Alias
            // element gives an empty alias, not null.
            Alias = string.Empty;
        }

        /// <summary>
        /// A new broker with a new Guid and the connection values of connSettings.
        /// </summary>
        public ASPMqttConnectionSettings(string alias, ConnectionSettings connSettings) : this()
        {
            // A fresh Guid gives the broker its own file name, so Save does not overwrite another
            // broker.
            BrokerGuid = Guid.NewGuid();
            Alias = alias;
            CopyConnection(connSettings, this);
        }

        /// <summary>
        /// Reads the saved broker brokerGuid from folderPath (empty: sBrokerFolderPath). A timeout,
        /// keep-alive period or buffer size other than 0 replaces the saved one. A broker that
        /// cannot be read is logged and keeps the defaults.
        /// </summary>
        public ASPMqttConnectionSettings(string brokerGuid, int communicationTimeout, int keepAlivePeriod, int tcpBufferSize, string folderPath = "") : this()
        {
            try
            {
                // If the string is no Guid, the exception is caught below and BrokerGuid stays
                // Guid.Empty. If only the file is missing, BrokerGuid keeps the parsed value.
                BrokerGuid = Guid.Parse(brokerGuid);
                string file = Path.Combine(string.IsNullOrEmpty(folderPath) ? sBrokerFolderPath : folderPath, BrokerGuid.ToString());
                // A constructor cannot replace its own instance, so the deserialized object's
                // values are copied into this one.
                using (FileStream stream = File.OpenRead(file))
                {
                    ((ASPMqttConnectionSettings)Serializer.Deserialize(stream)).CopyTo(this);
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerWarning($"Cannot read MQTT broker settings '{brokerGuid}': {ex.Message}");
            }
            // Zero keeps the value that was read, or the default when reading failed. For example,
            // (0, 0, 65536) keeps the saved timeout and keep-alive and sets the buffer to 65536.
            if (communicationTimeout != 0) CommunicationTimeout = communicationTimeout;
            if (keepAlivePeriod != 0) KeepAlivePeriod = keepAlivePeriod;
            if (tcpBufferSize != 0) TcpBufferSize = tcpBufferSize;
        }
        #endregion Constructor

        #region IASPMqttConnectionSettings
        public Guid BrokerGuid { get; set; }

        public bool IsMaster { get; set; }

        public string Alias { get; set; }

        /// <summary>
        /// Because this is declared with new, a call through a ConnectionSettings reference reaches
        /// the base Write instead.
        /// </summary>
        public new void Write(out string xmlText)
        {
            using (StringWriter sw = new StringWriter())
            {
                Serializer.Serialize(sw, this);
                xmlText = sw.ToString();
            }
        }
        #endregion IASPMqttConnectionSettings

        public static new ASPMqttConnectionSettings FromString(string xmlText)
        {
            using (StringReader sr = new StringReader(xmlText))
            {
                return (ASPMqttConnectionSettings)Serializer.Deserialize(sr);
            }
        }

        /// <summary>
        /// Saves the broker to sBrokerFolderPath/BrokerGuid, overwriting an older file.
        /// </summary>
        public bool Save()
        {
            try
            {
                // CreateDirectory does nothing when the folder exists, and CreateText truncates an
                // existing file of the same name.
                Directory.CreateDirectory(sBrokerFolderPath);
                using (StreamWriter sw = File.CreateText(Path.Combine(sBrokerFolderPath, BrokerGuid.ToString())))
                {
                    Serializer.Serialize(sw, this);
                }
                return true;
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError($"Cannot save MQTT broker settings '{BrokerGuid}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// All saved brokers; files whose name is no Guid or that cannot be read are skipped.
        /// </summary>
        public static IEnumerable<ASPMqttConnectionSettings> ReadBroker()
        {
            // As an iterator, this runs only when the result is enumerated, and it reads the
            // folder again on each enumeration.
            if (!Directory.Exists(sBrokerFolderPath)) yield break;
            foreach (string file in Directory.GetFiles(sBrokerFolderPath))
            {
                if (!Guid.TryParse(Path.GetFileName(file), out _)) continue;
                ASPMqttConnectionSettings broker = null;
                try
                {
                    using (FileStream stream = File.OpenRead(file))
                    {
                        broker = (ASPMqttConnectionSettings)Serializer.Deserialize(stream);
                    }
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerWarning($"Cannot read MQTT broker settings '{file}': {ex.Message}");
                }
                // C# allows no yield return inside a try block that has a catch, so the broker is
                // held in a local and returned after the try.
                if (broker != null) yield return broker;
            }
        }

        private void CopyTo(ASPMqttConnectionSettings settings)
        {
            CopyConnection(this, settings);
            settings.BrokerGuid = BrokerGuid;
            settings.IsMaster = IsMaster;
            settings.Alias = Alias;
        }

        /// <summary>
        /// Passwords are copied in their encrypted form. Properties not listed here are not copied.
        /// </summary>
        private static void CopyConnection(ConnectionSettings from, ConnectionSettings to)
        {
            to.Broker = from.Broker;
            to.BrokerPort = from.BrokerPort;
            to.UserID = from.UserID;
            to.PasswordCrypted = from.PasswordCrypted;
            to.WithCertificates = from.WithCertificates;
            to.CA_Certificate = from.CA_Certificate;
            to.Cert_Certificate = from.Cert_Certificate;
            to.Key_Certificate = from.Key_Certificate;
            to.Key_PwdCrypted = from.Key_PwdCrypted;
            to.CommunicationTimeout = from.CommunicationTimeout;
            to.KeepAlivePeriod = from.KeepAlivePeriod;
            to.TcpBufferSize = from.TcpBufferSize;
        }
    }
}
