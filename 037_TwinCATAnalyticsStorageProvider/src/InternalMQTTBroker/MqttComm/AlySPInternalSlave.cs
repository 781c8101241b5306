/*
 * This is the storage-side counterpart of the controller. It subscribes to the command topics that
 * the controller's Send methods publish to and turns each received command into a ServiceReceived
 * event tagged with a ServiceType. It also publishes the instance description, the record and
 * active-stream descriptions and its event messages with the retain flag. Because it derives from
 * the controller class, the base routing runs on every message before the command routing. Two
 * JSON command payloads also live here, the cancel and change-historical commands, and each can be
 * serialized to UTF-8 JSON with optional encryption.
 */
using System;

using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Descriptions;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload;
using TwinCAT.IoT;
using TwinCAT.IoT.Payload.Client;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    /// <summary>
    /// Connection between storage slave & broker
    /// </summary>
    public class AlySPInternalSlave : AlySPInternalMaster_StorageCtrl
    {

        #region Constructor
        /// <summary>
        /// Create new instance of AlySPInternalSlave, which establishes the communication between storage slave and MQTT broker
        /// </summary>
        public AlySPInternalSlave(TcIoTCommunication com, Guid storageSlaveGuid) : base(com, storageSlaveGuid)
        {
        }
        #endregion Constructor

        #region Delegates
        /// <summary>
        /// This event is raised once for each recognized command topic. It carries the raw payload,
        /// and decoding it is left to the subscriber.
        /// </summary>
        public event EventHandler<AlySPStorageSlaveServiceEventArgs> ServiceReceived;
        #endregion Delegates

        #region Methods
        #region Communication
        protected void OnServiceReceived(string topic, AlySPStorageSlaveServiceEventArgs.ServiceType type, byte[] data)
        {
            ServiceReceived?.Invoke(this, new AlySPStorageSlaveServiceEventArgs(topic, type, data));
        }

        protected override void OnBytesReceived(string notification, byte[] data)
        {
            // Because the base handler runs first, any description or message topic that was also
            // subscribed through AddNotifications raises DataReceived before the command checks
            // below are made.
            base.OnBytesReceived(notification, data);

            // Command topics are exact matches of StorageTopic plus a suffix. A topic that matches
            // none of them raises no ServiceReceived.
            if (notification == CreateTopic(new string[] { StorageTopic, Service_RecordStream }))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.RecordStream, data);
            }
            else if (notification == CreateTopic(new string[] { StorageTopic, Service_Info }))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.Info, data);
            }
            else if (notification.EndsWith(Service_Ping))
            {
                // Ping is matched by suffix, so both StorageTopic plus "/Ping" and the background
                // MainTopic plus "/Ping" map to Ping. None of the other command suffixes ends in
                // "/Ping".
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.Ping, data);
            }
            else if (notification == CreateTopic(new string[] { StorageTopic, Service_GetHistStream }))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.GetHistStream, data);
            }
            else if (notification == CreateTopic(new string[] { StorageTopic, Service_ChangeHistoricalState }))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.ChangeHistoricalState, data);
            }
            else if (notification == CreateTopic(new string[] { StorageTopic, Service_CancelHistoricalStream }))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.CancelHistoricalStream, data);
            }
            else if (notification == CreateTopic(new string[] { StorageTopic, Service_RestartHistoricalStream }))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.RestartHistoricalStream, data);
            }
            else if (notification == CreateTopic(new string[] { StorageTopic, Service_ChangeHistStream }))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.ChangeHistStream, data);
            }
            else if (notification == CreateTopic(new string[] { StorageTopic, Service_DeletehistoricalStream }))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.DeleteHistoricalRecording, data);
            }
            else if (notification == CreateTopic(new string[] { StorageTopic, Service_DeleteRecords }))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.DeleteRecords, data);
            }
            else if (notification == CreateTopic(new string[] { StorageTopic, Service_Msg }))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.Service_Msg, data);
            }
            else if (notification == CreateTopic(new string[] { StorageTopic, Service_ControlRecords }))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.ControlRecord, data);
            }
            else if (notification == CreateTopic(new string[] { StorageTopic, Service_ReloadHistStreamsCmd }))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.ReloadHistStreams, data);
            }
            else if (notification == CreateTopic(new string[] { StorageTopic, Service_SetHistoricalProperties }))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.SetHistoricalProperties, data);
            }
        }

        public int AddSlaveServiceNotification()
        {
            // These are fifteen topics. The MainTopic ping lets a single publish from the
            // base-class SendPing reach every slave, and no ServiceReceived fires for any topic
            // until this method has been called.
            string[] topics = new string[]
            {
                CreateTopic(new string[] { StorageTopic, Service_RecordStream }),
                CreateTopic(new string[] { StorageTopic, Service_Info }),
                CreateTopic(new string[] { StorageTopic, Service_Ping }),
                CreateTopic(new string[] { MainTopic ,Service_Ping }),//background ping
                CreateTopic(new string[] { StorageTopic, Service_GetHistStream }),
                CreateTopic(new string[] { StorageTopic, Service_ChangeHistoricalState }),
                CreateTopic(new string[] { StorageTopic, Service_CancelHistoricalStream }),
                CreateTopic(new string[] { StorageTopic, Service_RestartHistoricalStream }),
                CreateTopic(new string[] { StorageTopic, Service_ChangeHistStream }),
                CreateTopic(new string[] { StorageTopic, Service_DeletehistoricalStream }),
                CreateTopic(new string[] { StorageTopic, Service_DeleteRecords }),
                CreateTopic(new string[] { StorageTopic, Service_Msg }),
                CreateTopic(new string[] { StorageTopic, Service_ControlRecords }),
                CreateTopic(new string[] { StorageTopic, Service_ReloadHistStreamsCmd }),
                CreateTopic(new string[] { StorageTopic, Service_SetHistoricalProperties })
            };

            // This returns the library's result for the whole batch of subscriptions.
            return base.AddNotification(topics);
        }

        #region Send
        public int SendSlaveInstanceDescription(byte[] desc)
        {
            // The trailing true is the same flag that ClearEventMessage and the clean routine use
            // with empty payloads to blank these topics.
            return SendData(CreateTopic(new string[] { StorageTopic, Service_StorageSlaveDesc }), desc, true);
        }

        public int SendSlaveInstanceDescription(AlysSPSlave_InternalDesc desc)
        {
            return SendSlaveInstanceDescription(desc.RawData);
        }

        private int sendMessage(TcIoTAlySP_InternalMsg slaveMsg)
        {
            // The message ID is the last topic level, so each ID keeps its own retained entry. A
            // new message with an existing ID overwrites the previous one.
            return SendData(CreateTopic(new string[] { StorageTopic, Service_StorageSlaveMsg, slaveMsg.MessageID.ToString() }), slaveMsg.RawData, true);
        }

        public int sendMessage(uint id, Logging.Severity severity, DateTime timestamp, string message)
        {
            // The message is built unencrypted and disposed when the using block ends, which
            // happens after SendData has returned.
            using (TcIoTAlySP_InternalMsg msg = new(false))
            {
                msg.MessageID = id;
                msg.Severity = severity;
                // The timestamp argument is sent as given.
                msg.Timestamp = timestamp;
                msg.Message = message;
                return sendMessage(msg);
            }
        }

        public int SendRecordDataDescription(AlySPRecordData_InternalDesc desc)
        {
            // This builds the same levels as StorageTopic plus the suffix, but starts from
            // MainTopic and the GUID instead of the StorageTopic field.
            return SendData(CreateTopic(new string[] { MainTopic , StorageGuid.ToString(), Service_RecordDataDesc }), desc.RawData, true);
        }

        public int SendActiveHistoricalStreamDescription(AlySPActiveHistoricalStream_InternalDesc desc)
        {
            return SendData(CreateTopic(new string[] { MainTopic , StorageGuid.ToString() , Service_ActiveHistStreamDesc }), desc.RawData, true);
        }
        #endregion Send

        public int ClearEventMessage(int maxMsgCount, uint id)
        {
            // A nonzero id clears only that message. An id of 0 clears every ID from 1 to
            // maxMsgCount. For example, with maxMsgCount 3 and id 0, it empties Messages/1, /2 and
            // /3, ignores their send results and returns 0. With maxMsgCount at 0 or below,
            // nothing is sent.
            if (id != 0)
            {
                return SendData(CreateTopic(new string[] { StorageTopic, Service_StorageSlaveMsg, id.ToString() }), new byte[] { }, true);
            }

            for (int i = 1; i <= maxMsgCount; i++)
            {
                SendData(CreateTopic(new string[] { StorageTopic, Service_StorageSlaveMsg, i.ToString() }), new byte[] { }, true);
            }

            return 0;
        }
        #endregion Communication
        #endregion
    }

    /// <summary>
    /// This JSON command payload carries a cancel type and a result topic, serialized under the
    /// lowercase names "type" and "resultTopic".
    /// </summary>
    public class TcIoTAlySPInternal_CancelHistoricalStream_Cmd : JsonPayload
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "type")]
        public InternalComm_Enums.CancelTypes Type { get; set; }
        [Newtonsoft.Json.JsonProperty(PropertyName = "resultTopic")]
        public string ResultTopic { get; set; }

        #region Constructor
        public TcIoTAlySPInternal_CancelHistoricalStream_Cmd(bool encrypted = false) : base(encrypted)
        {
            // The value 0 is the enum's zero value, which is used as the default cancel type.
            Type = 0;
            ResultTopic = string.Empty;
        }

        /// <summary>
        /// The byte constructors chain so that the defaults are set by the bool constructor first,
        /// and Init then overwrites them from the received data.
        /// </summary>
        public TcIoTAlySPInternal_CancelHistoricalStream_Cmd(byte[] data) : this(data, false)
        {

        }

        public TcIoTAlySPInternal_CancelHistoricalStream_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            Init(data);
        }

        /// <summary>
        /// Convert the instance to binary data
        /// </summary>
        /// <param name="encrypt">Encrypt the data (default=false)</param>
        /// <returns>Binary data</returns>
        public byte[] ToRawData(bool encrypt)
        {
            if (encrypt)
            {
                // When encrypting, the indented JSON is encrypted as a string and that result is
                // UTF-8 encoded. Otherwise the JSON text itself is encoded.
                return System.Text.Encoding.UTF8.GetBytes(Encryption.EncryptString(Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented)));
            }
            return System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
        }

        protected override void OnDispose()
        {
            Type = 0;
            // Dispose leaves ResultTopic null, whereas a freshly built instance starts with an
            // empty string.
            ResultTopic = null;
        }
        #endregion
    }

    /// <summary>
    /// This JSON command payload changes a historical stream's topic, its maximum sample count, its
    /// maximum package size in kB and the send interval in ms. The JsonProperty names, which differ
    /// from the field names, are what appears in the serialized payload.
    /// </summary>
    public class TcIoTAlySPInternal_ChangeHistorical_Cmd : JsonPayload
    {
        #region Members
        /// <summary>
        /// topic 
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [Newtonsoft.Json.JsonProperty(PropertyName = "Topic")]
        public string Topic;

        /// <summary>
        /// max sample count
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [Newtonsoft.Json.JsonProperty(PropertyName = "MaxSampleCount")]
        public int MaxSmplCnt;

        /// <summary>
        /// max pakage size
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [Newtonsoft.Json.JsonProperty(PropertyName = "MaxPacakgeSize_kb")]
        public int MaxPkgSize_kb;

        /// <summary>
        /// delay between sends
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        [Newtonsoft.Json.JsonProperty(PropertyName = "SendDuration_ms")]
        public int SendDur_ms;
        #endregion Members

        #region Constructor
        public TcIoTAlySPInternal_ChangeHistorical_Cmd(bool encrypted = false) : base(encrypted)
        {
            Topic = string.Empty;

            // All three limits default to 0 until Init or a caller sets them.
            MaxSmplCnt = 0;
            MaxPkgSize_kb = 0;
            SendDur_ms = 0;
        }

        public TcIoTAlySPInternal_ChangeHistorical_Cmd(byte[] data) : this(data, false)
        {

        }

        /// <summary>
        /// As with the cancel command, the defaults are applied before Init reads the data, so
        /// fields missing from the payload keep these values.
        /// </summary>
        public TcIoTAlySPInternal_ChangeHistorical_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            Init(data);
        }

        /// <summary>
        /// Convert the instance to binary data
        /// </summary>
        /// <param name="encrypt">Encrypt the data (default=false)</param>
        /// <returns>Binary data</returns>
        public byte[] ToRawData(bool encrypt)
        {
            if (encrypt)
            {
                // This uses the same encoding as the cancel command: the JSON is encrypted as a
                // string, then UTF-8 encoded.
                return System.Text.Encoding.UTF8.GetBytes(Encryption.EncryptString(Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented)));
            }
            return System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
        }

        protected override void OnDispose()
        {
            // Dispose restores the same values the constructor sets.
            Topic = string.Empty;
            MaxSmplCnt = 0;
            MaxPkgSize_kb = 0;
            SendDur_ms = 0;
        }

        #endregion Constructor
    }
}
