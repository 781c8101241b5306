/*
 * Keeps the service's MQTT brokers in a concurrent dictionary keyed by broker Guid. Start fills it
 * from the saved settings and must run before the other members return anything. Start also
 * chooses the master broker: the broker with the given default Guid, else the one flagged as
 * master, else any one. RefreshBrokerTopicList rebuilds a broker from its settings file and keeps
 * its reachable topics. DeleteBroker removes any broker except the master. Each change to the
 * dictionary is followed by the matching event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.StorageHandler.Helper
{
    /// <summary>
    /// The brokers of the service: the saved broker settings (ASPMqttConnectionSettings files in
    /// sBrokerFolderPath). The master broker is the default broker of the settings; without any
    /// broker a localhost broker is created and saved as master.
    /// </summary>
    public class ExternalBrokerManager : IBrokerMan
    {
        private readonly ConcurrentDictionary<Guid, IExternalBroker> _Brokers = new();

        public IExternalBroker MasterBroker { get; private set; }

        /// <summary>
        /// Returns a snapshot list, so callers can enumerate it while brokers are replaced or
        /// removed.
        /// </summary>
        public IEnumerable<IExternalBroker> Brokers => _Brokers.Values.ToList();

        public event EventHandler<Guid> defaultBrokerChanged;
        public event EventHandler<NewBrokerEventArgs> NewBroker;
        public event EventHandler<BrokerRemovedEventArgs> BrokerRemoved;
        public event EventHandler<BrokerUpdatedEventArgs> BrokerUpdated;

        public void Start(Guid defaultBrokerGuid)
        {
            foreach (var settings in ASPMqttConnectionSettings.ReadBroker())
                _Brokers[settings.BrokerGuid] = new ExternalBroker(settings, new List<string>());

            // The dictionary is empty only when no settings were read. The localhost broker is
            // flagged IsMaster and saved, so the next Start reads it like any other broker.
            if (_Brokers.IsEmpty)
            {
                var localhost = new ASPMqttConnectionSettings("localhost", new ConnectionSettings { Broker = "127.0.0.1" }) { IsMaster = true };
                localhost.Save();
                _Brokers[localhost.BrokerGuid] = new ExternalBroker(localhost, new List<string>());
                ASP_Logging.LogServerInfo($"No MQTT broker configured: created the localhost broker [{localhost.BrokerGuid}].");
            }

            // When the default Guid names no loaded broker, the IsMaster flag decides. Without any
            // flag, First takes whichever entry the dictionary yields first, and
            // ConcurrentDictionary keeps no order.
            if (!_Brokers.TryGetValue(defaultBrokerGuid, out var master))
            {
                master = _Brokers.Values.FirstOrDefault(b => b.MqttBrokerSettings.IsMaster) ?? _Brokers.Values.First();
                // MasterBroker is set before the event, so handlers already see the new master.
                // The event gives the owner the Guid that replaces the one it passed.
                MasterBroker = master;
                defaultBrokerChanged?.Invoke(this, master.BrokerGuid);
            }
            MasterBroker = master;
        }

        public void Stop()
        {
        }

        public IExternalBroker GetBroker(Guid brokerGuid) => _Brokers.TryGetValue(brokerGuid, out var broker) ? broker : null;

        /// <summary>Reads the broker's saved settings again and reports it as updated.</summary>
        public void RefreshBrokerTopicList(Guid brokerGuid)
        {
            if (!_Brokers.TryGetValue(brokerGuid, out var broker))
            {
                ASP_Logging.LogServerWarning($"Broker [{brokerGuid}] does not exist.");
                return;
            }
            // Without a matching settings file, the broker keeps its current settings, but it is
            // still replaced and reported as updated.
            var settings = ASPMqttConnectionSettings.ReadBroker().FirstOrDefault(b => b.BrokerGuid == brokerGuid) ?? broker.MqttBrokerSettings;
            var updated = new ExternalBroker(settings, broker.ReachableTopics);
            _Brokers[brokerGuid] = updated;
            // The master is swapped too, or MasterBroker would keep pointing at the old object.
            if (MasterBroker?.BrokerGuid == brokerGuid)
                MasterBroker = updated;
            BrokerUpdated?.Invoke(this, new BrokerUpdatedEventArgs(updated, false));
        }

        /// <summary>Deletes a broker and its settings file; the master broker is not deleted.</summary>
        public bool DeleteBroker(Guid brokerGuid)
        {
            // The master check comes first, so the master is never removed. An unknown Guid makes
            // TryRemove fail, and the method returns false without an event.
            if (MasterBroker?.BrokerGuid == brokerGuid || !_Brokers.TryRemove(brokerGuid, out _))
                return false;
            // The settings file is named by the Guid alone. An IOException is only logged: the
            // broker stays out of the dictionary and BrokerRemoved is still raised.
            try { File.Delete(Path.Combine(ASPMqttConnectionSettings.sBrokerFolderPath, brokerGuid.ToString())); }
            catch (IOException ex) { ASP_Logging.LogServerWarning($"Broker settings [{brokerGuid}] could not be deleted: {ex.Message}"); }
            BrokerRemoved?.Invoke(this, new BrokerRemovedEventArgs(brokerGuid));
            return true;
        }
    }
}
