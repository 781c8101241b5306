/*
 * Sends the list of active historical streams to the instance server. The full list goes out when
 * the service starts and again each time the communication layer reports an established
 * connection. After that, each update description from the stream manager is forwarded as it
 * arrives. Start attaches the connection handler before the first Reload and the update handler
 * after it, and Stop detaches both. Exceptions in Reload and in the update handler are caught and
 * logged rather than passed on. A nonzero send result is only logged.
 */
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Server.Services.Helper;
using TwinCAT.Analytics.StorageProvider.Services;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;
using System;
using System.Linq;

namespace TwinCAT.Analytics.StorageProvider.Server.Services.Provider
{
    internal class ProvideActiveHistoricalStreams : IProviderService
    {
        internal ProvideActiveHistoricalStreams(ITcAlyStorageProviderInstanceServer instanceServer, IHistoricalStreamMan activeHistoricalStreamsMan)
        {
            InstanceServer = instanceServer;
            ActiveHistoricalStreamsMan = activeHistoricalStreamsMan;
        }

        private ITcAlyStorageProviderInstanceServer InstanceServer { get; }
        private IHistoricalStreamMan ActiveHistoricalStreamsMan { get; }

        public event EventHandler<ProviderErrorEventArgs> ProviderError;

        public void Start()
        {
            // Attached before the first Reload so that every later established connection causes
            // the full list to be sent again.
            InstanceServer.Communication.ConnectionEstablished += Communication_ConnectionEstablished;

            ASP_Logging.LogServerDebug("Active Historical Streams: Start providing active historical streams");
            Reload();
            // From here on, each update event's description is forwarded unchanged by
            // ActiveHistoricalStreams_Received.
            ActiveHistoricalStreamsMan.ActiveHistoricalStreamsUpdated += ActiveHistoricalStreams_Received;
        }

        public void Stop()
        {
            InstanceServer.Communication.ConnectionEstablished -= Communication_ConnectionEstablished;
            ActiveHistoricalStreamsMan.ActiveHistoricalStreamsUpdated -= ActiveHistoricalStreams_Received;
            ASP_Logging.LogServerInfo("Provide active historical Streams stopped");
        }

        /// <summary>
        /// Builds a new description from the manager's current items and sends it. Any exception,
        /// including one thrown while enumerating Items, is logged with its stack trace and
        /// swallowed, so callers such as the connection handler never see it.
        /// </summary>
        public void Reload()
        {
            try
            {
                TcIoTAlySPActiveHistStreams_Desc activeHistDesc = new TcIoTAlySPActiveHistStreams_Desc(false);
                // ToList copies the sequence into a new list, so the description does not follow
                // later changes to the manager's collection.
                activeHistDesc.ActiveHistStreams = ActiveHistoricalStreamsMan.Items.ToList();
                sendActiveHistStreamsDescription(activeHistDesc);
            }
            catch (System.Exception e)
            {
                ASP_Logging.LogServerError("Active Historical Streams: " + e.Message, e.StackTrace);
            }
        }


        /// <summary>
        /// Copies the delegate into a local first, so a handler removed on another thread between
        /// the null check and the call cannot cause a null reference.
        /// </summary>
        protected void OnProviderError(ProviderErrorEventArgs e)
        {
            EventHandler<ProviderErrorEventArgs> handler = ProviderError;
            handler?.Invoke(this, e);
        }


        /// <summary>
        /// Failures here are logged as warnings, while Reload logs them as errors.
        /// </summary>
        private void ActiveHistoricalStreams_Received(object sender, ActiveHistoricalStreamsUpdateEventArgs e)
        {
            try
            {
                sendActiveHistStreamsDescription(e.ActiveHistoricalStreamsDesc);
            }
            catch (System.Exception ex)
            {
                ASP_Logging.LogServerWarning($"Error Providing Recordings, while receiving new RecordDataDesc: {ex.Message}");
            }
        }

        /// <summary>
        /// Treats any nonzero return from the instance server as a failure, which is logged only;
        /// nothing is retried and no exception is thrown.
        /// </summary>
        private void sendActiveHistStreamsDescription(TcIoTAlySPActiveHistStreams_Desc desc)
        {
            int errorCode = InstanceServer.SendActiveHistoricalStreamsDescription(desc);
            if (errorCode != 0)
            {
                ASP_Logging.LogServerError($"Provide Active Historical Streams: Send Active Hist Streams Description. Error Code: {errorCode}");
            }
        }
        /// <summary>
        /// Each established connection triggers a Reload, so the current list is sent again after
        /// every (re)connection.
        /// </summary>
        private void Communication_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogServerDebug("Provide Active Historical Streams: Connection Established");
            Reload();
        }

        /// <summary>
        /// Holds no resources; event handlers are detached only by Stop.
        /// </summary>
        public void Dispose()
        {

        }
    }
}
