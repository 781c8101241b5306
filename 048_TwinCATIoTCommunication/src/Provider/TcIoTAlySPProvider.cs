/*
 * Discovers analytics storage provider instances through their Desc topics and keeps one
 * TcIoTAlySPInstanceClient per description topic. _Init builds the search topics from ProviderGuid
 * and MainTopicIterations and subscribes to them at once when XMAINSEARCH is set; otherwise
 * subscription waits for AddNotificationToSearchTopics. OnBytesReceived parses each Desc payload,
 * then creates, initializes and stores a client, disposing any client it replaces. Additions and
 * removals are reported through AnalyticsStorageProviderClient_Receive and
 * AnalyticsStorageProviderClientListChanged. Static helpers split a historical topic into its main
 * topic and provider Guid.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;

namespace TwinCAT.IoT.Communication.Provider
{
    public class TcIoTAlySPProvider : TcIoTClient
    {
        //Specific provider
        private Guid _ProviderGuid;
        /// <summary>
        /// Number of search topics built in _Init, each one level deeper than the last; the
        /// constructor sets 10.
        /// </summary>
        private int _MainTopicIterations;

        /// <summary>
        /// Flags given to the instance clients created in OnBytesReceived: this provider's flags
        /// without XProviderAll.
        /// </summary>
        private IotClientFlags AlySPInstanceFlags;

        /// <summary>
        /// Built once in _Init. SearchTopicsAdded records whether they are currently subscribed, so
        /// adding or deleting happens once per change of state.
        /// </summary>
        private string[] SearchTopics;
        private bool SearchTopicsAdded;

        /// <summary>
        /// Keyed by the Desc topic with '/Desc' cut off. A replaced client is disposed, and clients
        /// still stored are disposed with this provider.
        /// </summary>
        private ConcurrentDictionary<string, TcIoTAlySPInstanceClient> _TcAlySPClients;

        private AutoResetEvent waitEvtAlySPClient = new AutoResetEvent(false);

        public TcIoTAlySPProvider()
        {
            this._TcAlySPClients = new ConcurrentDictionary<string, TcIoTAlySPInstanceClient>();
            MainTopicIterations = 10;
        }

        #region Client implementation

        public override IotClientFlags DefaultFlags => IotClientFlags.XASYNC | IotClientFlags.XPING | IotClientFlags.XTHREAD | IotClientFlags.Logger;

        public Guid ProviderGuid
        {
            get { return _ProviderGuid; }
            set
            {
                // Ignored while Communication is non-null; the search topics built in _Init
                // already contain the value read there.
                if (Communication == null && _ProviderGuid != value)
                {
                    _ProviderGuid = value;
                }
            }
        }

        public int MainTopicIterations
        {
            get { return _MainTopicIterations; }
            set
            {
                // Ignored while Communication is non-null, since the search topic list was already
                // built with the earlier count.
                if (Communication == null && _MainTopicIterations != value)
                {
                    _MainTopicIterations = value;
                }
            }
        }

        public event EventHandler<TcIoTAlySPInstanceClientEventArgs> AnalyticsStorageProviderClient_Receive;

        public event EventHandler AnalyticsStorageProviderClientListChanged;

        protected override void _Init(TcIoTCommunication communication)
        {
            // Computed before base._Init from the flags in force at that moment.
            AlySPInstanceFlags = Flags.RemoveFlag(IotClientFlags.XProviderAll);

            List<string> tpList = new List<string>();

            string postFixTopic = SearchTopicPostFix();
            // Each pass prepends one more '+' level. Example with an empty ProviderGuid and
            // MainTopicIterations 2: '+/TcAnalyticsStorageProvider/+/Desc', then
            // '+/+/TcAnalyticsStorageProvider/+/Desc'. A count of zero or less leaves the list
            // empty.
            for (int i = 0; i < MainTopicIterations; i++)
            {
                postFixTopic = "+/" + postFixTopic;
                tpList.Add(postFixTopic);
            }
            SearchTopics = tpList.ToArray();

            // The topics are built first, so the subscription below has them.
            base._Init(communication);

            if (Flags.HasFlag(IotClientFlags.XMAINSEARCH))
            {
                AddNotificationToSearchTopics();
            }
        }

        /// <summary>
        /// Call after Init, which builds SearchTopics. Repeated calls subscribe only once until
        /// DeleteNotificationToSearchTopics runs.
        /// </summary>
        public void AddNotificationToSearchTopics()
        {
            if (!SearchTopicsAdded)
            {
                AddNotification(SearchTopics);
                SearchTopicsAdded = true;
            }

        }
        /// <summary>
        /// Unsubscribes only when the topics are currently added, and then allows a later re-add.
        /// </summary>
        public void DeleteNotificationToSearchTopics()
        {
            if (SearchTopicsAdded)
            {
                DeleteNotification(SearchTopics);
                SearchTopicsAdded = false;
            }
        }

        /// <summary>
        /// /TcAnalyticsStorageProvider[/{Guid}]/Desc
        /// </summary>
        /// <returns></returns>
        private string SearchTopicPostFix()
        {
            // An empty Guid puts '+' at the Guid level, so the topic is not bound to one provider;
            // otherwise the configured Guid is written in.
            if (this.ProviderGuid == Guid.Empty)
            {
                return "TcAnalyticsStorageProvider/+/Desc";
            }
            else
            {
                return $"TcAnalyticsStorageProvider/{this.ProviderGuid}/Desc";
            }
        }

        #endregion

        #region TcAlySP

        /// <summary>
        /// Returns a new list copied from the dictionary on each read; changing it does not change
        /// the stored set, but the clients are the stored instances.
        /// </summary>
        public List<TcIoTAlySPInstanceClient> StorageProviderClients
        {
            get
            {
                if (_TcAlySPClients == null)
                {
                    waitEvtAlySPClient.WaitOne(Timeout);
                }
                if (_TcAlySPClients != null)
                {
                    return this._TcAlySPClients.Values.ToList();
                }
                return null;
            }
        }

        /// <summary>
        /// Example: 'Plant/Line1/TcAnalyticsStorageProvider/{guid}/Desc' yields that Guid, which is
        /// then looked up. A topic without a parsable Guid returns null without searching.
        /// </summary>
        public TcIoTAlySPInstanceClient FindAlySPInstanceByTopic(string topic)
        {
            var guid = GetProviderGuidFromHistoricalTopic(topic);
            if (guid != Guid.Empty)
            {
                return FindAlySPInstanceByProviderGuid(guid);
            }
            return null;
        }

        public TcIoTAlySPInstanceClient FindAlySPInstanceByProviderGuid(Guid providerGuid)
        {
            // Matches on each client's ProviderGuid, which for discovered clients comes from their
            // description, not their topic. Returns the first match or null.
            return this.StorageProviderClients.Find(asp => asp.ProviderGuid == providerGuid);
        }

        public static Guid GetProviderGuidFromHistoricalTopic(string topic)
        {
            if (TryParseProviderGuidAndMainTopic(topic, out Guid providerid, out _))
            {
                return providerid;
            }
            return Guid.Empty;
        }

        public static bool TryParseProviderGuidAndMainTopic(string topic, out Guid providerid, out string MainTopic)
        {
            // RemoveEmptyEntries drops empty parts, so a topic that starts with the separator
            // yields one part and fails. A second occurrence of the separator gives three parts
            // and also fails.
            var splitted = topic.Split(new string[] { "/TcAnalyticsStorageProvider/" }, StringSplitOptions.RemoveEmptyEntries);
            if (splitted.Length == 2)
            {
                MainTopic = splitted[0];
                int slashIndex = splitted[1].IndexOf('/');
                // Takes the text up to the next '/'. For
                // 'A/B/TcAnalyticsStorageProvider/{guid}/Desc', MainTopic is 'A/B' and the Guid
                // text is '{guid}'. MainTopic is still set when the Guid does not parse;
                // providerid is then Guid.Empty.
                return Guid.TryParse(slashIndex < 0 ? splitted[1] : splitted[1].Substring(0, slashIndex), out providerid);
            }
            else
            {
                MainTopic = string.Empty;
                providerid = Guid.Empty;
                return false;
            }
        }

        /// <summary>
        /// Builds and initializes a client straight from a topic, without a received description.
        /// The topic must contain '/TcAnalyticsStorageProvider', or IndexOf returns -1 and
        /// Substring throws. The caller owns the result; it is not stored here.
        /// </summary>
        public static TcIoTAlySPInstanceClient GetProviderInstanceClientFromHistoricalTopic(TcIoTCommunication com, string topic, IotClientFlags flags = IotClientFlags.XASYNC | IotClientFlags.XPING | IotClientFlags.Logger)
        {
            var client = new TcIoTAlySPInstanceClient()
            {
                MainTopic = topic.Substring(0, topic.IndexOf("/TcAnalyticsStorageProvider")),
                ProviderGuid = GetProviderGuidFromHistoricalTopic(topic),
                Flags = flags
            };

            client.Init(com);
            return client;
        }

        #endregion

        #region Private methods

        protected override void OnBytesReceived(string notification, byte[] data)
        {
            // Only topics that contain '/TcAnalyticsStorageProvider' and end with '/Desc' are
            // handled; every other notification is ignored by this override.
            if (notification.Contains("/TcAnalyticsStorageProvider"))
            {
                if (notification.EndsWith("/Desc"))
                {
                    // Cuts at the first '/Desc'. For 'A/TcAnalyticsStorageProvider/{guid}/Desc'
                    // the key is 'A/TcAnalyticsStorageProvider/{guid}'.
                    string notificationPre = notification.Substring(0, notification.IndexOf("/Desc"));
                    // A null or empty payload removes a known entry and reports it with a null
                    // client, which raises only the list-changed event; an unknown key raises
                    // nothing.
                    if (data == null || data.Length == 0)
                    {
                        if (this._TcAlySPClients.Keys.Contains(notificationPre))
                        {
                            _TcAlySPClients.TryRemove(notificationPre, out _);
                            OnAnalyticsStorageProviderClient_Received(notificationPre, null);
                        }
                    }
                    else
                    {
                        //We get a desc change
                        TcIoTAlySPInstance_Desc desc = null;
                        try
                        {
                            desc = new TcIoTAlySPInstance_Desc(data);
                        }
                        catch
                        {
                            // A payload that does not parse as an instance description is dropped,
                            // and no client is created.
                            return; //no TcAlySPInstance_Desc
                        }
                        //Create the instance client
                        var client = new TcIoTAlySPInstanceClient()
                        {
                            MainTopic = notificationPre.Substring(0, notificationPre.IndexOf("/TcAnalyticsStorageProvider")),
                            ProviderGuid = desc.Info.ProviderGuid,
                            Flags = AlySPInstanceFlags,
                        };

                        // Initialized before it is stored, so the dictionary and the event only
                        // ever see clients already initialized with this provider's Communication.
                        client.Init(Communication);

                        // A client already stored under the same Desc topic is disposed and
                        // replaced.
                        this._TcAlySPClients.AddOrUpdate(notificationPre, client, (key, oldVal) =>
                        {
                            oldVal.Dispose();  // dispose old one
                            return client;
                        });

                        OnAnalyticsStorageProviderClient_Received(notificationPre, client);

                        // Auto-subscription needs the XAUTOHISTORICALSTREAM flag and a client
                        // whose Init left Communication set.
                        if (Flags.HasFlag(IotClientFlags.XAUTOHISTORICALSTREAM) && client.Communication != null)
                        {
                            client.AddHistoricalStreamNotification();
                        }

                        // Wakes one thread waiting in StorageProviderClients.
                        waitEvtAlySPClient.Set();
                    }
                }
            }
        }
        /// <summary>
        /// Override hook. A null client means removal and raises only
        /// AnalyticsStorageProviderClientListChanged.
        /// </summary>
        protected virtual void OnAnalyticsStorageProviderClient_Received(string notification, TcIoTAlySPInstanceClient client)
        {
            if (client != null)
            {
                AnalyticsStorageProviderClient_Receive?.Invoke(this, new TcIoTAlySPInstanceClientEventArgs(notification, client));
            }
            AnalyticsStorageProviderClientListChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Disposes and clears the stored instance clients before the base client is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_TcAlySPClients != null && _TcAlySPClients.Count > 0)
                {
                    foreach (var ana in this._TcAlySPClients.Values)
                    {
                        ana.Dispose();
                    }
                    _TcAlySPClients.Clear();
                }
            }

            base.Dispose(disposing);
        }

        #endregion

    }

}
