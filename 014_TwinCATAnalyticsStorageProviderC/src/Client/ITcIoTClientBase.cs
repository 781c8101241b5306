/*
 * Defines the contract for a disposable client built on a TwinCAT IoT communication object: it is
 * initialised with that object, connects or reconnects, subscribes to topics, and publishes raw
 * bytes or JSON payloads. Incoming data and trace output reach the caller only through the two
 * events, not through return values. Almost every operation comes in three forms: synchronous,
 * asynchronous, and asynchronous with a CancellationToken. The interface itself enforces no order
 * of calls; that is left to implementations.
 */
namespace TwinCAT.Analytics.StorageProvider.Communication.Client
{
    using TcIoT = TwinCAT.IoT;

    public interface ITcIoTClientBase : IDisposable
    {
        #region Events

        /// <summary>
        /// Received data arrives here as DataEventArgs, so consumers subscribe to this event rather
        /// than polling the client.
        /// </summary>
        event EventHandler<DataEventArgs> Bytes_Receive;

        event EventHandler<TraceEventArgs> Trace_Receive;

        #endregion Events

        #region Parameters

        string MainTopic { get; set; }

        TimeSpan Timeout { get; set; }

        /// <summary>
        /// Only Flags is writable; AllowedFlags and DefaultFlags are get-only, so callers can read
        /// them but never change them.
        /// </summary>
        IotClientFlags Flags { get; set; }
        IotClientFlags AllowedFlags { get; }
        IotClientFlags DefaultFlags { get; }

        /// <summary>
        /// Nullable, so callers must null-check it before use.
        /// </summary>
        TcIoT.Definition.ITcIoTCommunication2? Communication { get; }

        bool Connected { get; }

        #endregion Parameters

        #region Init

        /// <summary>
        /// The synchronous form makes the identifier optional with an empty-string default, while
        /// the async forms use separate overloads so that a CancellationToken can follow the
        /// identifier.
        /// </summary>
        void Init(TcIoT.Definition.ITcIoTCommunication2 communication, string identifier = "");

        Task InitAsync(TcIoT.Definition.ITcIoTCommunication2 communication);

        Task InitAsync(TcIoT.Definition.ITcIoTCommunication2 communication, string identifier);

        Task InitAsync(TcIoT.Definition.ITcIoTCommunication2 communication, string identifier, CancellationToken ct);

        #endregion Init


        #region Connect

        /// <summary>
        /// The int result is the only outcome reported, and the interface does not say which values
        /// mean success.
        /// </summary>
        int Connect();

        Task<int> ConnectAsync();

        Task<int> ConnectAsync(CancellationToken ct);

        int Reconnect();

        Task<int> ReconnectAsync();

        Task<int> ReconnectAsync(CancellationToken ct);

        #endregion Connect

        #region Notification

        /// <summary>
        /// Subscriptions come in three shapes: no topic, one topic, or an array of topics; each
        /// shape has sync, async and cancellable overloads.
        /// </summary>
        int AddNotification();

        Task<int> AddNotificationAsync();

        Task<int> AddNotificationAsync(CancellationToken ct);

        int AddNotification(string topic);

        Task<int> AddNotificationAsync(string topic);

        Task<int> AddNotificationAsync(string topic, CancellationToken ct);

        int AddNotification(string[] topics);

        Task<int> AddNotificationAsync(string[] topics);

        Task<int> AddNotificationAsync(string[] topics, CancellationToken ct);

        /// <summary>
        /// Deletion mirrors AddNotification shape for shape but returns no status code.
        /// </summary>
        void DeleteNotification();

        Task DeleteNotificationAsync();

        Task DeleteNotificationAsync(CancellationToken ct);

        void DeleteNotification(string topic);

        Task DeleteNotificationAsync(string topic);

        Task DeleteNotificationAsync(string topic, CancellationToken ct);

        void DeleteNotification(string[] topics);

        Task DeleteNotificationAsync(string[] topics);

        Task DeleteNotificationAsync(string[] topics, CancellationToken ct);

        #endregion Notification

        #region Publish
        #region Data
        /// <summary>
        /// Publishing has 24 overloads, built from every combination of optional topic, byte[] or
        /// IJsonPayload, optional retain flag, and sync, async or cancellable.
        /// </summary>
        int SendData(byte[] data);

        Task<int> SendDataAsync(byte[] data);

        Task<int> SendDataAsync(byte[] data, CancellationToken ct);

        int SendData(byte[] data, bool retain);

        Task<int> SendDataAsync(byte[] data, bool retain);

        Task<int> SendDataAsync(byte[] data, bool retain, CancellationToken ct);

        int SendData(TcIoT.Definition.IJsonPayload payload);

        Task<int> SendDataAsync(TcIoT.Definition.IJsonPayload payload);

        Task<int> SendDataAsync(TcIoT.Definition.IJsonPayload payload, CancellationToken ct);

        int SendData(TcIoT.Definition.IJsonPayload payload, bool retain);

        Task<int> SendDataAsync(TcIoT.Definition.IJsonPayload payload, bool retain);

        Task<int> SendDataAsync(TcIoT.Definition.IJsonPayload payload, bool retain, CancellationToken ct);
        #endregion Data

        #region Topic Data
        /// <summary>
        /// Same combinations as the overloads above, with an explicit topic as the first argument.
        /// </summary>
        int SendData(string topic, byte[] data);

        Task<int> SendDataAsync(string topic, byte[] data);

        Task<int> SendDataAsync(string topic, byte[] data, CancellationToken ct);

        int SendData(string topic, byte[] data, bool retain);

        Task<int> SendDataAsync(string topic, byte[] data, bool retain);

        Task<int> SendDataAsync(string topic, byte[] data, bool retain, CancellationToken ct);

        int SendData(string topic, TcIoT.Definition.IJsonPayload payload);

        Task<int> SendDataAsync(string topic, TcIoT.Definition.IJsonPayload payload);

        Task<int> SendDataAsync(string topic, TcIoT.Definition.IJsonPayload payload, CancellationToken ct);

        int SendData(string topic, TcIoT.Definition.IJsonPayload payload, bool retain);

        Task<int> SendDataAsync(string topic, TcIoT.Definition.IJsonPayload payload, bool retain);

        Task<int> SendDataAsync(string topic, TcIoT.Definition.IJsonPayload payload, bool retain, CancellationToken ct);
        #endregion Topic Data
        #endregion Publish
    }
}
