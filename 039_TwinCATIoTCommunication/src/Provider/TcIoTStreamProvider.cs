// Ignore Spelling: desc

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;

namespace TwinCAT.IoT.Communication.Provider
{
    /// <summary>
    /// Client class for Json- and BinaryStreams
    /// </summary>
    public class TcIoTStreamProvider
        : TcIoTClient
        , ITcIoTStreamProvider<TcIoTStreamClient>
        , IDisposable
    {
        /// <summary>
        /// Holds the setting the maximum count of MainTopic Subscription-Iterations
        /// </summary>
        int _MainTopicIterations;

        /// <summary>
        /// Holds the received StreamDescriptions as byte-array
        /// </summary>
        ConcurrentDictionary<string, byte[]> _StreamDescriptions;

        /// <summary>
        /// Holds the last received BinaryStreams
        /// </summary>
        ConcurrentDictionary<string, byte[]> _BinaryStreamDescriptions;

        /// <summary>
        /// Holds the received BinaryStreams
        /// </summary>
        ConcurrentDictionary<string, TcIoTBinaryStreamClient> _BinaryStreams;

        /// <summary>
        /// Holds the received JsonStreams as byte-array
        /// </summary>
        ConcurrentDictionary<string, byte[]> _JsonStreamDescriptions;

        /// <summary>
        /// Holds the received JsonStreams
        /// </summary>
        ConcurrentDictionary<string, TcIoTJsonStreamClient> _JsonStreams;

        /// <summary>
        /// Flags singaling a receiveted BinaryStream
        /// </summary>
        AutoResetEvent waitEvtBinStream = new AutoResetEvent(false);

        /// <summary>
        /// Flags singaling a receiveted JsonStream
        /// </summary>
        AutoResetEvent waitEvtJsonStream = new AutoResetEvent(false);

        /// <summary>
        /// Holds the received JSON Topics to find out the different "JSON" Streams
        /// </summary>
        readonly ConcurrentDictionary<string, object> jsonStreamTopics = new();
        /// <summary>
        /// Locking object that is never used in the shown code; the guard on concurrent JSON data
        /// topics is jsonStreamTopics.
        /// </summary>
        readonly object jsonStreamCompare = new();

        /// <summary>
        /// Creates an instance of TcIoTStreamProvider
        /// </summary>
        public TcIoTStreamProvider()
            : base()
        {
            _StreamDescriptions = new ConcurrentDictionary<string, byte[]>();

            _BinaryStreams = new ConcurrentDictionary<string, TcIoTBinaryStreamClient>();
            _BinaryStreamDescriptions = new ConcurrentDictionary<string, byte[]>();

            _JsonStreams = new ConcurrentDictionary<string, TcIoTJsonStreamClient>();
            _JsonStreamDescriptions = new ConcurrentDictionary<string, byte[]>();

            // This goes through the property setter, which only stores the value while
            // Communication is null, so the value has to be set before the client gets its
            // communication.
            MainTopicIterations = 10;
        }

        /// <summary>
        /// Adds the necssary Notifications
        /// </summary>
        protected override void AddNotifications()
        {
            base.AddNotifications();

            // Go up on the Topic-tree for auto configuration
            if (Flags.HasFlag(IotClientFlags.ProvideBinStreams) || Flags.HasFlag(IotClientFlags.ProvideJsonStreams))
            {
                // One subscription list covers every depth up to MainTopicIterations, so a stream
                // found anywhere in the topic tree up to that depth is reported here.
                AddNotification(GetSearchTopics(MainTopicIterations, Flags));
            }
        }

        /// <summary>
        /// Holds the default flags
        /// </summary>
        public override IotClientFlags DefaultFlags => IotClientFlags.Connect
                                                        | IotClientFlags.AutoConnectStreamClients
                                                        | IotClientFlags.ProvideBinStreams
                                                        | IotClientFlags.ProvideJsonStreams;

        /// <summary>
        /// Gets or sets the maximum count of MainTopic Subscription-Iterations. In this loop, all Topic-trees in the system will be discovered.
        /// The searching stops, if all stream-infos for the current topic has been found.
        /// </summary>
        /// <value>
        /// Holds the setting the maximum count of MainTopic Subscription-Iterations.
        /// </value>
        public int MainTopicIterations
            {
            get
            {
                return _MainTopicIterations;
            }
            set
            {
                // After Communication is set, changes are ignored, because the search topics were
                // already built from the old count and would not be rebuilt.
                if (Communication == null && _MainTopicIterations != value)
                    _MainTopicIterations = value;
            }
        }

        /// <summary>
        /// Gets the <see cref="TcIoTClient.MainTopic"/> of the listener.
        /// </summary>
        /// <value>
        /// Holds the main topic.
        /// </value>
        public override string MainTopic
        {
            get
            {
                // The empty main topic lets the search topics stay relative to the broker root
                // rather than to one device.
                return "";
            }
        }

        /// <summary>
        /// Occurs if a BinaryStream has been recceived.
        /// </summary>
        public event EventHandler<ITcIoTStreamEventArgs<TcIoTStreamClient>> Stream_Receive;

        /// <summary>
        /// Occurs if a BinaryStream has been recceived.
        /// </summary>
        public event EventHandler<TcIoTBinStreamEventArgs> BinStream_Receive;

        /// <summary>
        /// Occurs if a JsonStream has been recceived.
        /// </summary>
        public event EventHandler<TcIoTJsonStreamEventArgs> JsonStream_Receive;

        /// <summary>
        /// Occurs if a new BinaryStream has been recceived
        /// </summary>
        public event EventHandler BinaryStreamListChanged;

        /// <summary>
        /// Occurs if a new JsonStream has been recceived
        /// </summary>
        public event EventHandler JsonStreamListChanged;

        /// <summary>
        /// Gets all search topics
        /// </summary>
        /// <param name="iterations">The iterations.</param>
        /// <param name="Flags">The flags.</param>
        /// <returns></returns>
        string[] GetSearchTopics(int iterations, IotClientFlags Flags)
        {
            // Example with iterations = 2 and both stream flags: depth 1 gives "+/Bin/Tx/Symbols",
            // "+/Bin/Rx/Symbols", "+/Bin/Tx/Desc", "+/Json/Tx/Data", "+/Json/Rx/Data",
            // "+/Json/Tx/Symbols", "+/Json/Tx/Desc", "+/Desc", and depth 2 gives the same eight
            // with "+/+/" in front.
            List<string> searchTopics = new List<string>();

            const string binTxSymbols   = "Bin/Tx/Symbols";
            const string binRxSymbols   = "Bin/Rx/Symbols";
            const string binTxDesc      = "Bin/Tx/Desc";

            const string jsonRxData     = "Json/Rx/Data";
            const string jsonTxData     = "Json/Tx/Data";
            const string jsonTxDesc     = "Json/Tx/Desc";
            const string jsonTxSymbols  = "Json/Tx/Symbols";

            const string desc           = "Desc";

            string topic = "";
            for (int i = 0; i < iterations; i++)
            {
                // Each pass adds one more single-level wildcard, so pass i matches topics exactly
                // i + 1 levels under the root.
                topic += "+/";
                
                // add the BinaryStream topics
                if (Flags.HasFlag(IotClientFlags.ProvideBinStreams))
                {
                    // if found, create a valid MainTopic for the BinaryStreamListener
                    searchTopics.Add(topic + binTxSymbols);
                    // Only Bin/Tx/Symbols is handled in OnBytesReceived, so a match on the Rx
                    // topic raises no client.
                    searchTopics.Add(topic + binRxSymbols);

                    // if found, set StreamDesciption for the BinaryStreamListener
                    if (iterations - i <= 2)
                        searchTopics.Add(topic + binTxDesc);
                }

                // add the Json-StreamTopics
                if (Flags.HasFlag(IotClientFlags.ProvideJsonStreams))
                {
                    // if found, create a valid MainTopic for the JSonStreamListener
                    searchTopics.Add(topic + jsonTxData);
                    // Both Data topics are handled further down and create a client from the data
                    // itself when no symbol topic exists.
                    searchTopics.Add(topic + jsonRxData);
                    searchTopics.Add(topic + jsonTxSymbols);

                    // if found, set StreamDesciption for the JsonStreamListener
                    if (iterations - i <= 2)
                        searchTopics.Add(topic + jsonTxDesc);
                }

                // add the "general" StreamTopic
                searchTopics.Add(topic + desc);
            }

            // When iterations is zero or negative the loop never runs and the array comes back
            // empty.
            return searchTopics.ToArray();
        }

        /// <summary>
        /// Gets the BinaryStreams.
        /// </summary>
        /// <value>
        /// Holds the BinaryStreams.
        /// </value>
        public IEnumerable<TcIoTBinaryStreamClient> BinaryStreams
        {
            get
            {
                // The dictionaries are set in the constructor and never set to null in the shown
                // code, so this wait only runs if that changes; when it does run, Timeout bounds
                // it.
                if (_BinaryStreams == null)
                    waitEvtBinStream.WaitOne(Timeout);

                if (_BinaryStreams!=null)
                {
                    // Enumerating a ConcurrentDictionary gives a moment-in-time view, so streams
                    // added or removed while the caller iterates do not throw.
                    foreach (var binStreamSymbol in _BinaryStreams.Values)
                    {
                        yield return binStreamSymbol;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the JsonStreams.
        /// </summary>
        /// <value>
        /// Holds the JsonStreams.
        /// </value>
        public IEnumerable<TcIoTJsonStreamClient> JsonStreams
        {
            get
            {
                if (_JsonStreams == null)
                    waitEvtJsonStream.WaitOne(Timeout);

                if (_JsonStreams!=null)
                {
                    foreach (var jsonStreamSymbol in _JsonStreams.Values)
                    {
                        yield return jsonStreamSymbol;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets if sub-clients should automatically connect if symbol info arrives.
        /// </summary>
        /// <value>
        /// Indicates if sub-clients should automatically connect if symbol info arrives.
        /// </value>
        public bool AutoConnectSubClients
        {
            get
            {
                return Flags.HasFlag(IotClientFlags.AutoConnectStreamClients);
            }
        }

        /// <summary>
        /// Holds the byte data.
        /// </summary>
        /// <param name="notification">The notification string.</param>
        /// <param name="data">The data as byte.</param>
        protected override void OnBytesReceived(string notification, byte[] data)
        {
            // call the base
            base.OnBytesReceived(notification, data);

            // check, if topic is a Bin/Tx/Symbols
            if (notification.EndsWith("/Bin/Tx/Symbols"))
            {
                // 15 is the length of "/Bin/Tx/Symbols"; for example "Dev/Plc1/Bin/Tx/Symbols"
                // gives the topic "Dev/Plc1".
                var topic = notification.Substring(0, notification.Length - (15));

                // An empty or null payload counts as the stream going away, for example a cleared
                // retained message, so the client is disposed and removed.
                if (data == null || data.Length == 0)
                {
                    if (_BinaryStreams.ContainsKey(topic))
                    {
                        // Dispose comes before removal so that a client still in the dictionary is
                        // never left undisposed; a second empty message finds no key and does
                        // nothing.
                        _BinaryStreams[topic].Dispose();

                        // remove from the list
                        _BinaryStreams.TryRemove(topic, out TcIoTBinaryStreamClient removedclient);

                        // raise an notification
                        OnBinStreamClient_Received(topic, null);
                    }
                }
                else
                {
                    // Historical copies that the storage provider republishes are skipped, so that
                    // they do not create duplicate clients for the same stream.
                    if (!IsStorageProviderNotification(topic))
                    {
                        // create a new client
                        var server = new TcIoTBinaryStreamClient()
                        {
                            MainTopic = topic,
                            Flags = (AutoConnectSubClients) ? IotClientFlags.Connect : 0,
                        };

                        // init
                        server.Init(Communication);

                        // set the symbol info
                        server.SetSymbolInfo(notification, data);

                        // set a valid description, if any
                        if (_BinaryStreamDescriptions.TryGetValue(topic, out byte[] value))
                            server.SetDescription(TcIoTClient.CreateTopic(topic, "Bin/Tx/Desc"), value);

                        // set a valid description, if any
                        if (_StreamDescriptions.TryGetValue(topic, out byte[] strValue))
                            server.SetStreamDescription(TcIoTClient.CreateTopic(topic, "Desc"), strValue);

                        // Add new Instance or override existing ones
                        _BinaryStreams.AddOrUpdate(topic, server, (key, oldVal) =>
                        {
                            // A newer symbol message replaces the running client, and the replaced
                            // one must be disposed here because nothing else still holds it.
                            oldVal.Dispose();
                            return server;
                        });

                        // raise events
                        OnBinStreamClient_Received(topic, server);
                    }
                }

                // The event is set after every symbol message, including a removal or a skipped
                // one, so waiters in BinaryStreams are released either way.
                waitEvtBinStream.Set();

                return;
            }

            // check, if topic is a Json/Tx/Symbols
            if (notification.EndsWith("/Json/Tx/Symbols"))
            {
                // 16 is the length of "/Json/Tx/Symbols".
                var topic = notification.Substring(0, notification.Length - (16));

                if (data == null || data.Length == 0)
                {
                    if (_JsonStreams.ContainsKey(topic))
                    {
                        _JsonStreams[topic].Dispose();

                        // remove from the list
                        _JsonStreams.TryRemove(topic, out TcIoTJsonStreamClient removedstream);

                        // raise an notification
                        OnJsonStreamClient_Received(topic, null);
                    }
                }
                else
                {
                    if (!IsStorageProviderNotification(topic))
                    {
                        // create a new client
                        var server = new TcIoTJsonStreamClient()
                        {
                            MainTopic = topic,
                            Flags = (AutoConnectSubClients) ? IotClientFlags.Connect : 0,
                        };

                        // init
                        server.Init(Communication);

                        // set the symbol info
                        server.SetSymbolInfo(notification, data);

                        // set a valid description, if any
                        if (_JsonStreamDescriptions.TryGetValue(topic, out byte[] value))
                            server.SetDescription(TcIoTClient.CreateTopic(topic, "Json/Tx/Desc"), value);

                        // set a valid description, if any
                        if (_StreamDescriptions.TryGetValue(topic, out byte[] strValue))
                            server.SetStreamDescription(TcIoTClient.CreateTopic(topic, "Desc"), strValue);

                        // Add new Instance or override existing ones
                        _JsonStreams.AddOrUpdate(topic, server, (key, oldVal) =>
                        {
                            oldVal.Dispose();
                            return server;
                        });

                        // raise events
                        OnJsonStreamClient_Received(topic, server);
                    }
                }

                waitEvtJsonStream.Set();

                return;
            }

            // check, if topic is a Json/Tx/Data or Json/Rx/Data
            if (notification.EndsWith("/Json/Tx/Data") || notification.EndsWith("/Json/Rx/Data"))
            {
                // 13 is the length of both "/Json/Tx/Data" and "/Json/Rx/Data", so one cut fits
                // both suffixes.
                var topic = notification.Substring(0, notification.Length - (13));

                if (data == null || data.Length == 0)
                {
                    if (_JsonStreams.ContainsKey(topic))
                    {
                        _JsonStreams[topic].Dispose();

                        // remove from the list
                        _JsonStreams.TryRemove(topic, out TcIoTJsonStreamClient removedstream);

                        // raise an notification
                        OnJsonStreamClient_Received(topic, null);
                    }
                }
                else
                {
                    // TryAdd acts as a per-topic gate: a Data message arriving while another one
                    // for the same topic is still being processed is dropped, not queued.
                    if (jsonStreamTopics.TryAdd(topic, new object()))
                    {
                        try
                        {
                        // A client is only rebuilt when none exists, when the existing one has no
                        // symbols yet, or when the JSON structure hash has changed; plain value
                        // updates keep the current client.
                        if (AddOrUpdateJsonClient(data, topic))
                        {
                            // create a new client
                            var server = new TcIoTJsonStreamClient()
                            {
                                MainTopic = topic,
                                SymbolData = data,
                                Flags = (AutoConnectSubClients) ? IotClientFlags.Connect : 0,
                            };

                            // init
                            server.Init(Communication);

                            // set a valid description, if any
                            if (_JsonStreamDescriptions.TryGetValue(topic, out byte[] value))
                                server.SetDescription(TcIoTClient.CreateTopic(topic, "Json/Tx/Desc"), value);

                            // set a valid description, if any
                            if (_StreamDescriptions.TryGetValue(topic, out byte[] strValue))
                                server.SetStreamDescription(TcIoTClient.CreateTopic(topic, "Desc"), strValue);

                            // Add new Instance or override existing ones
                            _JsonStreams.AddOrUpdate(topic, server, (key, oldVal) =>
                            {
                                oldVal.Dispose();
                                return server;
                            });

                            // raise events
                            OnJsonStreamClient_Received(topic, server);
                        }
                        }
                        finally
                        {
                        // The gate is released whether or not a client was built, so the next
                        // message for this topic is checked again.
                        jsonStreamTopics.TryRemove(topic, out var _);
                        }
                    }
                }

                waitEvtJsonStream.Set();

                return;
            }

            // check, if topic is a Bin/Tx/Desc
            if (notification.EndsWith("/Bin/Tx/Desc"))
            {
                // Unlike the Json and plain Desc branches, this check runs on the full
                // notification and not on the stripped topic.
                if (!IsStorageProviderNotification(notification))
                {
                    // 12 is the length of "/Bin/Tx/Desc".
                    var topic = notification.Substring(0, notification.Length - (12));

                    if (data != null && data.Length > 0)
                    {
                        // The description is cached even when no client exists yet, because a
                        // client created later reads it from this cache.
                        _BinaryStreamDescriptions.AddOrUpdate(topic, data, (key, value) => { return data; });

                        if (_BinaryStreams.TryGetValue(topic, out TcIoTBinaryStreamClient client))
                        {
                            client.SetDescription(notification, data);
                            // Every branch ends here anyway, so the return only makes it plain
                            // that nothing else runs after the description is passed on.
                            return;
                        }
                    }
                    else
                        _BinaryStreamDescriptions.TryRemove(topic, out _);
                }
            }
            // check, if topic is a Json/Tx/Desc
            else if (notification.EndsWith("/Json/Tx/Desc"))
            {
                // 13 is the length of "/Json/Tx/Desc".
                var topic = notification.Substring(0, notification.Length - (13));

                if (data != null && data.Length > 0)
                {
                    _JsonStreamDescriptions.AddOrUpdate(topic, data, (key, value) => { return data; });

                    if (_JsonStreams.TryGetValue(topic, out TcIoTJsonStreamClient client))
                    {
                        client.SetDescription(notification, data);
                        return;
                    }
                }
                else
                    _JsonStreamDescriptions.TryRemove(topic, out _);
            }
            // check, if topic is a simple Desc
            else if (notification.EndsWith("/Desc") && !notification.EndsWith("Tx/Desc"))
            {
                // The check on "Tx/Desc" keeps the Bin and Json descriptions out; 5 is the length
                // of "/Desc".
                var topic = notification.Substring(0, notification.Length - (5));

                if (data != null && data.Length > 0)
                {
                    _StreamDescriptions.AddOrUpdate(topic, data, (key, value) => { return data; });

                    // If a JSON client and a binary client share the topic, only the JSON client
                    // receives the description now; the binary one only gets it from the cache
                    // when it is created again.
                    if (_JsonStreams.TryGetValue(topic, out TcIoTJsonStreamClient jsonClient))
                    {
                        jsonClient.SetStreamDescription(notification, data);
                        return;
                    }

                    if (_BinaryStreams.TryGetValue(topic, out TcIoTBinaryStreamClient binClient))
                    {
                        binClient.SetStreamDescription(notification, data);
                        return;
                    }
                }
                else
                    _StreamDescriptions.TryRemove(topic, out _);
            }
        }

        /// <summary>
        /// Update the symbols of an json-client.
        /// Informs the client to refetch the symbol infos, if data structure has changed.
        /// </summary>
        /// <param name="data">The data</param>
        /// <param name="topic">The topic</param>
        bool AddOrUpdateJsonClient(byte[] data, string topic)
        {
            // Returns true when a new client should be built; false means keep the existing client
            // or that the comparison failed.
            if (!_JsonStreams.TryGetValue(topic, out var foundClient))
            {
                return true;
            }

            try
            {
                // A client without symbol info will fetch it anyway, so it is replaced without
                // paying for a hash comparison.
                if (!foundClient.HasSymbolInfo)
                {
                    // without symbols we dont need to inform the client, the client is going to fetch symbol aswell
                    return true;
                }

                // build new data structure and compare it with the old one
                using var dataStream = new TcIoTJsonStream_Data(data);
                var newDataHash = dataStream.Hash;
                var oldDataHash = foundClient.JsonStreamData.Hash;

                // The hash describes the structure of the data, so the same layout with new values
                // gives false and the client is kept.
                return newDataHash != oldDataHash;
            }
            catch (Exception)
            {
            }

            // This is only reached after an exception, for example unparsable JSON, and then the
            // existing client stays.
            return false;
        }

        /// <summary>
        /// Indicates if the notification is from a storage provider
        /// </summary>
        static bool IsStorageProviderNotification(string Notification)
        {
            // Both path segments must be present; a topic that has only one of them is treated as
            // a live stream.
            return Notification.Contains("/TcAnalyticsStorageProvider/") &&
                Notification.Contains("/Historical/");
        }

        /// <summary>
        /// Handles the Received event for a BinaryStreamClient.
        /// </summary>
        /// <param name="notification">The notification for the subscribed converter</param>
        /// <param name="client">The BinaryStreamClient.</param>
        protected virtual void OnBinStreamClient_Received(string notification, TcIoTBinaryStreamClient client)
        {
            // Raise the event by using the () operator.
            BinStream_Receive?.Invoke(this, new TcIoTBinStreamEventArgs(notification, client));
            // Removals pass a null client, so handlers of all three events must accept null as
            // "stream removed".
            Stream_Receive?.Invoke(this, new TcIoTBinStreamEventArgs(notification, client));

            BinaryStreamListChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handles the Received event for a JsonStreamClient.
        /// </summary>
        /// <param name="notification">The notification for the subscribed converter</param>
        /// <param name="client">The JsonStreamClient.</param>
        protected virtual void OnJsonStreamClient_Received(string notification, TcIoTJsonStreamClient client)
        {
            // Raise the event by using the () operator.
            JsonStream_Receive?.Invoke(this, new TcIoTJsonStreamEventArgs(notification, client));
            // Same as for binary streams: a null client means that the JSON stream was removed.
            Stream_Receive?.Invoke(this, new TcIoTJsonStreamEventArgs(notification, client));

            JsonStreamListChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="TcIoTClient"/> and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // The child clients are disposed only on an explicit Dispose; a finalizer path leaves
            // them to their own cleanup.
            if (disposing)
            {
                // Disposing all binary stream clients
                if (_BinaryStreams!=null && _BinaryStreams.Count>0)
                { 
                    foreach (var publisher in _BinaryStreams.Values)
                        publisher.Dispose();

                    _BinaryStreams.Clear();
                }
                
                // Disposing all json stream clients
                if (_JsonStreams != null && _JsonStreams.Count > 0)
                {
                    foreach (var subscriber in _JsonStreams.Values)
                        subscriber.Dispose();

                    _JsonStreams.Clear();
                }
            }

            // The base is disposed last, so the children are shut down while the shared
            // communication still exists.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Specifies the type of the stream
        /// </summary>
        public enum TcIoTStreamType
        {
            /// <summary>
            /// All is 0, so a default-initialised value means both stream kinds.
            /// </summary>
            All = 0,
            Bin,
            Json
        }
    }
}
