/*
 * Keeps the instance server informed about the auto start recordings held by an
 * AutoStartRecordingHandler. Start subscribes to the handler's add, change and delete events and
 * to the communication's ConnectionEstablished event, then pushes every current recording once.
 * Each event sends one description keyed by the recording's GUID and its storage GUID, with null
 * sent for a deletion. A new connection triggers a full resend through Reload. Send failures are
 * reported only as a logged return code.
 */
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Server.Services.Helper;
using TwinCAT.Analytics.StorageProvider.Services;
using TwinCAT.Analytics.StorageProvider.StorageHandler.Helper;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Provider
{
    internal class ProvideAutoStartRecordings : IProviderService, IDisposable
    {
        public ProvideAutoStartRecordings(ITcAlyStorageProviderInstanceServer instanceServer,
            AutoStartRecordingHandler autoStartHandler)
        {
            InstanceServer = instanceServer;
            AutoStartHandler = autoStartHandler;
        }

        private AutoStartRecordingHandler AutoStartHandler { get; }

        /// <summary>
        ///     Instance server used to send the auto start recording descriptions.
        /// </summary>
        private ITcAlyStorageProviderInstanceServer InstanceServer { get; }

        /// <summary>
        ///     Occurs when an error in service appears.
        /// </summary>
        public event EventHandler<ProviderErrorEventArgs> ProviderError;

        /// <summary>
        ///     Starts the service.
        /// </summary>
        public void Start()
        {
            // Handlers are attached before Reload, so changes made during the initial send are
            // also forwarded.
            InstanceServer.Communication.ConnectionEstablished += Communication_ConnectionEstablished;
            AutoStartHandler.NewAutoStartRecording += NewAutoStartRecording;
            AutoStartHandler.DeletedAutoStartRecording += DeletedAutoStartRecording;
            AutoStartHandler.ChangedAutoStartRecording += ChangedAutoStartRecording;
            ASP_Logging.LogServerDebug("Provide Autostarts: Providing of AutoStart Recordings started.");

            Reload();
        }

        /// <summary>
        ///     Stops the service.
        /// </summary>
        public void Stop()
        {
            AutoStartHandler.NewAutoStartRecording -= NewAutoStartRecording;
            AutoStartHandler.DeletedAutoStartRecording -= DeletedAutoStartRecording;
            AutoStartHandler.ChangedAutoStartRecording -= ChangedAutoStartRecording;
        }

        public void Reload()
        {
            // Each entry is sent with its key as the auto start GUID and the storage GUID from its
            // command. An empty collection sends nothing.
            foreach (var kv in AutoStartHandler.AutoStartRecordings)
            {
                sendAutoStartRecordingsDesc(kv.Key, kv.Value.Cmd.Storage, kv.Value);
            }
        }

        /// <summary>
        ///     Handles the provider error.
        /// </summary>
        /// <param name="e">The <see cref="ProviderErrorEventArgs" /> instance containing the event data.</param>
        protected void OnProviderError(ProviderErrorEventArgs e)
        {
            ProviderError?.Invoke(this, e);
        }


        /// <summary>
        ///     Sends the description of a newly added auto start recording.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event data holding the auto start recording.</param>
        private void NewAutoStartRecording(object sender, AutoStartRecordingEventArgs e)
        {
            sendAutoStartRecordingsDesc(e.AutoStartRec.AutoStartGuid, e.AutoStartRec.Cmd.Storage, e.AutoStartRec);
        }

        private void DeletedAutoStartRecording(object sender, AutoStartRecordingEventArgs e)
        {
            // A deletion is passed as a null description for the same auto start and storage
            // GUIDs.
            sendAutoStartRecordingsDesc(e.AutoStartRec.AutoStartGuid, e.AutoStartRec.Cmd.Storage, null);
        }

        private void ChangedAutoStartRecording(object sender, AutoStartRecordingEventArgs e)
        {
            // A change resends the full updated description, exactly as an addition does.
            sendAutoStartRecordingsDesc(e.AutoStartRec.AutoStartGuid, e.AutoStartRec.Cmd.Storage, e.AutoStartRec);
        }

        private void sendAutoStartRecordingsDesc(Guid autoStartGuid, Guid storageGuid, TcIoTAlySPAutoStartRecording_Desc autoStartRecording)
        {
            // A return code of 0 means success. Any other value is only logged, with no retry and
            // no ProviderError raised.
            var rv = InstanceServer.SendAutoStartDescription(storageGuid, autoStartGuid, autoStartRecording);

            if (rv != 0)
            {
                ASP_Logging.LogServerError("Provide Autostarts: Error sending AutoStart Recording Description. Error Code: " + rv);
            }
        }

        private void Communication_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogServerDebug("Provide Autostarts: Connection Established");
            // After each new connection, the server is sent the full current set of recordings,
            // not just changes made from then on.
            Reload();
        }

        public void Dispose()
        {
        }
    }
}
