/*
 * Wraps a binary stream IoT thin client so that stream data, symbol info, stream descriptions and
 * device descriptions can be sent and received. Nearly every member forwards to StreamClient,
 * which is the base client seen through the async stream interface, and returns a default result
 * when that view is null. Initialization hooks the inner client's receive events. Each event is
 * re-raised with this object as sender and then passed to an overridable On hook; Dispose removes
 * those hooks. The sync and async notification setup methods add or delete the description, symbol
 * and data topics according to Flags.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Communication.Client
{
    /// <summary>
    /// Send methods report 1 when there is no stream client; otherwise they return whatever the
    /// inner client returns.
    /// </summary>
    public class TcIoTBinaryStreamThinClientBase : TcIoTClientBase,
                                            ITcIoTBinaryStreamThinClientBase
    {
        /// <summary>
        /// Set at the end of the first Dispose call, so any later call does nothing.
        /// </summary>
        private bool disposedValue;

        public TcIoTBinaryStreamThinClientBase(ITcIoTBinaryStreamThinClient streamThinClient) : base(streamThinClient)
        {
        }

        /// <summary>
        /// The as cast yields null when Client does not implement the async stream interface. Every
        /// member below checks for that null except _Init and CreateIoTStreamSymbols.
        /// </summary>
        protected ITcIoTBinaryStreamThinAsyncClient StreamClient
            => Client as ITcIoTBinaryStreamThinAsyncClient;


        /// <summary>
        /// Raised for every description the inner client reports, empty or not; NewDescription
        /// fires only when the data is not empty.
        /// </summary>
        public event IoTStreamDescHandler Desc_Receive;
        public event EventHandler NewDescription;

        public event IoTDeviceDescHandler DeviceDesc_Receive;
        public event IoTJsonHandler DeviceDescJson_Receive;


        /// <summary>
        /// Raised for every symbol notification, while NewSymbolInfo fires only for non-empty data.
        /// </summary>
        public event IoTSymbolsHandler SymbolInfo_Receive;
        public event EventHandler NewSymbolInfo;

        public string DataTopic => StreamClient?.DataTopic;
        public string SymbolTopic => StreamClient?.SymbolTopic;
        /// <summary>
        /// The setter writes through only when the value differs. Without a stream client it is
        /// ignored, and reading the property then gives null.
        /// </summary>
        public string BaseTypesPath { 
            get => StreamClient?.BaseTypesPath; 
            set
            {
                if (StreamClient == null)
                    return;
                if (StreamClient.BaseTypesPath != value)
                    StreamClient.BaseTypesPath = value;
            }
        }

        public ITcIoTStream_Desc Description => StreamClient?.Description;
        /// <summary>
        /// These Has flags read false when there is no stream client.
        /// </summary>
        public bool HasDataNotification => StreamClient == null ? false : StreamClient.HasDataNotification;
        public bool HasDescription => StreamClient == null ? false : StreamClient.HasDescription;
        public bool HasSymbolInfo => StreamClient == null ? false : StreamClient.HasSymbolInfo;
        /// <summary>
        /// Gets the symbol info. Returns null, if not available.
        /// </summary>
        public ITcIoTStream_Symbols SymbolInfo => StreamClient == null ? null : StreamClient.SymbolInfo;
        public string Topic => StreamClient?.Topic;
        public StreamType Type { 
            // Maps the inner client's integer onto StreamType. Enum.ToObject also accepts integers
            // with no named member, so the result can be an undefined StreamType value.
            get => StreamClient == null ? StreamType.Unknown : (StreamType)Enum.ToObject(typeof(StreamType), StreamClient.Type); 
            set
            {
                if (StreamClient == null)
                    return;
                // The comparison is on the underlying integer, so the inner client is written only
                // when the numeric value changes.
                if (StreamClient.Type != (int)value)
                    StreamClient.Type = (int)value;
            }
        }

        public ITcIoTDevice_Desc DeviceDescription => StreamClient?.DeviceDescription;
        public string DeviceDescriptionJson => StreamClient?.DeviceDescriptionJson;
        public bool HasDeviceDescription => StreamClient == null ? false : StreamClient.HasDeviceDescription;
        public string StreamTopic { 
            get => StreamClient?.StreamTopic;
            set
            {
                if (StreamClient == null)
                    return;
                if (StreamClient.StreamTopic != value)
                    StreamClient.StreamTopic = value;
            }
        }
        protected virtual string SymbolTopicExtension => "Bin/Tx/Symbols";
        protected virtual string DataTopicExtension => "Bin/Tx/Data";

        /// <summary>
        /// Runs the base notifications first, then builds two description topics from MainTopic,
        /// StreamTopic and the stream type name. With an empty MainTopic both topics stay empty,
        /// and the description topics are neither added nor deleted. The symbol topic is still
        /// added or deleted per AddSymbolInfoNotification. The data notification is only ever added
        /// here, never deleted.
        /// </summary>
        protected override async Task AddNotificationsAsync()
        {
            await base.AddNotificationsAsync();

            // Enum.GetName returns null when Type holds a value with no named member.
            var type = Enum.GetName(typeof(StreamType), this.Type);

            string Topic = string.Empty;
            string streamDescTopic = string.Empty;
            if (!string.IsNullOrEmpty(MainTopic))
            {
                Topic = TcIoTClientBase.CreateTopic(new string[] { MainTopic, StreamTopic, "Desc" });
                streamDescTopic = TcIoTClientBase.CreateTopic(new string[] { MainTopic, StreamTopic, type, "Tx/Desc" });
            }
            // Topic is non-empty only when MainTopic was, so this check also covers
            // streamDescTopic.
            if (!string.IsNullOrEmpty(Topic))
            {
                if (Flags.HasFlag(IotClientFlags.AddDescNotification))
                {
                    await AddNotificationAsync(Topic);
                    await AddNotificationAsync(streamDescTopic);
                }
                else
                {
                    await DeleteNotificationAsync(Topic);
                    await DeleteNotificationAsync(streamDescTopic);
                }
            }
            // Unlike the description topics, this runs even when MainTopic is empty, because
            // SymbolTopic comes straight from the stream client.
            if (Flags.HasFlag(IotClientFlags.AddSymbolInfoNotification))
            {
                await AddNotificationAsync(SymbolTopic);
            }
            else
            {
                await DeleteNotificationAsync(SymbolTopic);
            }
            if (Flags.HasFlag(IotClientFlags.AddDataNotification))
            {
                await AddDataNotificationAsync();
            }
        }

        /// <summary>
        /// Returns a completed task holding 1 without sending when there is no stream client.
        /// </summary>
        public Task<int> SendStreamDataAsync(byte[] data)
        {
            if (StreamClient == null)
            {
                return Task.FromResult(1);
            }
            return StreamClient.SendStreamDataAsync(data);
        }
        public Task<int> SendStreamSymbolInfoAsync(byte[] symbolInfo)
        {
            if (StreamClient == null)
            {
                return Task.FromResult(1);
            }
            return StreamClient.SendStreamSymbolInfoAsync(symbolInfo);
        }
        public Task<int> SendStreamSymbolInfoAsync(ITcIoTStream_Symbols symbolInfo)
        {
            if (StreamClient == null)
            {
                return Task.FromResult(1);
            }
            return StreamClient.SendStreamSymbolInfoAsync(symbolInfo);
        }
        /// <summary>
        /// Completes at once when there is no stream client, so awaiting callers never block on a
        /// missing client.
        /// </summary>
        public Task AddDataNotificationAsync()
        {
            if (StreamClient == null)
            {
                return Task.CompletedTask; ;
            }
            return StreamClient.AddDataNotificationAsync();
        }
        public Task DeleteDataNotificationAsync()
        {
            if (StreamClient == null)
            {
                return Task.CompletedTask; ;
            }
            return StreamClient.DeleteDataNotificationAsync();
        }
        public Task<int> SendStreamDescriptionAsync(byte[] desc)
        {
            if (StreamClient == null)
            {
                return Task.FromResult(1);
            }
            return StreamClient.SendStreamDescriptionAsync(desc);
        }
        public Task<int> SendStreamDescriptionAsync(ITcIoTStream_Desc desc)
        {
            if (StreamClient == null)
            {
                return Task.FromResult(1);
            }
            return StreamClient.SendStreamDescriptionAsync(desc);
        }

        /// <summary>
        /// Each device description overload uses the same fallback of 1, whatever form the
        /// description takes.
        /// </summary>
        public Task<int> SendDeviceDescriptionAsync(byte[] desc)
        {
            if (StreamClient == null)
            {
                return Task.FromResult(1);
            }
            return StreamClient.SendDeviceDescriptionAsync(desc);
        }
        public Task<int> SendDeviceDescriptionAsync(string desc)
        {
            if (StreamClient == null)
            {
                return Task.FromResult(1);
            }
            return StreamClient.SendDeviceDescriptionAsync(desc);
        }
        public Task<int> SendDeviceDescriptionAsync(string deviceName, Version version, bool online = true)
        {
            if (StreamClient == null)
            {
                return Task.FromResult(1);
            }
            return StreamClient.SendDeviceDescriptionAsync(deviceName, version, online);
        }
        public Task<int> SendDeviceDescriptionAsync(ITcIoTDevice_Desc desc)
        {
            if (StreamClient == null)
            {
                return Task.FromResult(1);
            }
            return StreamClient.SendDeviceDescriptionAsync(desc);
        }

        /// <summary>
        /// Dereferences StreamClient without a check, so Client must already implement the async
        /// stream interface when this runs. The four receive handlers are attached before
        /// base._Init runs.
        /// </summary>
        protected override void _Init(ITcIoTCommunication2 communication, string identifier = "")
        {
            StreamClient.SymbolInfo_Receive += StreamClient_SymbolInfo_Receive;
            StreamClient.Desc_Receive += StreamClient_Desc_Receive;
            StreamClient.DeviceDesc_Receive += StreamClient_DeviceDesc_Receive;
            StreamClient.DeviceDescJson_Receive += StreamClient_DeviceDescJson_Receive;
            StreamClient.StreamTopic = StreamTopic;
            StreamClient.BaseTypesPath = BaseTypesPath;
            base._Init(communication, identifier);
        }

        /// <summary>
        /// Synchronous twin of AddNotificationsAsync with the same topic rules. With an empty
        /// MainTopic, only the symbol topic and the optional data notification are touched.
        /// </summary>
        protected override void AddNotifications()
        {
            base.AddNotifications();

            var type = Enum.GetName(typeof(StreamType), this.Type);

            string Topic = string.Empty;
            string streamDescTopic = string.Empty;
            if (!string.IsNullOrEmpty(MainTopic))
            {
                Topic = TcIoTClientBase.CreateTopic(new string[] { MainTopic, StreamTopic, "Desc" });
                streamDescTopic = TcIoTClientBase.CreateTopic(new string[] { MainTopic, StreamTopic, type, "Tx/Desc" });
            }
            if (!string.IsNullOrEmpty(Topic))
            {
                if (Flags.HasFlag(IotClientFlags.AddDescNotification))
                {
                    AddNotification(Topic);
                    AddNotification(streamDescTopic);
                }
                else
                {
                    DeleteNotification(Topic);
                    DeleteNotification(streamDescTopic);
                }
            }
            if (Flags.HasFlag(IotClientFlags.AddSymbolInfoNotification))
            {
                AddNotification(SymbolTopic);
            }
            else
            {
                DeleteNotification(SymbolTopic);
            }
            if (Flags.HasFlag(IotClientFlags.AddDataNotification))
            {
                AddDataNotification();
            }
        }

        /// <summary>
        /// These Set methods are silently ignored when there is no stream client.
        /// </summary>
        public void SetDescription(string notification, byte[] data)
        {
            if (StreamClient == null)
                return;
            StreamClient.SetDescription(notification, data);
        }
        public void SetSymbolInfo(string notification, byte[] data)
        {
            if (StreamClient == null)
                return;
            StreamClient.SetSymbolInfo(notification, data);
        }
        public void SetStreamDescription(string notification, byte[] data)
        {
            if (StreamClient == null)
                return;
            StreamClient.SetStreamDescription(notification, data);
        }

        /// <summary>
        /// The synchronous sends return 1 when there is no stream client, matching the value the
        /// async variants wrap in a task.
        /// </summary>
        public int SendStreamData(byte[] data)
        {
            if (StreamClient == null)
            {
                return 1;
            }
            return StreamClient.SendStreamData(data);
        }
        public int SendStreamSymbolInfo(byte[] symbolInfo)
        {
            if (StreamClient == null)
            {
                return 1;
            }
            return StreamClient.SendStreamSymbolInfo(symbolInfo);
        }
        public int SendStreamSymbolInfo(ITcIoTStream_Symbols symbolInfo)
        {
            if (StreamClient == null)
            {
                return 1;
            }
            return StreamClient.SendStreamSymbolInfo(symbolInfo);
        }
        /// <summary>
        /// Does nothing when there is no stream client; AddNotifications relies on this when
        /// AddDataNotification is set.
        /// </summary>
        public void AddDataNotification()
        {
            if (StreamClient == null)
            {
                return;
            }
            StreamClient.AddDataNotification();
        }
        public void DeleteDataNotification()
        {
            if (StreamClient == null)
            {
                return;
            }
            StreamClient.DeleteDataNotification();
        }
        /// <summary>
        /// Returns null when there is no stream client; otherwise timeout and token go unchanged to
        /// the inner client.
        /// </summary>
        public ITcIoTStream_Symbols GetSymbolInfo(TimeSpan timeout, System.Threading.CancellationToken token = default)
        {
            if (StreamClient == null)
            {
                return null;
            }
            return StreamClient.GetSymbolInfo(timeout, token);
        }
        public int SendStreamDescription(byte[] desc)
        {
            if (StreamClient == null)
            {
                return 1;
            }
            return StreamClient.SendStreamDescription(desc);
        }
        public int SendStreamDescription(ITcIoTStream_Desc desc)
        {
            if (StreamClient == null)
            {
                return 1;
            }
            return StreamClient.SendStreamDescription(desc);
        }

        public int SendDeviceDescription(byte[] desc)
        {
            if (StreamClient == null)
            {
                return 1;
            }
            return StreamClient.SendDeviceDescription(desc);
        }
        public int SendDeviceDescription(string desc)
        {
            if (StreamClient == null)
            {
                return 1;
            }
            return StreamClient.SendDeviceDescription(desc);
        }
        public int SendDeviceDescription(string deviceName, Version version, bool online = true)
        {
            if (StreamClient == null)
            {
                return 1;
            }
            return StreamClient.SendDeviceDescription(deviceName, version, online);
        }
        public int SendDeviceDescription(ITcIoTDevice_Desc desc)
        {
            if (StreamClient == null)
            {
                return 1;
            }
            return StreamClient.SendDeviceDescription(desc);
        }


        /// <summary>
        /// Re-raises the event with this object as sender and signals NewSymbolInfo only for
        /// non-empty data. It then calls the overridable hook with the raw notification and bytes.
        /// </summary>
        private void StreamClient_SymbolInfo_Receive(object sender, ITcIoTSymbolsEventArgs args)
        {
            SymbolInfo_Receive?.Invoke(this, args);
            if (!args.EmptyData)
                NewSymbolInfo?.Invoke(this, EventArgs.Empty);
            OnSymbolInfo_Receive(args.Notification, args.Data);
        }
        /// <summary>
        /// Follows the same order as the symbol handler: public event, then NewDescription for
        /// non-empty data, then the hook.
        /// </summary>
        private void StreamClient_Desc_Receive(object sender, ITcIoTStreamDescEventArgs args)
        {
            Desc_Receive?.Invoke(this, args);
            if (!args.EmptyData)
                NewDescription?.Invoke(this, EventArgs.Empty);
            OnDesc_Receive(args.Notification, args.Data);
        }
        /// <summary>
        /// The device description handlers have no empty-data check and no matching New event.
        /// </summary>
        private void StreamClient_DeviceDescJson_Receive(object sender, ITcIoTJsonEventArgs args)
        {
            DeviceDescJson_Receive?.Invoke(this, args);
            OnDeviceDescJson_Receive(args.Notification, args.Json);
        }
        private void StreamClient_DeviceDesc_Receive(object sender, ITcIoTDeviceDescEventArgs args)
        {
            DeviceDesc_Receive?.Invoke(this, args);
            OnDeviceDesc_Receive(args.Notification, args.Data);
        }

        /// <summary>
        /// Empty hooks for derived classes; each runs after the matching public event has been
        /// raised.
        /// </summary>
        protected virtual void OnDeviceDesc_Receive(string notification, byte[] data)
        {
        }
        protected virtual void OnDeviceDescJson_Receive(string notification, string json)
        {
        }
        protected virtual void OnDesc_Receive(string notification, byte[] data)
        {
        }
        protected virtual void OnSymbolInfo_Receive(string notification, byte[] data)
        {
        }
        protected virtual void OnIoTBinaryStreamClient_Bytees_Receive(string notification, byte[] data)
        {
        }
        /// <summary>
        /// Has no null check, so it throws NullReferenceException when there is no stream client.
        /// </summary>
        protected ITcIoTStream_Symbols CreateIoTStreamSymbols(byte[] data)
        {
            return StreamClient.CreateIoTStreamSymbols(data);
        }

        /// <summary>
        /// Unhooks the four handlers added in _Init and calls base.Dispose only when disposing is
        /// true and a stream client exists. disposedValue is set in every case, so repeated calls
        /// do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing && StreamClient != null)
                {
                    StreamClient.SymbolInfo_Receive -= StreamClient_SymbolInfo_Receive;
                    StreamClient.Desc_Receive -= StreamClient_Desc_Receive;
                    StreamClient.DeviceDesc_Receive -= StreamClient_DeviceDesc_Receive;
                    StreamClient.DeviceDescJson_Receive -= StreamClient_DeviceDescJson_Receive;
                    base.Dispose(disposing);
                }

                disposedValue = true;
            }
        }
    }
}
