/*
 * Publishes storage descriptions to the instance server, keyed by the storage Guid as a string,
 * and raises StorageDescriptionChanged after each publish. Start attaches to connection and
 * storage handler events, then Reload sends every available slave description. New, updated,
 * removed and state-changed storages are then forwarded one at a time. A removal is sent as a null
 * description with the removed storage's Guid. Stop detaches all handlers, with only the
 * connection handler guarded against a null Communication. A nonzero send result is logged and
 * does not stop the change event from firing.
 */
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Server.Services.Helper;
using TwinCAT.Analytics.StorageProvider.Services;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;
using TwinCAT.Analytics.StorageProvider.StorageSlave;
using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;
using System;

namespace TwinCAT.Analytics.StorageProvider.Server.Services.Provider
{
    internal class ProvideStoragesService : IProviderService
    {
        internal ProvideStoragesService(ITcAlyStorageProviderInstanceServer instanceServer, IStorageHandle storageHandler)
        {
            InstanceServer = instanceServer;
            StorageHandler = storageHandler;
        }

        /// <summary>
        /// Raised after every send path, including Init, even if the send returned an error code or
        /// no storages were available.
        /// </summary>
        public event EventHandler StorageDescriptionChanged;
        public ITcAlyStorageProviderInstanceServer InstanceServer { get; }
        public IStorageHandle StorageHandler { get; }

        public event EventHandler<ProviderErrorEventArgs> ProviderError;

        public void Reload()
        {
            Init();
        }

        public void Start()
        {
            InstanceServer.Communication.ConnectionEstablished += Communication_ConnectionEstablished;
            StorageHandler.NewStorage += NewStorage;
            StorageHandler.StorageUpdated += UpdatedStorage;
            StorageHandler.StorageRemoved += StorageRemoved;
            StorageHandler.SlaveStateChanged += SlaveStateChanged;
            StorageHandler.FatalErrorOccured += FatalErrorOccured;

            ASP_Logging.LogServerDebug("Provide Storage Descriptions started.");
            // Runs after all subscriptions, so the initial full send and the later per-storage
            // events are handled by the same send path.
            Reload();
        }
        public void Stop()
        {
            // Communication can be null by the time Stop runs; the storage handler events are
            // detached without a check.
            if (InstanceServer.Communication != null)
            {
                InstanceServer.Communication.ConnectionEstablished -= Communication_ConnectionEstablished;
            }
            StorageHandler.NewStorage -= NewStorage;
            StorageHandler.StorageUpdated -= UpdatedStorage;
            StorageHandler.StorageRemoved -= StorageRemoved;
            StorageHandler.SlaveStateChanged -= SlaveStateChanged;
            StorageHandler.FatalErrorOccured -= FatalErrorOccured;


            ASP_Logging.LogServerInfo("Provide Storage Descriptions stopped.");
        }
        /// <summary>
        /// Uses e.StorageDesc without a type check, unlike UpdatedStorage and SlaveStateChanged.
        /// Its Guid string is both the send key and part of the log line.
        /// </summary>
        public void NewStorage(object sender, NewStorageEventArgs e)
        {
            ASP_Logging.LogServerInfo($"New Storage available: {e.StorageDesc.Info.Storage.StorageName} ({e.StorageDesc.Info.Storage.StorageGUID})");
            sendStorageDescription(e.StorageDesc, e.StorageDesc.Info.Storage.StorageGUID.ToString());

            OnStorageDescriptionChanged();
        }
        public void UpdatedStorage(object sender, UpdatedStorageEventArgs e)
        {
            // Only AlySPStorageSlave_Desc descriptions are forwarded; any other type is ignored
            // and no change event is raised.
            if (e.StorageDesc is AlySPStorageSlave_Desc storageDesc)
            {
                sendStorageDescription(storageDesc, storageDesc.Info.Storage.StorageGUID.ToString());
                OnStorageDescriptionChanged();
            }
        }

        public void StorageRemoved(object sender, StorageRemovedEventArgs e)
        {
            ASP_Logging.LogServerInfo($"Storage removed: {e.StorageInfo.StorageName} ({e.StorageInfo.StorageGUID})");
            // A null description with the removed storage's Guid tells the server to drop that
            // entry.
            sendStorageDescription(null, e.StorageInfo.StorageGUID.ToString());

            OnStorageDescriptionChanged();
        }
        public void SlaveStateChanged(object sender, SlaveStateChangedEventArgs e)
        {
            // Same filter as UpdatedStorage: a state change is forwarded only when the description
            // is an AlySPStorageSlave_Desc.
            if (e.Description is AlySPStorageSlave_Desc storageDesc)
            {
                sendStorageDescription(storageDesc, storageDesc.Info.Storage.StorageGUID.ToString());
                OnStorageDescriptionChanged();
            }
        }

        /// <summary>
        /// Subscribed in Start, but fatal errors are neither forwarded nor raised as ProviderError.
        /// </summary>
        public void FatalErrorOccured(object sender, FatalErrorEventArgs e)
        {
        }
        /// <summary>
        /// Sends each available slave description, then raises the change event once. Example:
        /// three available storages give three sends and one StorageDescriptionChanged.
        /// </summary>
        private void Init()
        {
            foreach (AlySPStorageSlave_Desc storageDesc in StorageHandler.AvailableSlaveDescs)
            {
                sendStorageDescription(storageDesc, storageDesc.Info.Storage.StorageGUID.ToString());
            }
            OnStorageDescriptionChanged();
        }

        private void OnStorageDescriptionChanged()
        {
            // The null-conditional operator reads the delegate once, so a concurrent unsubscribe
            // cannot cause a null reference.
            StorageDescriptionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A nonzero result is logged together with the Guid and otherwise ignored; callers still
        /// raise the change event.
        /// </summary>
        private void sendStorageDescription(AlySPStorageSlave_Desc storageDesc, string storageGuid)
        {
            int errorCode = InstanceServer.SendStorageDescription(storageDesc, storageGuid);
            if (errorCode != 0)
            {
                ASP_Logging.LogServerError($"Provide Storages: Error sending Storage Instance Description ({storageGuid}). Error Code: {errorCode}");
            }
        }
        /// <summary>
        /// Each established connection triggers a full resend of all available storage descriptions
        /// through Reload.
        /// </summary>
        private void Communication_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogServerDebug("Provide Storages: Connection Established");
            Reload();
        }

        /// <summary>
        /// Copies the delegate into a local before invoking it, so a concurrent unsubscribe cannot
        /// cause a null reference.
        /// </summary>
        protected void OnProviderError(ProviderErrorEventArgs e)
        {
            EventHandler<ProviderErrorEventArgs> handler = ProviderError;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// Holds no resources; event handlers are detached only by Stop.
        /// </summary>
        public void Dispose()
        {

        }
    }
}
