// Stand-in for the maker's TwinCAT.IoT.Definition library (not served): interfaces, delegates and
// constants only, with the members read off the implementing classes (032, 038, 039, 003, 014) and their callers.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.IoT.Definition
{
    public delegate void IoTNotificationHandler(object sender, ITcIoTNotificationEventArgs e);
    public delegate void IoTTraceHandler(object sender, ITcIoTTraceEventArgs e);

    /// <summary>A connection to an IoT device or broker (032 TcIoTCommunication, 038 TcIoTCommunication_MQTT).</summary>
    public interface ITcIoTCommunication : IDisposable
    {
        /// <summary>Kind of communication (032 TcIoTCommunicationType as int).</summary>
        int Type { get; }
        string TypeName { get; }
        Guid Key { get; }
        bool Connected { get; }
        bool AllConnectionConnected { get; }

        event EventHandler Disposed;
        event EventHandler ConnectionClosed;
        event EventHandler ConnectionEstablished;
        event IoTNotificationHandler Data_Receive;
        event IoTTraceHandler Communication_Trace_Receive;

        ITcIoTCommunication CreateInstance();
        ITcIoTCommunication CreateInstance(string willTopic, string willMsg);

        int Connect();
        int Connect(bool withSubConnections);
        void Disconnect();
        int ReConnect();
        int ReConnect(bool withSubConnections);
        int SendData(string topic, byte[] data);
        int SendData(string topic, byte[] data, bool retain);
        int AddNotification(string topic);
        int AddNotification(string[] topics);
        void DeleteNotification(string topic);
        void DeleteNotification(string[] topics);

        Task<int> ConnectAsync();
        Task<int> ConnectAsync(CancellationToken ct);
        Task<int> ConnectAsync(bool withSubConnections);
        Task<int> ConnectAsync(bool withSubConnections, CancellationToken ct);
        Task DisconnectAsync();
        Task DisconnectAsync(CancellationToken ct);
        Task<int> ReConnectAsync();
        Task<int> ReConnectAsync(CancellationToken ct);
        Task<int> ReConnectAsync(bool withSubConnections);
        Task<int> ReConnectAsync(bool withSubConnections, CancellationToken ct);
        Task<int> ReConnectAsync(bool withSubConnections, bool onlyDisconnectedConnections, CancellationToken ct);
        Task<int> SendDataAsync(string topic, byte[] data);
        Task<int> SendDataAsync(string topic, byte[] data, CancellationToken ct);
        Task<int> SendDataAsync(string topic, byte[] data, bool retain);
        Task<int> SendDataAsync(string topic, byte[] data, bool retain, CancellationToken ct);
        Task<int> AddNotificationAsync(string topic);
        Task<int> AddNotificationAsync(string topic, CancellationToken ct);
        Task<int> AddNotificationAsync(string[] topics);
        Task<int> AddNotificationAsync(string[] topics, CancellationToken ct);
        Task DeleteNotificationAsync(string topic);
        Task DeleteNotificationAsync(string topic, CancellationToken ct);
        Task DeleteNotificationAsync(string[] topics);
        Task DeleteNotificationAsync(string[] topics, CancellationToken ct);
    }

    /// <summary>A communication with an identifier that its child connections get.</summary>
    public interface ITcIoTCommunication2 : ITcIoTCommunication
    {
        string Identifier { get; set; }
        ITcIoTCommunication2 CreateInstance(string identifier);
        ITcIoTCommunication2 CreateInstance(string willTopic, string willMsg, string identifier);
    }

    public interface ITcIoTNotificationEventArgs
    {
        /// <summary>Topic the data arrived on.</summary>
        string Notification { get; }
        byte[] Data { get; }
        bool EmptyData { get; }
    }

    public interface ITcIoTTraceEventArgs
    {
        string Message { get; }
        /// <summary>One of the IoTTraceSeverity values.</summary>
        int TraceSeverity { get; }
        DateTime Timestamp { get; }
    }

    /// <summary>The values of ITcIoTTraceEventArgs.TraceSeverity (032 TcIoTTraceEventArgs.Severity).</summary>
    public static class IoTTraceSeverity
    {
        public const int none = 0;
        public const int info = 1;
        public const int warning = 2;
        public const int error = 3;
        public const int debug = 4;
    }
}
