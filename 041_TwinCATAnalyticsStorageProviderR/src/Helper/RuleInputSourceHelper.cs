using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;
using TwinCAT.IoT.Communication.Client;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.Helper
{
    /// <summary>
    /// Holds the live stream clients of a rule's MQTT input sources and, while watching, reconnects
    /// the ones that are offline once a second until all of them are online (connected and with
    /// symbol information, as the rule needs them); then it raises AllClientsAreOnlineEvent and
    /// stops watching.
    /// </summary>
    internal class RuleInputSourceHelper : RuleEngineMember
    {
        private const int WatchIntervalMs = 1000;

        private readonly object _lock = new object();
        private List<TcIoTBinaryStreamClient> _clients = new List<TcIoTBinaryStreamClient>();
        private Timer _watch;

        public RuleInputSourceHelper(IRuleEngineEnvironment env) : base(env)
        {
        }

        public event EventHandler AllClientsAreOnlineEvent;

        /// <summary>True once the clients were set, until they are disposed.</summary>
        public bool IsConfigured { get; private set; }

        public bool IsWatching
        {
            get { lock (_lock) return _watch != null; }
        }

        public void SetClients(List<TcIoTBinaryStreamClient> clients)
        {
            lock (_lock)
            {
                _clients = clients ?? new List<TcIoTBinaryStreamClient>();
                IsConfigured = true;
            }
        }

        /// <summary>A source whose broker was not found has no client and counts as offline.</summary>
        public bool AllInputSourcesOnline()
        {
            lock (_lock)
            {
                return _clients.All(a => a != null && a.Connected && a.HasSymbolInfo);
            }
        }

        public void ActivateWatch()
        {
            lock (_lock)
            {
                if (_watch != null)
                {
                    return;
                }
                RaiseMessage(new RuleEngineMessageArgs("Watching input sources until all are online.", RuleEngineMessageType.Information));
                _watch = new Timer(_ => _CheckClients(), null, WatchIntervalMs, WatchIntervalMs);
            }
        }

        private void _CheckClients()
        {
            lock (_lock)
            {
                if (_watch == null)
                {
                    return;
                }
                foreach (TcIoTBinaryStreamClient client in _clients.Where(a => a != null && !a.Connected))
                {
                    try
                    {
                        client.Reconnect();
                    }
                    catch (Exception)
                    {
                        // tried again at the next check
                    }
                }
            }
            if (!AllInputSourcesOnline())
            {
                return;
            }
            _StopWatch();
            RaiseMessage(new RuleEngineMessageArgs("All input sources are online.", RuleEngineMessageType.Information));
            AllClientsAreOnlineEvent?.Invoke(this, EventArgs.Empty);
        }

        private void _StopWatch()
        {
            lock (_lock)
            {
                _watch?.Dispose();
                _watch = null;
            }
        }

        public void DisposeClients()
        {
            _StopWatch();
            lock (_lock)
            {
                foreach (TcIoTBinaryStreamClient client in _clients.Where(a => a != null))
                {
                    client.Dispose();
                }
                _clients = new List<TcIoTBinaryStreamClient>();
                IsConfigured = false;
            }
        }
    }
}
