using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Communication.Provider
{
    /// <summary>
    /// Finds storage provider instances: subscribes their retained descriptions
    /// ({main topic}/TcAnalyticsStorageProvider/{guid}/Desc) for main topics of 1 to
    /// <see cref="MainTopicIterations"/> levels and keeps one instance client per description
    /// topic. An empty description removes the instance.
    /// </summary>
    public class TcAlyStorageProviderInstanceProvider : TcIoTClientBase, ITcAlyStorageProviderInstanceProvider
    {
        private const string ProviderTopicMarker = "/" + StorageProviderInstanceTopics.StorageProviderName + "/";

        private readonly ITcIoTClientInstanceFactory _ClientFactory;
        private readonly ConcurrentDictionary<string, ITcAlyStorageProviderInstanceClient> _Clients = new ConcurrentDictionary<string, ITcAlyStorageProviderInstanceClient>();
        private Guid _ProviderGuid;
        private int _MainTopicIterations = 10;
        private string[] _SearchTopics = Array.Empty<string>();
        private bool _SearchTopicsAdded;

        public TcAlyStorageProviderInstanceProvider(ITcIoTClientInstanceFactory clientFactory) : base(clientFactory.CreateTcIoTClientInstance())
        {
            _ClientFactory = clientFactory;
        }

        public event EventHandler<StorageProviderInstanceClientEventArgs> AnalyticsStorageProviderClient_Receive;

        public event EventHandler AnalyticsStorageProviderClientListChanged;

        /// <summary>
        /// Connects on Init and subscribes the search topics (ProvideSPClients).
        /// </summary>
        public override IotClientFlags DefaultFlags => IotClientFlags.Connect | IotClientFlags.ProvideSPClients;

        /// <summary>
        /// Guid.Empty finds every provider, another GUID only that one. Fixed once Init has run.
        /// </summary>
        public Guid ProviderGuid
        {
            get => _ProviderGuid;
            set
            {
                if (Communication == null)
                    _ProviderGuid = value;
            }
        }

        public int MainTopicIterations
        {
            get => _MainTopicIterations;
            set
            {
                if (Communication == null)
                    _MainTopicIterations = value;
            }
        }

        public bool StoreClientsInList { get; set; } = true;

        public List<ITcAlyStorageProviderInstanceClient> StorageProviderClients => StoreClientsInList ? _Clients.Values.ToList() : null;

        protected override void _Init(ITcIoTCommunication2 communication, string identifier = "")
        {
            // The search topics must exist before the base init subscribes them, e.g. for two
            // iterations "+/TcAnalyticsStorageProvider/+/Desc" and "+/+/TcAnalyticsStorageProvider/+/Desc".
            string postFix = CreateTopic(StorageProviderInstanceTopics.StorageProviderName,
                                         ProviderGuid == Guid.Empty ? "+" : ProviderGuid.ToString(), StorageProviderInstanceTopics.Desc);
            _SearchTopics = Enumerable.Range(1, MainTopicIterations)
                                      .Select(levels => string.Concat(Enumerable.Repeat("+/", levels)) + postFix).ToArray();
            base._Init(communication, identifier);
        }

        protected override void AddNotifications()
        {
            base.AddNotifications();
            if (Flags.HasFlag(IotClientFlags.ProvideSPClients))
                AddNotificationToSearchTopics();
        }

        public void AddNotificationToSearchTopics()
        {
            if (!_SearchTopicsAdded && AddNotification(_SearchTopics) == 0)
                _SearchTopicsAdded = true;
        }

        public void DeleteNotificationToSearchTopics()
        {
            if (_SearchTopicsAdded)
            {
                DeleteNotification(_SearchTopics);
                _SearchTopicsAdded = false;
            }
        }

        public ITcAlyStorageProviderInstanceClient FindAlySPInstanceByTopic(string topic) =>
            TryParseProviderTopic(topic, out Guid providerGuid, out _) ? FindAlySPInstanceByProviderGuid(providerGuid) : null;

        public ITcAlyStorageProviderInstanceClient FindAlySPInstanceByProviderGuid(Guid providerGuid) =>
            StorageProviderClients?.Find(client => client.ProviderGuid == providerGuid);

        /// <summary>
        /// An instance client for the provider with this GUID under this main topic, initialised on
        /// the communication and connected.
        /// </summary>
        public static ITcAlyStorageProviderInstanceClient GetProviderInstanceClient(ITcIoTClientInstanceFactory factory, ITcIoTCommunication2 communication,
                                                                                    string mainTopic, Guid providerGuid, IotClientFlags flags)
        {
            var client = new TcAlyStorageProviderInstanceClient(factory)
            {
                MainTopic = mainTopic,
                ProviderGuid = providerGuid,
                Flags = flags | IotClientFlags.Connect
            };
            client.Init(communication, "");
            return client;
        }

        /// <summary>
        /// Splits "{main topic}/TcAnalyticsStorageProvider/{guid}[/...]" into the main topic and
        /// the provider GUID; false if the topic holds the marker not exactly once or no GUID
        /// follows it.
        /// </summary>
        private static bool TryParseProviderTopic(string topic, out Guid providerGuid, out string mainTopic)
        {
            string[] parts = topic.Split(new[] { ProviderTopicMarker }, StringSplitOptions.None);
            providerGuid = Guid.Empty;
            mainTopic = parts[0];
            return parts.Length == 2 && Guid.TryParse(parts[1].Split('/')[0], out providerGuid);
        }

        protected override void OnBytesReceived(string notification, byte[] data)
        {
            base.OnBytesReceived(notification, data);

            if (!notification.EndsWith("/" + StorageProviderInstanceTopics.Desc) || !TryParseProviderTopic(notification, out _, out string mainTopic))
                return;

            // The key is the instance topic, the description topic without "/Desc".
            string key = notification.Substring(0, notification.Length - StorageProviderInstanceTopics.Desc.Length - 1);
            if (data == null || data.Length == 0)
            {
                if (_Clients.TryRemove(key, out var removed))
                {
                    removed.Dispose();
                    OnAnalyticsStorageProviderClient_Received(key, null);
                }
                return;
            }

            // A known instance keeps its client (its holders go on using it); the client reads
            // the changed description from its own subscription.
            if (_Clients.ContainsKey(key))
                return;

            Guid providerGuid;
            try
            {
                using (var desc = new TcIoTAlySPInstance_Desc(data, false))
                {
                    providerGuid = desc.Info.ProviderGuid;
                }
            }
            catch
            {
                return; // not an instance description
            }

            var client = new TcAlyStorageProviderInstanceClient(_ClientFactory)
            {
                MainTopic = mainTopic,
                ProviderGuid = providerGuid,
                Timeout = Timeout
            };
            client.Init(Communication, "");

            if (StoreClientsInList && !_Clients.TryAdd(key, client))
            {
                client.Dispose();
                return;
            }
            OnAnalyticsStorageProviderClient_Received(key, client);
        }

        protected virtual void OnAnalyticsStorageProviderClient_Received(string notification, ITcAlyStorageProviderInstanceClient client)
        {
            if (client != null)
                AnalyticsStorageProviderClient_Receive?.Invoke(this, new StorageProviderInstanceClientEventArgs(notification, client));
            AnalyticsStorageProviderClientListChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var client in _Clients.Values)
                    client.Dispose();
                _Clients.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
