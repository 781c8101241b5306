/*
 * Publishes a description of each broker known to the broker manager through the instance server.
 * Start subscribes to connection-established and to the manager's new, removed and updated events,
 * then sends every current broker; Stop detaches the same handlers. A new or updated broker sends
 * a full description, and a removed broker sends only its Guid with a null description. Reload
 * runs again on each established connection, so the descriptions are republished after
 * reconnecting.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Server.Services.Helper;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class ProvideBrokersService : IProviderService, IDisposable
    {

        internal ProvideBrokersService(ITcAlyStorageProviderInstanceServer instanceServer, IBrokerMan brokerManager)
        {
            InstanceServer = instanceServer;
            if (brokerManager != null) { BrokerManager = brokerManager; }
        }

        private IBrokerMan BrokerManager { get; }
        private ITcAlyStorageProviderInstanceServer InstanceServer { get; }

        public event EventHandler<ProviderErrorEventArgs>? ProviderError;

        public void Start()
        {
            InstanceServer.Communication.ConnectionEstablished += Communication_ConnectionEstablished;

            BrokerManager.NewBroker += NewBroker;
            BrokerManager.BrokerRemoved += BrokerRemoved;
            BrokerManager.BrokerUpdated += BrokerUpdated;

            ASP_Logging.LogServerDebug("Provide Brokers started.");

            Reload();
        }

        public void Stop()
        {
            InstanceServer.Communication.ConnectionEstablished -= Communication_ConnectionEstablished;

            BrokerManager.NewBroker -= NewBroker;
            BrokerManager.BrokerRemoved -= BrokerRemoved;
            BrokerManager.BrokerUpdated -= BrokerUpdated;

            ASP_Logging.LogServerInfo("Provide Brokers stopped.");
        }

        public void Reload()
        {
            // Each broker is sent separately; a failed send is logged and the loop goes on with
            // the next broker.
            foreach (IExternalBroker broker in BrokerManager.Brokers)
            {
                sendBrokerDescription(broker.BrokerGuid, broker);
            }
        }

        protected void OnProviderError(ProviderErrorEventArgs e)
        {
            ProviderError?.Invoke(this, e);
        }

        private void NewBroker(object sender, NewBrokerEventArgs e)
        {
            sendBrokerDescription(e.BrokerSettings.BrokerGuid, e.BrokerSettings);
        }

        private void BrokerRemoved(object sender, BrokerRemovedEventArgs e)
        {
            // No settings are passed, so a null description goes out, which marks the Guid as
            // removed.
            sendBrokerDescription(e.BrokerGuid);
        }

        private void BrokerUpdated(object sender, BrokerUpdatedEventArgs e)
        {
            sendBrokerDescription(e.BrokerSettings.BrokerGuid, e.BrokerSettings);
        }

        /// <summary>
        /// Send the broker description to the network
        /// </summary> 
        private void sendBrokerDescription(Guid brokerGuid, IExternalBroker? brokerSettings = null)
        {
            // desc stays null only when no settings are given, which is the removal case.
            AlySPBroker_Desc? desc = null;
            if (brokerSettings != null)
            {
                // The description is built from the connection settings (host, port, certificate
                // use), the MQTT alias and the reachable topics.
                desc = new AlySPBroker_Desc(brokerSettings.BrokerGuid,
                                          brokerSettings.ConnSettings.Broker,
                                          brokerSettings.ConnSettings.BrokerPort,
                                          brokerSettings.MqttBrokerSettings.Alias,
                                          brokerSettings.ConnSettings.WithCertificates, brokerSettings.ReachableTopics);
            }

            // Zero means success. Any other code is only logged, and is not raised through
            // ProviderError.
            int result = InstanceServer.SendBrokerDescription(brokerGuid, desc);
            if (result != 0)
            {
                ASP_Logging.LogServerError("Provide Brokers: Error sending Broker Description. Error Code: " + result.ToString());
            }
        }

        private void Communication_ConnectionEstablished(object? sender, EventArgs e)
        {
            ASP_Logging.LogServerDebug("Provide Brokers: Connection Established");
            // Republishing on every new connection lets peers that connect later receive the full
            // broker list.
            Reload();
        }

        /// <summary>
        /// Dispose does not detach handlers; only Stop does.
        /// </summary>
        public void Dispose()
        {

        }
    }
}
