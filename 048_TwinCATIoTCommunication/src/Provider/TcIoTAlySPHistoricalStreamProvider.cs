/*
 * Tracks analytics storage provider instances and the historical binary streams they announce, and
 * exposes both as live collections and events. Init creates one inner TcIoTAlySPProvider, and its
 * instance-client events fill _TcAlySPClients. Each stored instance client is subscribed in turn,
 * so its historical stream events fill _HistoricalBinaryStreams and are passed on through
 * HistoricalBinaryStream_Receive and HistoricalBinaryStreamListChanged. ProviderGuid,
 * MainTopicIterations and Flags must be set before Init, because their setters ignore changes once
 * the inner provider exists. Dispose detaches from the provider before it disposes the stored
 * clients and then the provider itself.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;

namespace TwinCAT.IoT.Communication.Provider
{
    public class TcIoTAlySPHistoricalStreamProvider : IDisposable
    {
        /// <summary>
        /// Created by the first Init call. Once it is non-null, ProviderGuid, MainTopicIterations
        /// and Flags are frozen and later Init calls return at once.
        /// </summary>
        private TcIoTAlySPProvider alySPProvider = null;
        /// <summary>
        /// Set after an instance client is stored; as an AutoResetEvent it releases one waiter and
        /// then resets.
        /// </summary>
        private AutoResetEvent waitEvtAlySPClient = new AutoResetEvent(false);
        /// <summary>
        /// Set after a stream client is stored and reported, releasing one waiter.
        /// </summary>
        private AutoResetEvent waitEvtStream = new AutoResetEvent(false);

        private Guid _ProviderGuid;
        private int _MainTopicIterations;
        private IotClientFlags _Flags;

        /// <summary>
        /// Keyed by the notification the inner provider reports. Entries are owned here: a replaced
        /// or removed client is disposed, and Dispose disposes the rest.
        /// </summary>
        private ConcurrentDictionary<string, TcIoTAlySPInstanceClient> _TcAlySPClients;
        /// <summary>
        /// Keyed by the stream notification. Replaced, removed and remaining stream clients are
        /// disposed through their TcIoTClient base.
        /// </summary>
        private ConcurrentDictionary<string, TcIoTAlySPHistoricalBinaryStreamClient> _HistoricalBinaryStreams;

        public TcIoTAlySPHistoricalStreamProvider()
        {
            _TcAlySPClients = new ConcurrentDictionary<string, TcIoTAlySPInstanceClient>();
            _HistoricalBinaryStreams = new ConcurrentDictionary<string, TcIoTAlySPHistoricalBinaryStreamClient>();
            // Bounds how long the collection getters wait on their events.
            Timeout = TimeSpan.FromSeconds(2);
            MainTopicIterations = 10;
            // Goes through the Flags setter, so a subclass's AllowedFlags and DefaultFlags
            // overrides already apply here.
            Flags = this.DefaultFlags;
        }

        public virtual void Init(TcIoTCommunication communication)
        {
            // A repeated call does nothing, so the handler is not attached twice and the settings
            // from the first Init stay in force.
            if (alySPProvider != null)
            {
                return;
            }
            // ProviderGuid and MainTopicIterations are copied before the inner Init, because the
            // inner provider ignores changes to them once its Communication is set.
            alySPProvider = new TcIoTAlySPProvider()
            {
                Flags = Flags,
                ProviderGuid = ProviderGuid,
                MainTopicIterations = MainTopicIterations
            };
            // Subscribed before Init, so descriptions that arrive as soon as the inner provider
            // subscribes already reach this class.
            alySPProvider.AnalyticsStorageProviderClient_Receive += AlySPProvider_AnalyticsStorageProviderClient_Receive;
            alySPProvider.Init(communication);
        }

        public Guid ProviderGuid
        {
            get { return _ProviderGuid; }
            set
            {
                // Ignored once Init has created the provider; writing the current value changes
                // nothing either way.
                if (alySPProvider == null && _ProviderGuid != value)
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
                if (alySPProvider == null && _MainTopicIterations != value)
                {
                    _MainTopicIterations = value;
                }
            }
        }

        public IotClientFlags Flags
        {
            get { return _Flags; }
            set
            {
                // The value passes through Filter with AllowedFlags before the comparison, so a
                // subclass that narrows AllowedFlags limits what can be stored.
                value = value.Filter(AllowedFlags);
                if (alySPProvider == null && _Flags != value)
                {
                    _Flags = value;
                }
            }
        }

        /// <summary>
        /// Every bit is set, so by default nothing is filtered out; subclasses override this to
        /// restrict Flags.
        /// </summary>
        public virtual IotClientFlags AllowedFlags => ~default(IotClientFlags);

        public virtual IotClientFlags DefaultFlags => IotClientFlags.XASYNC | IotClientFlags.XPING | IotClientFlags.XTHREAD | IotClientFlags.Logger;

        /// <summary>
        /// Raised only for added or replaced stream clients; a removal raises
        /// HistoricalBinaryStreamListChanged alone.
        /// </summary>
        public event EventHandler<TcIoTAlySPHistoricalBinStreamEventArgs> HistoricalBinaryStream_Receive;

        public event EventHandler HistoricalBinaryStreamListChanged;

        public TimeSpan Timeout { get; set; }

        #region TcAlySP

        /// <summary>
        /// The iterator body runs only when enumerated, so the optional wait happens when
        /// enumeration starts, not when the property is read.
        /// </summary>
        public IEnumerable<TcIoTAlySPInstanceClient> AnalyitcsStorageProviderClients
        {
            get
            {
                if (_TcAlySPClients == null)
                {
                    waitEvtAlySPClient.WaitOne(Timeout);
                }
                if (_TcAlySPClients != null)
                {
                    foreach (var asp in _TcAlySPClients.Values)
                    {
                        yield return asp;
                    }
                }
            }
        }

        #endregion
        #region HistoricalBinaryStreams

        /// <summary>
        /// Enumerated lazily like AnalyitcsStorageProviderClients; the values are those in the
        /// dictionary when enumeration begins.
        /// </summary>
        public IEnumerable<TcIoTAlySPHistoricalBinaryStreamClient> HistoricalBinaryStreams
        {
            get
            {
                if (_HistoricalBinaryStreams == null)
                {
                    waitEvtStream.WaitOne(Timeout);
                }
                if (_HistoricalBinaryStreams != null)
                {
                    foreach (var stream in _HistoricalBinaryStreams.Values)
                    {
                        yield return stream;
                    }
                }
            }
        }

        #endregion
        #region Private methodes

        /// <summary>
        /// Mirrors the inner provider's instance list. An empty event detaches, disposes and
        /// removes the stored client; otherwise the new client replaces any old one, and the old
        /// one is disposed.
        /// </summary>
        private void AlySPProvider_AnalyticsStorageProviderClient_Receive(object sender, TcIoTAlySPInstanceClientEventArgs e)
        {
            if (e.EmptyData)
            {
                if (_TcAlySPClients.ContainsKey(e.Notification))
                {
                    // Detached before Dispose so that no stream event from the departing client
                    // reaches this class.
                    _TcAlySPClients[e.Notification].HistoricalStream_Receive -= Client_HistoricalStream_Receive;
                    _TcAlySPClients[e.Notification].Dispose();
                    _TcAlySPClients.TryRemove(e.Notification, out TcIoTAlySPInstanceClient ai);
                }
            }
            else
            {
                _TcAlySPClients.AddOrUpdate(e.Notification, e.Client, (key, oldVal) =>
                {
                    oldVal.Dispose();  // dispose old one
                    return e.Client;
                });

                // Looked up again after AddOrUpdate, so the handler goes on the client actually
                // stored.
                _TcAlySPClients[e.Notification].HistoricalStream_Receive += Client_HistoricalStream_Receive;
                // Wakes one thread waiting in AnalyitcsStorageProviderClients.
                waitEvtAlySPClient.Set();
            }
        }

        /// <summary>
        /// Uses the same add, replace and remove pattern for historical stream clients, and also
        /// reports each stored or removed entry through OnHistoricalStreamClient_Received.
        /// </summary>
        private void Client_HistoricalStream_Receive(object sender, TcIoTAlySPHistoricalBinStreamEventArgs e)
        {
            if (e.EmptyData)
            {
                if (_HistoricalBinaryStreams.ContainsKey(e.Notification))
                {
                    ((TcIoTClient)_HistoricalBinaryStreams[e.Notification]).Dispose();
                    _HistoricalBinaryStreams.TryRemove(e.Notification, out TcIoTAlySPHistoricalBinaryStreamClient ai);
                    // A null client tells OnHistoricalStreamClient_Received this is a removal, so
                    // only the list-changed event is raised.
                    OnHistoricalStreamClient_Received(e.Notification, null);
                }
            }
            else
            {
                _HistoricalBinaryStreams.AddOrUpdate(e.Notification, e.Client, (key, oldVal) =>
                {
                    ((TcIoTClient)oldVal).Dispose();  // dispose old one
                    return e.Client;
                });
                OnHistoricalStreamClient_Received(e.Notification, e.Client);
                // Set after both events, so a waiter released here finds the new stream already
                // stored.
                waitEvtStream.Set();
            }
        }

        /// <summary>
        /// Override hook. An addition raises HistoricalBinaryStream_Receive and then
        /// HistoricalBinaryStreamListChanged; a removal (client null) raises only the second.
        /// </summary>
        protected virtual void OnHistoricalStreamClient_Received(string notification, TcIoTAlySPHistoricalBinaryStreamClient client)
        {
            if (client != null)
            {
                HistoricalBinaryStream_Receive?.Invoke(this, new TcIoTAlySPHistoricalBinStreamEventArgs(notification, client));
            }
            HistoricalBinaryStreamListChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Later Dispose calls do nothing once this is true.
        /// </summary>
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (alySPProvider != null)
                    {
                        // Detached first, so no new instance clients are added to the dictionaries
                        // while they are emptied below.
                        alySPProvider.AnalyticsStorageProviderClient_Receive -= AlySPProvider_AnalyticsStorageProviderClient_Receive;
                    }

                    if (_TcAlySPClients != null && _TcAlySPClients.Count > 0)
                    {
                        foreach (var connection in _TcAlySPClients.Values)
                        {
                            // Each client's stream handler is removed before disposal, as on the
                            // removal path.
                            connection.HistoricalStream_Receive -= Client_HistoricalStream_Receive;
                            connection.Dispose();
                        }
                        _TcAlySPClients.Clear();
                    }
                    if (_HistoricalBinaryStreams != null && _HistoricalBinaryStreams.Count > 0)
                    {
                        foreach (var connection in _HistoricalBinaryStreams.Values)
                        {
                            ((TcIoTClient)connection).Dispose();
                        }
                        _HistoricalBinaryStreams.Clear();
                    }

                    if (alySPProvider != null)
                    {
                        // The provider is disposed last, after the clients it reported.
                        alySPProvider.Dispose();
                    }
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
