/*
 * Stores the timeouts, keep-alive periods and buffer sizes for external and internal MQTT
 * connections, plus the internal broker address and backlog, as XML in
 * ASPDefinitions.sConfigFolderPath. The constructor fills defaults from ASPMqttConnectionSettings.
 * Read deserializes the file into a temporary instance, and Copy moves its values into this
 * object. When the file is missing or unreadable, the parameterless Read writes the current values
 * out, so a first run creates the file with defaults. Save and Read log errors and return false
 * instead of throwing.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.Settings
{
    [Serializable]
    public class ASPConnParamSettings
    {
        public const string sConnParam_FileName = "ConnectionParameters.xml";

        #region Constructor / Destructor
        /// <summary>
        /// The internal and external sides start from the same standard values; the internal broker
        /// defaults to the loopback address on port 3520 with a backlog of 100.
        /// </summary>
        public ASPConnParamSettings()
        {
            // Fill it with default values
            CommTimeout_ext = ASPMqttConnectionSettings.nStandard_ASP_CommunicationTimeOut;
            KeepAlive_ext = ASPMqttConnectionSettings.nStandard_ASP_KeepAlivePeriod;
            TcpBuffSize_ext = ASPMqttConnectionSettings.nStandard_ASP_TcpBufferSize;

            CommTimeout_int = ASPMqttConnectionSettings.nStandard_ASP_CommunicationTimeOut;
            KeepAlive_int = ASPMqttConnectionSettings.nStandard_ASP_KeepAlivePeriod;
            TcpBuffSize_int = ASPMqttConnectionSettings.nStandard_ASP_TcpBufferSize;

            Internal_IP = "127.0.0.1";
            Internal_Port = 3520;
            ConnectionBacklog = 100;
        }

        #endregion Constructor / Destructor

        #region IASPConnParamSettings
        #region Properties for external MQTT connections
        /// <summary>
        /// Timeouts and keep-alive periods are in 100-nanosecond units, as the element names state,
        /// so 10000000 means one second.
        /// </summary>
        [XmlElement("External_communication_timeout_100ns")]
        public long CommTimeout_ext { get; set; }

        [XmlElement("External_keep_alive_period_100ns")]
        public long KeepAlive_ext { get; set; }

        [XmlElement("External_buffer_size_in_Bytes")]
        public int TcpBuffSize_ext { get; set; }
        #endregion Properties for external MQTT connections

        #region Properties for internal MQTT connections
        [XmlElement("Internal_communication_timeout_100ns")]
        public long CommTimeout_int { get; set; }

        [XmlElement("Internal_keep_alive_period_100ns")]
        public long KeepAlive_int { get; set; }

        [XmlElement("Internal_buffer_size_in_Bytes")]
        public int TcpBuffSize_int { get; set; }

        /// <summary>
        /// The XmlElement names define the file format; renaming them makes older files fall back
        /// to constructor defaults for those fields, since unmatched elements are skipped.
        /// </summary>
        [XmlElement("Internal_broker_IP")]
        public string Internal_IP { get; set; }

        [XmlElement("Internal_broker_port")]
        public int Internal_Port { get; set; }

        [XmlElement("Internal_server_backlog")]
        public int ConnectionBacklog { get; set; }
        #endregion Properties for internal MQTT connections

        #region Public methods
        /// <summary>
        /// Saves the settings to the default file
        /// </summary>
        /// <returns></returns>
        public bool Save()
        {
            return Save(ASPDefinitions.sConfigFolderPath, sConnParam_FileName);
        }
        /// <summary>
        /// Save connection parameters to file
        /// </summary>
        /// <param name="path"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool Save(string path, string fileName = sConnParam_FileName)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                var serializer = new XmlSerializer(typeof(ASPConnParamSettings));
                // An existing file is overwritten entirely; a missing folder is created first.
                using (TextWriter lWriter = new StreamWriter(System.IO.Path.Combine(path, fileName)))
                {
                    serializer.Serialize(lWriter, this);
                }

                return true;
            }
            catch (Exception err)
            {
                ASP_Logging.LogServerError("Error saving ASP Connection Parameters: " + err.Message);
                return false;
            }
        }
        /// <summary>
        /// Try to read from default file, or save defaults if not found
        /// </summary>
        /// <returns></returns>
        public bool Read()
        {
            // Short-circuit: Save runs only when Read returns false, and its result becomes the
            // return value. On a fresh object this persists the constructor defaults.
            return Read(ASPDefinitions.sConfigFolderPath, sConnParam_FileName) || Save();
        }
        /// <summary>
        /// Read connection parameters from file
        /// </summary>
        /// <param name="path"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool Read(string path, string fileName = sConnParam_FileName)
        {
            try
            {
                XmlSerializer lSerializer = new XmlSerializer(typeof(ASPConnParamSettings));

                // Without the file, nothing is logged and this object keeps its current values.
                if (File.Exists(System.IO.Path.Combine(path, fileName)))
                {
                    using (FileStream _fileStr = new FileStream(System.IO.Path.Combine(path, fileName), FileMode.Open))
                    {
                        ASPConnParamSettings _newConnParams = (ASPConnParamSettings)lSerializer.Deserialize(_fileStr);
                        // Values flow from the deserialized instance into this one, so callers
                        // keep their existing reference.
                        return _newConnParams.Copy(this);
                    }
                }

                return false;
            }
            catch (Exception err)
            {
                // Any failure, including malformed XML, is logged and returns false, which lets
                // the parameterless Read fall back to Save.
                ASP_Logging.LogServerError("Error reading connection parameters from xml: " + err.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns false only for a null target; otherwise every property of both connection sides
        /// is copied.
        /// </summary>
        private bool Copy(ASPConnParamSettings connParams)
        {
            if (connParams != null)
            {
                connParams.CommTimeout_ext = this.CommTimeout_ext;
                connParams.CommTimeout_int = this.CommTimeout_int;
                connParams.KeepAlive_ext = this.KeepAlive_ext;
                connParams.KeepAlive_int = this.KeepAlive_int;
                connParams.TcpBuffSize_ext = this.TcpBuffSize_ext;
                connParams.TcpBuffSize_int = this.TcpBuffSize_int;
                connParams.Internal_IP = this.Internal_IP;
                connParams.Internal_Port = this.Internal_Port;
                connParams.ConnectionBacklog = this.ConnectionBacklog;
                return true;
            }

            return false;
        }

        public void Delete()
        {
            // Unlike ASPConfigSettings.Delete, this deletes from the configuration folder itself
            // and logs failures as warnings instead of throwing.
            try { File.Delete(System.IO.Path.Combine(ASPDefinitions.sConfigFolderPath, sConnParam_FileName)); }
            catch (Exception err) { ASP_Logging.LogServerWarning("Error deleting connection parameters xml: " + err.Message); }
        }
        #endregion Public methods

        #endregion IASPConnParamSettings
    }
}
