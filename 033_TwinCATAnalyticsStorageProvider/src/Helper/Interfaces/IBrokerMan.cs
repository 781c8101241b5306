/*
 * Declares how brokers are managed: Start takes the default broker's guid, lookups and deletion go
 * by broker guid, and NewBroker, BrokerRemoved and BrokerUpdated announce changes, while
 * defaultBrokerChanged passes only the new guid.
 */
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;

namespace TwinCAT.Analytics.StorageProvider.Helper.Interfaces
{
    public interface IBrokerMan
    {
        IExternalBroker MasterBroker { get; }

        event EventHandler<Guid> defaultBrokerChanged;
        event EventHandler<NewBrokerEventArgs> NewBroker;
        event EventHandler<BrokerRemovedEventArgs> BrokerRemoved;
        event EventHandler<BrokerUpdatedEventArgs> BrokerUpdated;
        IEnumerable<IExternalBroker> Brokers { get; }

        void Start(Guid defaultBrokerGuid);
        void Stop();
        IExternalBroker GetBroker(Guid brokerGuid);
        /// <summary>
        /// Refresh reachable topic list of reachable broker
        /// </summary>
        void RefreshBrokerTopicList(Guid brokerGuid);
        bool DeleteBroker(Guid brokerGuid);
    }
}
