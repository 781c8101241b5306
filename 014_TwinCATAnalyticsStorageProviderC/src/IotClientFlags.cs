using System;

namespace TwinCAT.Analytics.StorageProvider.Communication
{
    /// <summary>
    /// Client Flags class, containing all flags used during the client lifetime initiated at construction
    /// </summary>
    public enum IotClientFlags : UInt32
    {
        /// <summary>
        /// No capabilities to pass or receive via MQTT. Useful for data processing use cases.
        /// </summary>
        None = 0u,
        /// <summary>
        /// All setting enabled.
        /// </summary>
        All = 0xFFFFFFFF,
        /// <summary>
        /// Functionality to connect is enabled.
        /// </summary>
        Connect = 1u,
        /// <summary>
        /// Last will message is passed in case of disconnection.
        /// </summary>
        LastWill = 2u,
        /// <summary>
        /// The client uses the communication handed to Init itself instead of opening its own
        /// connection, and leaves it open on Dispose (the same bit as the inner client's flag).
        /// </summary>
        AttachCommunication = 4u,
        /// <summary>
        /// Set by the provider service on its instance server.
        /// </summary>
        ValidatedStatusByMessage = 0x00000008u,
        /// <summary>
        /// Set by the provider service on its instance server.
        /// </summary>
        ServerAvailableByExtMessage = 0x00000010u,
        /// <summary>
        /// Set by the provider service on its instance server.
        /// </summary>
        TopicRootless = 0x00000020u,
        /// <summary>
        /// Set by the provider service on the instance server that publishes the recordings.
        /// </summary>
        NextCycle = 0x00000040u,
        /// <summary>
        /// Set by the console client on its instance client.
        /// </summary>
        ReserveWriteAccessTokens = 0x00000080u,
        /// <summary>
        /// Data notifications are enabled and used in case of data reception. If disabled eg. Sample, etc. are causing a data reception exception!
        /// </summary>
        AddDataNotification = 0x00000100u,
        /// <summary>
        /// Symbol Info notifications are enabled and used for variable description reception.
        /// </summary>
        AddSymbolInfoNotification = 0x00000200u,
        /// <summary>
        /// Description notification functionality is enabled and used for description reception.
        /// </summary>
        AddDescNotification = 0x00000400u,
        /// <summary>
        /// Default flags of the historical stream clients: delivery at least once.
        /// </summary>
        E_MqttQoS_LeastOnce = 0x00000800u,
        /// <summary>
        /// Default flags of the historical stream clients: the client subscribes.
        /// </summary>
        E_WithSubscription = 0x00001000u,
        /// <summary>
        /// Default flags of the historical stream clients: the client publishes.
        /// </summary>
        E_WithPublish = 0x00002000u,
        /// <summary>
        /// Set by the storage slave on its instance server for external commands.
        /// </summary>
        Single = 0x00004000u,
        /// <summary>
        /// All parameters passed by byte streams are replaced by json streams. This changes the used topics during the reception to "X/ParamName" instead of "X/ParamId{...}".
        /// </summary>
        AutoConnectStreamClients = 0x00010000u,
        /// <summary>
        /// Asked for by the rule engine on the instance client of a historical input source (heartbeat, metadata and data segments of the provider).
        /// </summary>
        HeartbeatSubscription = 0x00020000u,
        MetaData = 0x00040000u,
        RequestDataSegment = 0x00080000u,
        /// <summary>
        /// Provide ADS indexgroup 0xF200 with attribute BinaryStreamTopic of type string (to transfer bin data via MQTT/Azure/AWS/...).
        /// </summary>
        ProvideBinStreams = 0x00100000u,
        /// <summary>
        /// Provide ADS indexgroup 0xF300 with attribute JsonStreamTopic of type string (to transfer json data via MQTT/Azure/AWS/...).
        /// </summary>
        ProvideJsonStreams = 0x00200000u,
        /// <summary>
        /// Provide ADS indexgroup 0xF400 with attribute HistoricalStreamTopic of type string (to transfer historial data via MQTT/Azure/AWS/...).
        /// </summary>
        ProvideHistStreams = 0x00400000u,
        /// <summary>
        /// Provide ADS indexgroup 0xFF00 with attribute StringInfo=MQTT (to transfer data via MQTT/Azure/AWS/...).
        /// </summary>
        ProvideSPClients = 0x00800000u,
    }
}
