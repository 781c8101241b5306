/*
 * Extends the main-topic client with the description, status and symbol traffic of one stream.
 * OnBytesReceived picks a handler by comparing the notification with the description, device
 * description and status topics. A non-empty message sets the matching wait handle and an empty
 * one resets it; the blocking getters wait on these handles. Symbol data arrives through the
 * explicit ITcIoTStreamThinClient members, which store it before raising the event. Descriptions,
 * status and symbol info are sent with retain set, to topics built from MainTopic, StreamTopic and
 * Type.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication.Client
{
    /// <summary>
    /// A client of one stream below <see cref="Topic"/> (MainTopic/StreamTopic): the device
    /// description on Topic/Desc, the stream description on Topic/&lt;Type&gt;/Tx/Desc and the stream
    /// status on Topic/&lt;Type&gt;/Tx/Status, all subscribed on connect; the symbol and data topics
    /// are the subclass's. Description, device description and symbol info wait up to
    /// <see cref="TcIoTClient.Timeout"/> for their first message.
    /// </summary>
    public abstract class TcIoTStreamClient : TcIoTClient, ITcIoTStreamThinClient, ITcIoTStreamThinAsyncClient
    {
        public const string TOPIC_SEPERATOR = "/";

        /// <summary>
        /// The setter keeps this non-null; when it is empty, Topic is just MainTopic.
        /// </summary>
        private string _StreamTopic = string.Empty;
        private TcIoTStream_Desc _Description;
        private TcIoTDevice_Desc _DeviceDescription;
        /// <summary>
        /// The JSON text of the parsed device description; it is null whenever that description is
        /// null.
        /// </summary>
        private string _DeviceDescriptionJson;
        /// <summary>
        /// Set while a non-empty stream description is held, and reset when an empty one arrives;
        /// the Description getter blocks on it.
        /// </summary>
        private readonly ManualResetEventSlim descriptionReceived = new ManualResetEventSlim(false);
        /// <summary>
        /// The wait handle for DeviceDescription and DeviceDescriptionJson, which
        /// SetStreamDescription sets and resets the same way.
        /// </summary>
        private readonly ManualResetEventSlim deviceDescriptionReceived = new ManualResetEventSlim(false);
        /// <summary>
        /// The wait handle for symbol info, set and reset by SetSymbolInfo.
        /// </summary>
        private readonly ManualResetEventSlim symbolInfoReceived = new ManualResetEventSlim(false);

        /// <summary>
        /// The symbol information last received or set
        /// </summary>
        protected TcIoTStream_Symbols _SymbolInfo;

        protected TcIoTStreamClient() : base()
        {
        }

        public event IoTStreamDescHandler Desc_Receive;
        public event IoTDeviceDescHandler DeviceDesc_Receive;
        public event IoTJsonHandler DeviceDescJson_Receive;
        public event IoTSymbolsHandler SymbolInfo_Receive;
        public event EventHandler<TcIoTStreamStatusEventArgs> Status_Receive;

        /// <summary>
        /// Supplies a segment of the description, status, symbol and data topics. For example,
        /// MainTopic "Main", StreamTopic "Bin" and the default Unknown give DescTopic
        /// "Main/Bin/Unknown/Tx/Desc".
        /// </summary>
        public virtual StreamType Type => StreamType.Unknown;

        /// <summary>
        /// The stream below the main topic
        /// </summary>
        public string StreamTopic
        {
            get => _StreamTopic;
            set => _StreamTopic = value ?? string.Empty;
        }

        /// <summary>
        /// In the same example, "Main" and "Bin" give "Main/Bin", and DeviceDescTopic is then
        /// "Main/Bin/Desc", with no type segment.
        /// </summary>
        public string Topic => CreateTopic(MainTopic, StreamTopic);

        /// <summary>
        /// The device description topic: Topic/Desc
        /// </summary>
        public string DeviceDescTopic => CreateTopic(Topic, "Desc");

        /// <summary>
        /// The stream description topic: Topic/&lt;Type&gt;/Tx/Desc
        /// </summary>
        public string DescTopic => CreateTopic(Topic, Type.ToString(), "Tx/Desc");

        /// <summary>
        /// Built anew on each read from MainTopic, StreamTopic and Type, so AddStatusNotification
        /// and DeleteStatusNotification use the same topic only while those stay unchanged.
        /// </summary>
        public string StatusTopic => CreateTopic(Topic, Type.ToString(), "Tx/Status");

        /// <summary>
        /// The type file (TcBaseTypes.tmc) the symbol info is read with
        /// </summary>
        public string BaseTypesPath { get; set; }

        /// <summary>
        /// Left for subclasses to set; nothing in this class changes it.
        /// </summary>
        public bool HasDataNotification { get; protected set; }

        public bool HasStatusNotification { get; private set; }

        /// <summary>
        /// Checks without waiting, unlike Description.
        /// </summary>
        public bool HasDescription => _Description != null;

        public bool HasDeviceDescription => _DeviceDescription != null;

        public bool HasSymbolInfo => _SymbolInfo != null;

        public ITcIoTStream_Desc Description
        {
            get
            {
                // Blocks the calling thread for up to Timeout only while no description is held.
                // On timeout it returns the null field rather than throwing.
                WaitFor(descriptionReceived, Timeout);
                return _Description;
            }
        }

        public ITcIoTDevice_Desc DeviceDescription
        {
            get
            {
                WaitFor(deviceDescriptionReceived, Timeout);
                return _DeviceDescription;
            }
        }

        public string DeviceDescriptionJson
        {
            get
            {
                WaitFor(deviceDescriptionReceived, Timeout);
                return _DeviceDescriptionJson;
            }
        }

        /// <summary>
        /// Uses the client's Timeout and no cancellation token.
        /// </summary>
        public TcIoTStream_Symbols SymbolInfo => GetSymbolInfo(Timeout);

        /// <summary>
        /// The symbol information; waits up to <paramref name="timeout"/> for it, null when none arrived.
        /// </summary>
        public TcIoTStream_Symbols GetSymbolInfo(TimeSpan timeout, CancellationToken token = default)
        {
            WaitFor(symbolInfoReceived, timeout, token);
            return _SymbolInfo;
        }

        /// <summary>
        /// Timeout and cancellation end the same way: the result of the wait is dropped, and the
        /// caller reads whatever the field holds, which may be null.
        /// </summary>
        private static void WaitFor(ManualResetEventSlim received, TimeSpan timeout, CancellationToken token = default)
        {
            try
            {
                received.Wait(timeout, token);
            }
            catch (OperationCanceledException)
            {
            }
        }

        #region ITcIoTStreamThinClient members of another type, and those the subclasses declare
        /// <summary>
        /// The setter ignores its value; the stream type comes only from the Type override.
        /// </summary>
        int ITcIoTStreamThinClient.Type
        {
            get => (int)Type;
            set { }
        }

        ITcIoTStream_Symbols ITcIoTStreamThinClient.SymbolInfo => SymbolInfo;

        ITcIoTStream_Symbols ITcIoTStreamThinClient.GetSymbolInfo(TimeSpan timeout, CancellationToken token) => GetSymbolInfo(timeout, token);

        /// <summary>
        /// Follows the same pattern as the description topic, e.g. "Main/Bin/Unknown/Tx/Symbols";
        /// the data topic below ends in Tx/Data instead.
        /// </summary>
        string ITcIoTStreamThinClient.SymbolTopic => CreateTopic(Topic, Type.ToString(), "Tx/Symbols");

        string ITcIoTStreamThinClient.DataTopic => CreateTopic(Topic, Type.ToString(), "Tx/Data");

        /// <summary>
        /// Lets a caller feed a description through the same path as a received one, including the
        /// wait handle and the event.
        /// </summary>
        void ITcIoTStreamThinClient.SetDescription(string notification, byte[] data) => OnDesc_Receive(notification, data);

        void ITcIoTStreamThinClient.SetSymbolInfo(string notification, byte[] data)
        {
            // The data is stored first, so SymbolInfo_Receive handlers see the new value through
            // _SymbolInfo.
            SetSymbolInfo(data);
            OnSymbolInfo_Receive(notification, data);
        }

        /// <summary>
        /// Sent with retain set to the symbol topic, like the descriptions.
        /// </summary>
        int ITcIoTStreamThinClient.SendStreamSymbolInfo(byte[] symbolInfo) =>
            SendData(((ITcIoTStreamThinClient)this).SymbolTopic, symbolInfo, true);

        int ITcIoTStreamThinClient.SendStreamSymbolInfo(ITcIoTStream_Symbols symbolInfo) =>
            ((ITcIoTStreamThinClient)this).SendStreamSymbolInfo(symbolInfo.RawData);

        Task<int> ITcIoTStreamThinAsyncClient.SendStreamSymbolInfoAsync(byte[] symbolInfo) =>
            SendDataAsync(((ITcIoTStreamThinClient)this).SymbolTopic, symbolInfo, true);

        Task<int> ITcIoTStreamThinAsyncClient.SendStreamSymbolInfoAsync(ITcIoTStream_Symbols symbolInfo) =>
            ((ITcIoTStreamThinAsyncClient)this).SendStreamSymbolInfoAsync(symbolInfo.RawData);
        #endregion

        public abstract void AddDataNotification();
        public abstract void DeleteDataNotification();
        public abstract Task AddDataNotificationAsync();
        public abstract Task DeleteDataNotificationAsync();

        public void AddStatusNotification()
        {
            // The flag is set whatever AddNotification returned, including 1 before Init.
            AddNotification(StatusTopic);
            HasStatusNotification = true;
        }

        public void DeleteStatusNotification()
        {
            // Deletes only a subscription that this flag records, so repeated calls do nothing.
            if (HasStatusNotification)
            {
                DeleteNotification(StatusTopic);
                HasStatusNotification = false;
            }
        }

        protected override void AddNotifications()
        {
            // The base hook adds nothing in TcIoTClient.
            base.AddNotifications();
            // The device and stream description topics are subscribed in one call; the status
            // topic is added only when the AddStatusNotification flag is set.
            AddNotification(new[] { DeviceDescTopic, DescTopic });
            if (Flags.HasFlag(IotClientFlags.AddStatusNotification))
                AddStatusNotification();
        }

        protected override async Task AddNotificationsAsync()
        {
            // Does not call the base method, whose default runs the synchronous AddNotifications;
            // that would dispatch to the override above and subscribe the same topics again.
            await AddNotificationAsync(new[] { DeviceDescTopic, DescTopic }, CancellationToken.None).ConfigureAwait(false);
            if (Flags.HasFlag(IotClientFlags.AddStatusNotification))
            {
                await AddNotificationAsync(StatusTopic).ConfigureAwait(false);
                // Set here rather than through AddStatusNotification, which subscribes
                // synchronously.
                HasStatusNotification = true;
            }
        }

        protected override void OnBytesReceived(string notification, byte[] data)
        {
            // The base raises Bytes_Receive for every message before the topic checks.
            base.OnBytesReceived(notification, data);
            // Topics are compared ignoring case, and at most one branch runs. Messages on any
            // other topic get no further handling here.
            if (string.Equals(notification, DescTopic, StringComparison.OrdinalIgnoreCase))
            {
                OnDesc_Receive(notification, data);
            }
            else if (string.Equals(notification, DeviceDescTopic, StringComparison.OrdinalIgnoreCase))
            {
                SetStreamDescription(notification, data);
            }
            else if (string.Equals(notification, StatusTopic, StringComparison.OrdinalIgnoreCase))
            {
                Status_Receive?.Invoke(this, new TcIoTStreamStatusEventArgs(notification, data));
            }
        }

        #region Receive
        /// <summary>
        /// A stream description arrived; an empty one clears it.
        /// </summary>
        protected virtual void OnDesc_Receive(string notification, byte[] data)
        {
            // A null or empty message stores null and resets the wait handle, so later Description
            // reads again block for Timeout before returning null.
            _Description = data == null || data.Length == 0 ? null : new TcIoTStream_Desc(data);
            SetReceived(descriptionReceived, _Description != null);
            // The event still fires when the description is cleared, carrying the raw data and a
            // null description.
            Desc_Receive?.Invoke(this, new TcIoTStreamDescEventArgs(notification, data, _Description));
        }

        /// <summary>
        /// A device description arrived; an empty one clears it.
        /// </summary>
        public void SetStreamDescription(string notification, byte[] data)
        {
            // Clears the same way as the stream description. Both the parsed event and the JSON
            // event are raised, and the JSON one carries the raw bytes.
            bool empty = data == null || data.Length == 0;
            _DeviceDescription = empty ? null : new TcIoTDevice_Desc(data);
            _DeviceDescriptionJson = _DeviceDescription?.JsonString;
            SetReceived(deviceDescriptionReceived, !empty);
            DeviceDesc_Receive?.Invoke(this, new TcIoTDeviceDescEventArgs(notification, data, _DeviceDescription));
            DeviceDescJson_Receive?.Invoke(this, new TcIoTJsonEventArgs(notification, data));
        }

        /// <summary>
        /// Keeps the symbol information of <paramref name="data"/>; empty data clears it.
        /// </summary>
        protected void SetSymbolInfo(byte[] data)
        {
            bool empty = data == null || data.Length == 0;
            // BaseTypesPath is read at this moment, so it must be set before the symbol data
            // arrives for it to apply to that data.
            _SymbolInfo = empty ? null : new TcIoTStream_Symbols(data, BaseTypesPath);
            SetReceived(symbolInfoReceived, !empty);
        }

        protected virtual void OnSymbolInfo_Receive(string notification, byte[] data)
        {
            // Reports whatever SetSymbolInfo just stored, which is null for empty data.
            SymbolInfo_Receive?.Invoke(this, new TcIoTSymbolsEventArgs(notification, data, _SymbolInfo));
        }

        /// <summary>
        /// Called after new symbol information was taken in and announced.
        /// </summary>
        protected virtual void OnNewSymbolInfo()
        {
        }

        /// <summary>
        /// Called for each data message of the stream.
        /// </summary>
        protected virtual void OnDataReceived(TcIoTNotificationEventArgs e)
        {
        }

        private static void SetReceived(ManualResetEventSlim received, bool value)
        {
            // Set releases current and later waiters at once; Reset makes later waits block again.
            if (value)
                received.Set();
            else
                received.Reset();
        }
        #endregion

        #region Send
        /// <summary>
        /// Sent with retain set, like the device description and status below; the plain SendData
        /// overloads default to false.
        /// </summary>
        public int SendStreamDescription(byte[] desc) => SendData(DescTopic, desc, true);

        public int SendStreamDescription(ITcIoTStream_Desc desc) => SendStreamDescription(desc.RawData);

        public Task<int> SendStreamDescriptionAsync(byte[] desc) => SendDataAsync(DescTopic, desc, true);

        public Task<int> SendStreamDescriptionAsync(ITcIoTStream_Desc desc) => SendStreamDescriptionAsync(desc.RawData);

        public int SendDeviceDescription(byte[] desc) => SendData(DeviceDescTopic, desc, true);

        public int SendDeviceDescription(string desc) => SendDeviceDescription(System.Text.Encoding.UTF8.GetBytes(desc));

        public int SendDeviceDescription(string deviceName, Version version, bool online = true) =>
            SendDeviceDescription(CreateDeviceDescription(deviceName, version, online));

        public int SendDeviceDescription(ITcIoTDevice_Desc desc) => SendDeviceDescription(desc.RawData);

        public Task<int> SendDeviceDescriptionAsync(byte[] desc) => SendDataAsync(DeviceDescTopic, desc, true);

        public Task<int> SendDeviceDescriptionAsync(string desc) => SendDeviceDescriptionAsync(System.Text.Encoding.UTF8.GetBytes(desc));

        public Task<int> SendDeviceDescriptionAsync(string deviceName, Version version, bool online = true) =>
            SendDeviceDescriptionAsync(CreateDeviceDescription(deviceName, version, online));

        public Task<int> SendDeviceDescriptionAsync(ITcIoTDevice_Desc desc) => SendDeviceDescriptionAsync(desc.RawData);

        public int SendStreamStatus(TcIoTStream_Status status) => SendData(StatusTopic, status.RawData, true);

        private static TcIoTDevice_Desc CreateDeviceDescription(string deviceName, Version version, bool online)
        {
            // Stamped with the current UTC time; a null version becomes an empty string.
            return new TcIoTDevice_Desc
            {
                Timestamp = DateTime.UtcNow,
                Name = deviceName,
                Version = version?.ToString() ?? string.Empty,
                Online = online
            };
        }
        #endregion

        public override string ToString() => Topic;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The three wait handles belong to this client and are disposed before the base
                // releases the connection.
                descriptionReceived.Dispose();
                deviceDescriptionReceived.Dispose();
                symbolInfoReceived.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
