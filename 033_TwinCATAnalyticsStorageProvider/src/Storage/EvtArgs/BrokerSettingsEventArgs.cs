/*
 * Event data for IBrokerMan's NewBroker, BrokerRemoved and BrokerUpdated events; the broker
 * reference is stored as given, not copied.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;

namespace TwinCAT.Analytics.StorageProvider.Storage.EvtArgs
{
    public class NewBrokerEventArgs : EventArgs
    {
        public IExternalBroker BrokerSettings;

        public NewBrokerEventArgs(IExternalBroker brokerSettings)
        {
            BrokerSettings = brokerSettings;
        }
    }

    /// <summary>
    /// Carries only the guid; no broker object accompanies a removal.
    /// </summary>
    public class BrokerRemovedEventArgs : EventArgs
    {
        public Guid BrokerGuid;

        public BrokerRemovedEventArgs(Guid brokerGuid)
        {
            BrokerGuid = brokerGuid;
        }
    }

    public class BrokerUpdatedEventArgs : EventArgs
    {
        public IExternalBroker BrokerSettings;
        /// <summary>
        /// Lets handlers tell whether the reachable topic list changed along with the settings.
        /// </summary>
        public bool ReachableTopicsChanged;

        public BrokerUpdatedEventArgs(IExternalBroker brokerSettings, bool reachableTopicsChanged)
        {
            BrokerSettings = brokerSettings;
            ReachableTopicsChanged = reachableTopicsChanged;
        }
    }
}
