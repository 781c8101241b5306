/*
 * Forwards cleanup descriptions from the storage handler to the instance server. Start subscribes
 * to newly received descriptions and to connection establishment, then pushes a full snapshot, so
 * clients get the current set both at start and after each reconnect. Stop detaches both handlers
 * and Dispose does nothing, so Stop is the only call that unsubscribes.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Server.Services.Helper;
using TwinCAT.Analytics.StorageProvider.Services;
using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;

namespace TwinCAT.Analytics.StorageProvider.Server.Services.Provider
{
    /// <summary>
    /// Publishes the cleanup descriptions of the storages' cleanup processes, one per storage and
    /// cleanup key; a null description removes it on the clients.
    /// </summary>
    internal class ProvideCleanupDescService : IProviderService
    {
        internal ProvideCleanupDescService(ITcAlyStorageProviderInstanceServer instanceServer, IStorageHandle storageHandler)
        {
            InstanceServer = instanceServer;
            StorageHandler = storageHandler;
        }

        private ITcAlyStorageProviderInstanceServer InstanceServer { get; }
        private IStorageHandle StorageHandler { get; }

        public event EventHandler<ProviderErrorEventArgs> ProviderError;

        public void Start()
        {
            InstanceServer.Communication.ConnectionEstablished += Communication_ConnectionEstablished;
            StorageHandler.CleanupDescReceived += CleanupDescReceived;
            // Reload runs after both subscriptions, so a description that arrives while the
            // snapshot is being sent still goes out. Such a description may then be sent twice
            // under the same storage and cleanup key.
            Reload();
        }

        public void Stop()
        {
            InstanceServer.Communication.ConnectionEstablished -= Communication_ConnectionEstablished;
            StorageHandler.CleanupDescReceived -= CleanupDescReceived;
        }

        /// <summary>Resends the descriptions of every running storage's cleanup process.</summary>
        public void Reload()
        {
            foreach (var storage in StorageHandler.AvailableSlaveDescs)
            {
                Guid storageGuid = storage.Info.Storage.StorageGUID;
                // GetCleanupChannel returns null for a storage that is not online or has no
                // cleanup channel, so the snapshot skips such storages.
                var channel = StorageHandler.GetCleanupChannel(storageGuid);
                if (channel == null)
                    continue;
                foreach (var desc in channel.Descriptions)
                    Send(storageGuid, desc.CleanupKey, desc);
            }
        }

        private void CleanupDescReceived(object sender, CleanupDescReceivedEventArgs e) => Send(e.StorageGuid, e.CleanupKey, e.Desc);

        private void Send(Guid storageGuid, Guid cleanupKey, Payload.Desc.TcIoTAlySPCleanup_Desc desc)
        {
            // A nonzero result is only logged. It is neither raised through ProviderError nor
            // retried, so the description goes out again only on the next Reload, for example
            // after the next established connection.
            int result = InstanceServer.SendCleanupDescription(storageGuid, cleanupKey, desc);
            if (result != 0)
                ASP_Logging.LogServerError($"Provide Cleanup Descriptions: Error sending cleanup description [{cleanupKey}]. Error Code: {result}");
        }

        private void Communication_ConnectionEstablished(object sender, EventArgs e) => Reload();

        public void Dispose()
        {
        }
    }
}
