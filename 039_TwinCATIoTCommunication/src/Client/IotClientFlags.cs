using System;

namespace TwinCAT.IoT.Communication.Client
{
    /// <summary>
    /// Bits are grouped by range: 0 to 1 for broker behaviour, 8 to 9 for notifications, 16 for
    /// stream clients, 20 to 23 for providers.
    /// </summary>
    [Flags]
    public enum IotClientFlags : uint
    {
        None = 0u,

        /// <summary>
        /// Sets every bit, including ones no named flag uses.
        /// </summary>
        All = 0xFFFFFFFFu,                          // Enable all client flags

        /*
        * MQTT Flags
        */
        Connect = 1 << 0,                               // Connect to broker on initializing
        LastWill = 1 << 1,                              // Session keeps the set last will, executed only on unwanted disconnect
        AttachCommunication = 1 << 2,                   // Use the handed communication itself (no own connection); Dispose leaves it open

        AddDataNotification = 1u << 8,                  // Automatically add a data notification when a new communication wrapper is created
        AddStatusNotification = 1u << 9,                  // Automatically add a status notification when a new communication wrapper is created

        AutoConnectStreamClients = 1u << 16,
        SingleMessageMode = 1u << 17,                   // A client of one stream only (the rule engine's live input sources)

        ProvideBinStreams = 1u << 20,               // If enabled AND TcIoTClient instance is not single perspective provider, then the provide binary streams 
        ProvideJsonStreams = 1u << 21,               // If enabled AND TcIoTClient instance is not single perspective provider, then the provide JSON streams
        ProvideHistStreams = 1u << 22,               // If enabled AND TcIoTClient instance is not single perspective provider, then the provide historical streams
        ProvideSPClients = 1u << 23
    }
}
