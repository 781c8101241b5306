// Stand-in for the maker's TwinCAT.IoT.Definition library (not served): interfaces, delegates and
// constants only, with the members read off the implementing classes (032, 038, 039, 003, 014) and their callers.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.IoT.Definition
{
    /// <summary>Creates the clients that 014 builds on (implemented by TcIoTClientInstanceFactory).</summary>
    public interface ITcIoTClientInstanceFactory
    {
        ITcIoTClient CreateTcIoTClientInstance();
        ITcIoTBinaryStreamThinClient CreateTcIoTBinaryStreamThinClientInstance();
    }

    /// <summary>A client on a main topic over an ITcIoTCommunication2.</summary>
    public interface ITcIoTClient : IDisposable
    {
        string MainTopic { get; set; }
        uint Flags { get; set; }
        TimeSpan Timeout { get; set; }
        string LastWillTopic { get; set; }
        string LastWillMessage { get; set; }
        bool Connected { get; }
        ITcIoTCommunication2 Communication2 { get; }
        event IoTNotificationHandler Data_Receive;
        event IoTTraceHandler Communication_Trace_Receive;
        void Init(ITcIoTCommunication2 communication, string identifier = "");
        int SendData(string topic, byte[] data, bool retain);
    }

    public interface ITcIoTAsyncClient : ITcIoTClient
    {
        Task InitAsync(ITcIoTCommunication2 communication, string identifier, CancellationToken ct);
        Task<int> ConnectAsync(CancellationToken ct);
        Task<int> ReconnectAsync(CancellationToken ct);
        Task<int> AddNotificationAsync(CancellationToken ct);
        Task<int> AddNotificationAsync(string topic, CancellationToken ct);
        Task<int> AddNotificationAsync(string[] topics, CancellationToken ct);
        Task DeleteNotificationAsync(CancellationToken ct);
        Task DeleteNotificationAsync(string topic, CancellationToken ct);
        Task DeleteNotificationAsync(string[] topics, CancellationToken ct);
        Task<int> SendDataAsync(byte[] data, CancellationToken ct);
        Task<int> SendDataAsync(byte[] data, bool retain, CancellationToken ct);
        Task<int> SendDataAsync(IJsonPayload payload, CancellationToken ct);
        Task<int> SendDataAsync(IJsonPayload payload, bool retain, CancellationToken ct);
        Task<int> SendDataAsync(string topic, byte[] data, CancellationToken ct);
        Task<int> SendDataAsync(string topic, byte[] data, bool retain, CancellationToken ct);
        Task<int> SendDataAsync(string topic, byte[] data, bool retain);
        Task<int> SendDataAsync(string topic, IJsonPayload payload, CancellationToken ct);
        Task<int> SendDataAsync(string topic, IJsonPayload payload, bool retain, CancellationToken ct);
    }

    /// <summary>A stream client with a symbol topic and a data topic (039 TcIoTStreamThinClient).</summary>
    public interface ITcIoTStreamThinClient : ITcIoTClient
    {
        string Topic { get; }
        string StreamTopic { get; set; }
        string DataTopic { get; }
        string SymbolTopic { get; }
        string BaseTypesPath { get; set; }
        /// <summary>Stream type as int (039 StreamType).</summary>
        int Type { get; set; }
        ITcIoTStream_Desc Description { get; }
        ITcIoTDevice_Desc DeviceDescription { get; }
        string DeviceDescriptionJson { get; }
        ITcIoTStream_Symbols SymbolInfo { get; }
        bool HasDataNotification { get; }
        bool HasDescription { get; }
        bool HasDeviceDescription { get; }
        bool HasSymbolInfo { get; }
        event IoTStreamDescHandler Desc_Receive;
        event IoTDeviceDescHandler DeviceDesc_Receive;
        event IoTJsonHandler DeviceDescJson_Receive;
        event IoTSymbolsHandler SymbolInfo_Receive;
        void SetDescription(string notification, byte[] data);
        void SetSymbolInfo(string notification, byte[] data);
        void SetStreamDescription(string notification, byte[] data);
        void AddDataNotification();
        void DeleteDataNotification();
        ITcIoTStream_Symbols GetSymbolInfo(TimeSpan timeout, CancellationToken token = default);
        int SendStreamSymbolInfo(byte[] symbolInfo);
        int SendStreamSymbolInfo(ITcIoTStream_Symbols symbolInfo);
        int SendStreamDescription(byte[] desc);
        int SendStreamDescription(ITcIoTStream_Desc desc);
        int SendDeviceDescription(byte[] desc);
        int SendDeviceDescription(string desc);
        int SendDeviceDescription(string deviceName, Version version, bool online = true);
        int SendDeviceDescription(ITcIoTDevice_Desc desc);
    }

    public interface ITcIoTStreamThinAsyncClient : ITcIoTStreamThinClient, ITcIoTAsyncClient
    {
        Task AddDataNotificationAsync();
        Task DeleteDataNotificationAsync();
        Task<int> SendStreamSymbolInfoAsync(byte[] symbolInfo);
        Task<int> SendStreamSymbolInfoAsync(ITcIoTStream_Symbols symbolInfo);
        Task<int> SendStreamDescriptionAsync(byte[] desc);
        Task<int> SendStreamDescriptionAsync(ITcIoTStream_Desc desc);
        Task<int> SendDeviceDescriptionAsync(byte[] desc);
        Task<int> SendDeviceDescriptionAsync(string desc);
        Task<int> SendDeviceDescriptionAsync(string deviceName, Version version, bool online = true);
        Task<int> SendDeviceDescriptionAsync(ITcIoTDevice_Desc desc);
    }

    /// <summary>Binary stream client (039 TcIoTBinaryStreamThinClient).</summary>
    public interface ITcIoTBinaryStreamThinClient : ITcIoTStreamThinClient
    {
        int SendStreamData(byte[] data);
        ITcIoTStream_Symbols CreateIoTStreamSymbols(byte[] data);
    }

    public interface ITcIoTBinaryStreamThinAsyncClient : ITcIoTBinaryStreamThinClient, ITcIoTStreamThinAsyncClient
    {
        Task<int> SendStreamDataAsync(byte[] data);
    }
}
