/*
 * Publishes the list of all recordings as a service description on the IoT communication channel.
 * Each send goes through SendRecordDataDesc. Three things trigger one: Start calls Reload, a
 * re-established connection calls Reload, and RecordDataMan raises NewRecordDataDesc. Concurrent
 * senders are merged so that only one thread sends at a time, and the most recent description is
 * the last one sent.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Communication;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Server.Services.Helper;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class ProvideRecordingsService : IProviderService, IDisposable
    {
        #region Properties

        private ITcAlyStorageProviderInstanceServer InstanceServer { get; }
        private IRecordDataMan RecordDataMan;
        /// <summary>
        /// Holds the newest description waiting to be sent. It is non-null only while some thread
        /// is inside the send loop, so it also works as the flag that tells other callers a loop is
        /// already running.
        /// </summary>
        private volatile TcIoTAlySPRecordData_Desc _pendingDesc;
        /// <summary>
        /// Guards every read and write of _pendingDesc, so that the handover between callers and
        /// the active send loop happens as one step.
        /// </summary>
        private readonly object _sendLock = new object();


        #endregion Properties

        #region Events

        public event EventHandler<ProviderErrorEventArgs> ProviderError;

        #endregion Events

        #region C'tor

        /// <summary>
        /// Wraps the given server in a new instance server of its own. That server reuses the
        /// client factory, communication and provider GUID, and gets its topic normalized to end in
        /// exactly one slash. For example, "a/b//" and "a/b" both become "a/b/".
        /// </summary>
        internal ProvideRecordingsService(ITcAlyStorageProviderInstanceServer instanceServer, IRecordDataMan recordDataMan)
        {

            // setup communication
            InstanceServer = new TcAlyStorageProviderInstanceServer(instanceServer.ClientFactory)
            {
                MainTopic = instanceServer.MainTopic.TrimEnd('/') + '/',
                ProviderGuid = instanceServer.ProviderGuid,
                Flags = IotClientFlags.NextCycle
            };

            InstanceServer.Init(instanceServer.Communication, nameof(ProvideRecordingsService));

            // get the RecordDataMan
            RecordDataMan = recordDataMan;

        }

        #endregion C'tor

        /// <summary>
        /// Start ProvideRecordingsService
        /// </summary>
        public void Start()
        {
            // The handlers and the record subscription are attached only when already connected.
            // Otherwise Start only logs the error, and a later Start call is needed.
            if (InstanceServer.Connected)
            {
                // add event handler
                InstanceServer.Communication.ConnectionEstablished += Communication_ConnectionEstablished;
                InstanceServer.Communication.ConnectionClosed += Communication_ConnectionClosed;
                ASP_Logging.LogServerDebug("Provide Recordings started.", "");
                // Reload cyclic values and service description commands
                Reload();

                // Subscribing after the initial Reload means new descriptions from RecordDataMan
                // start flowing only once the full list has been queued for sending.
                RecordDataMan.NewRecordDataDesc += NewRecordDataDescReceived;
            }
            else
            {
                ASP_Logging.LogServerError("Cannot start Recording-Provider, Client could not be connected.", "");
            }
        }

        /// <summary>
        /// Stop ProvideRecordingsService
        /// </summary>
        public void Stop()
        {
            // Removing a handler that was never added has no effect on a C# event, so Stop can run
            // after a Start that failed to connect.
            if (InstanceServer.Communication != null)
            {
                InstanceServer.Communication.ConnectionEstablished -= Communication_ConnectionEstablished;
                InstanceServer.Communication.ConnectionClosed -= Communication_ConnectionClosed;
            }

            RecordDataMan.NewRecordDataDesc -= NewRecordDataDescReceived;

            ASP_Logging.LogServerInfo("Provide Recordings stopped.");
        }

        /// <summary>
        /// Create all service description commands again and send them when connected
        /// </summary>
        public void Reload()
        {

            try
            {
                TcIoTAlySPRecordData_Desc newDesc = new TcIoTAlySPRecordData_Desc(false);
                // Builds a fresh description holding every current recording, so a reconnect
                // republishes the complete state rather than only changes.
                newDesc.Recordings = RecordDataMan.GetAllRecordData();
                // The description is not disposed here, because a concurrent send loop may
                // pick it up and send it after this call returns.
                SendRecordDataDesc(newDesc);
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError("Provide Recordings: " + ex.Message, ex.StackTrace);
            }
        }

        private void NewRecordDataDescReceived(object sender, NewRecordDataDescEventArgs e)
        {
            try
            {
                // Exceptions are caught here so that they do not propagate back into the event
                // source.
                SendRecordDataDesc(e.RecordDataDesc);
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerWarning("Provide Recordings: Error while receiving new RecordDataDesc: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends are coalesced. The first caller sets _pendingDesc and becomes the sender, while
        /// later callers only replace it and return. When the client is not connected, the
        /// description is dropped, and only a later trigger sends again.
        /// </summary>
        private void SendRecordDataDesc(TcIoTAlySPRecordData_Desc desc)
        {
            if (!InstanceServer.Connected)
            {
                ASP_Logging.LogServerDebug("Provide Recordings: Cannot send RecordData Description, because the Client is not connected.", "");
                return;
            }

            lock (_sendLock)
            {
                // Another thread is already sending. Replacing the pending value makes that
                // thread's loop send this newer description next, and an intermediate value may
                // never be sent.
                if (_pendingDesc != null)
                {
                    _pendingDesc = desc;
                    return;
                }
                _pendingDesc = desc;
            }

            // The lock is not held while sending, so other callers are never blocked by network
            // I/O.
            while (true)
            {
                TcIoTAlySPRecordData_Desc toSend;
                lock (_sendLock)
                {
                    toSend = _pendingDesc;
                }

                int result = 0;
                try
                {
                    result = InstanceServer.SendRecordDataServiceDescription(toSend);
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError("Provide Recordings: Send recording description error: " + ex.Message, ex.StackTrace);
                    result = -1;
                }

                // A failed send is only logged and is not repeated by this loop. The next trigger
                // sends again.
                if (result != 0)
                {
                    // sending was not successful
                    ASP_Logging.LogServerError("Provide Recordings: Send recording description failed. Error Code: " + result.ToString(), "");
                }


                lock (_sendLock)
                {
                    // This compares references, not contents. If A sends d1 and meanwhile B stores
                    // d2, then d2 is not the same reference as d1, so the loop sends d2. It ends
                    // once the pending value is the one just sent.
                    if (ReferenceEquals(_pendingDesc, toSend))
                    {
                        _pendingDesc = null;
                        break;
                    }
                }
            }
        }

        #region Events

        private void Communication_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogServerDebug("Provide Recordings: Connection Established", "");

            // Republishes the full description after every reconnect.
            Reload();
        }

        private void Communication_ConnectionClosed(object sender, EventArgs eventArgs)
        {
            ASP_Logging.LogServerWarning("Provide Recordings: Client closed.");
        }

        protected void OnProviderError(ProviderErrorEventArgs e)
        {
            ProviderError?.Invoke(this, e);
        }

        #endregion Events

        public void Dispose()
        {
            
        }
    }
}
