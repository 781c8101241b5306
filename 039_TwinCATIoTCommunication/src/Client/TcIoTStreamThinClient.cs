/*
 * Extends the stream client with two topics per stream, one for symbol info and one for data, each
 * built from the main topic, the stream topic and an extension the subclass supplies. Both init
 * paths compute the topics and then defer to the base. Notification setup always subscribes the
 * symbol topic, and subscribes the data topic only when the AddDataNotification flag is set.
 * HasDataNotification tracks the data subscription so that adding and deleting can be called
 * repeatedly. Received symbol info is stored before any event fires.
 */
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.IoT.Communication.Provider;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication.Client
{
    public abstract class TcIoTStreamThinClient
        : TcIoTStreamClient,
        ITcIoTStreamThinClient,
        ITcIoTStreamThinAsyncClient
    {
        /// <summary>
        /// Both extensions are read in _Init and _InitAsync, so an override must already return a
        /// usable value when initialisation starts.
        /// </summary>
        protected abstract string SymbolTopicExtension { get; }
        protected abstract string DataTopicExtension { get; }

        public TcIoTStreamThinClient() : base()
        {
        }


        public string SymbolTopic { get; private set; }
        public string DataTopic { get; private set; }

        protected override void _Init(ITcIoTCommunication2 communication, string identifier = "")
        {
            // The topics are assigned before base._Init runs, so anything the base initialisation
            // triggers, such as AddNotifications, already sees them set.
            SymbolTopic = CreateTopic(MainTopic, StreamTopic, SymbolTopicExtension);
            DataTopic = CreateTopic(MainTopic, StreamTopic, DataTopicExtension);

            base._Init(communication, identifier);
        }

        protected override Task _InitAsync(ITcIoTCommunication2 communication, string identifier, CancellationToken ct = default)
        {
            SymbolTopic = CreateTopic(MainTopic, StreamTopic, SymbolTopicExtension);
            DataTopic = CreateTopic(MainTopic, StreamTopic, DataTopicExtension);

            return base._InitAsync(communication, identifier, ct);
        }
        protected override void AddNotifications()
        {
            base.AddNotifications();

            //Subscribe Symbol 
            AddNotification(SymbolTopic);

            // Without this flag the data topic stays unsubscribed until AddDataNotification is
            // called explicitly.
            if (Flags.HasFlag(IotClientFlags.AddDataNotification))
                AddDataNotification();
        }

        protected override async Task AddNotificationsAsync()
        {
            await base.AddNotificationsAsync().ConfigureAwait(false);
            await AddNotificationAsync(SymbolTopic).ConfigureAwait(false);

            if (Flags.HasFlag(IotClientFlags.AddDataNotification))
                await AddDataNotificationAsync().ConfigureAwait(false);
        }

        public override void AddDataNotification()
        {
            // The guard turns repeated calls into no-ops, and the flag is set only after
            // AddNotification returns, so a subscribe that throws leaves it false.
            if (!HasDataNotification)
            {
                AddNotification(DataTopic);
                HasDataNotification = true;
            }
        }

        public override async Task AddDataNotificationAsync()
        {
            if (!HasDataNotification)
            {
                await AddNotificationAsync(DataTopic).ConfigureAwait(false);
                HasDataNotification = true;
            }
        }

        public override void DeleteDataNotification()
        {
            // Deleting when nothing is subscribed does nothing, and the flag is cleared only after
            // DeleteNotification returns.
            if (HasDataNotification)
            {
                DeleteNotification(DataTopic);
                HasDataNotification = false;
            }
        }

        public override async Task DeleteDataNotificationAsync()
        {
            if (HasDataNotification)
            {
                await DeleteNotificationAsync(DataTopic).ConfigureAwait(false);
                HasDataNotification = false;
            }
        }

        /// <summary>
        /// The wrapper overloads pass RawData to the byte[] overload, which publishes on
        /// SymbolTopic with true as the third argument; SendStreamData omits that argument.
        /// </summary>
        public int SendStreamSymbolInfo(TcIoTStream_Symbols symbolInfo)
            => SendStreamSymbolInfo(symbolInfo.RawData);
        public int SendStreamSymbolInfo(ITcIoTStream_Symbols symbolInfo)
            => SendStreamSymbolInfo(symbolInfo.RawData);
        public int SendStreamSymbolInfo(byte[] symbolInfo)
            => SendData(SymbolTopic, symbolInfo, true);

        public Task<int> SendStreamSymbolInfoAsync(TcIoTStream_Symbols symbolInfo)
            => SendStreamSymbolInfoAsync(symbolInfo.RawData);
        public Task<int> SendStreamSymbolInfoAsync(ITcIoTStream_Symbols symbolInfo)
            => SendStreamSymbolInfoAsync(symbolInfo.RawData);
        public Task<int> SendStreamSymbolInfoAsync(byte[] symbolInfo)
            => SendDataAsync(SymbolTopic, symbolInfo, true);

        public int SendStreamData(byte[] data)
            => SendData(DataTopic, data);

        public Task<int> SendStreamDataAsync(byte[] data)
            => SendDataAsync(DataTopic, data);

        /// <summary>
        /// The symbol info is stored first, so handlers of both events already see the new symbols.
        /// </summary>
        protected virtual void RecievedSymbolInfo(string notification, byte[] data)
        {
            SetSymbolInfo(data);
            OnSymbolInfo_Receive(notification, data);
            OnNewSymbolInfo();
        }

        /// <summary>
        /// This public entry point goes through the virtual method, so overrides of
        /// RecievedSymbolInfo also apply to data set from outside.
        /// </summary>
        public void SetSymbolInfo(string notification, byte[] data)
            => RecievedSymbolInfo(notification, data);

        /// <summary>
        /// Only raises the description event; nothing is stored.
        /// </summary>
        public void SetDescription(string notification, byte[] data)
            => OnDesc_Receive(notification, data);
    }

}
