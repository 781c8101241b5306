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
        /// All parameters passed by byte streams are replaced by json streams. This changes the used topics during the reception to "X/ParamName" instead of "X/ParamId{...}".
        /// </summary>
        AutoConnectStreamClients = 0x00010000u,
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
