/*
 * Reconnects the internal communication of the main storage handle and of storage slaves on
 * request. With no GUIDs in the command, it reconnects the main channel and then all slaves.
 * Otherwise it walks the listed GUIDs in order, one awaited reconnect at a time. The cancellation
 * token given at construction is shared by every call; it both stops the loop and is passed to
 * each reconnect.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.StorageHandler;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class ReconnectInternalCommService : IFunctionService
    {
        /// <summary>
        /// A null storage handle fails here with ArgumentNullException instead of at the first
        /// Execute.
        /// </summary>
        internal ReconnectInternalCommService(StorageHandle storageHandle, System.Threading.CancellationToken cancellationToken)
        {
            StorageHandle = storageHandle ?? throw new ArgumentNullException(nameof(storageHandle));
            CancellationToken = cancellationToken;
        }

        private StorageHandle StorageHandle { get; }
        private System.Threading.CancellationToken CancellationToken { get; }

        public System.Threading.Tasks.Task Execute(byte[] data)
        {
            return System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    using TcIoTAlySPReconnectInternalComm_Cmd cmd = new TcIoTAlySPReconnectInternalComm_Cmd(data);

                    // Empty payload -> default: reconnect main + all slaves
                    if (cmd.StorageGuids == null || cmd.StorageGuids.Count == 0)
                    {
                        ASP_Logging.LogServerInfo("ReconnectInternalComm: Reconnecting main InternalCommunication and all storages.");
                        // The main channel is reconnected and awaited before the slave reconnects
                        // start.
                        await StorageHandle.ReconnectInternalComm(CancellationToken);
                        await StorageHandle.ReconnectAllInternalCommSlaves(CancellationToken);
                        return;
                    }

                    foreach (Guid guid in cmd.StorageGuids)
                    {
                        // Cancellation is checked only between entries; the remaining GUIDs are
                        // skipped without a log entry.
                        if (CancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        // Guid.Empty selects the main channel and any other value one slave; a
                        // duplicated GUID, such as [g, g], reconnects g twice.
                        if (guid == Guid.Empty)
                        {
                            ASP_Logging.LogServerInfo("ReconnectInternalComm: Reconnecting main InternalCommunication.");
                            await StorageHandle.ReconnectInternalComm(CancellationToken);
                        }
                        else
                        {
                            ASP_Logging.LogServerInfo($"ReconnectInternalComm: Reconnecting storage {guid}.");
                            await StorageHandle.ReconnectInternalCommSlave(guid, CancellationToken);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError($"ReconnectInternalComm Execute: {ex.Message}", ex.StackTrace);
                }
            });
        }
    }
}
