/*
 * Deletes selected entries from a system guid's target-info history on a background task, then
 * replies on the command's result topic with the history that remains. Entries reported as
 * protected, the most recent one, only cause a warning here. The full requested id list is still
 * passed to DeleteTargetInfoEntries. The reply is built from a fresh read after the delete, so it
 * reflects the final stored state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.StorageHandler;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class DeleteSystemGuidHistoryService : IFunctionService
    {
        internal DeleteSystemGuidHistoryService(ITcAlyStorageProviderInstanceServer instanceServer, StorageHandle storageHandle)
        {
            InstanceServer = instanceServer;
            StorageHandle = storageHandle;
        }

        public ITcAlyStorageProviderInstanceServer InstanceServer { get; }

        StorageHandle StorageHandle { get; }

        public Task Execute(byte[] data)
        {
            return Task.Run(() =>
            {
                try
                {
                    var cmdMsg = new TcIoTAlySPDeleteSystemGuidHistory_Cmd(data);
                    ASP_Logging.LogServerDebug($"Received DeleteSystemGuidHistory request for SystemGuid: {cmdMsg.SystemGuid}, EntryIDs: [{string.Join(", ", cmdMsg.EntryIDs)}]");

                    // This lookup serves only the warning; it does not filter the ids passed to
                    // the delete below.
                    var protectedIDs = StorageHandle.GetProtectedTargetInfoEntryIDs(cmdMsg.SystemGuid, cmdMsg.EntryIDs);
                    if (protectedIDs.Count > 0)
                        ASP_Logging.LogServerWarning($"DeleteSystemGuidHistory: Skipping deletion of most recent entry (ID(s): {string.Join(", ", protectedIDs)}) for SystemGuid: {cmdMsg.SystemGuid}. The most recent entry cannot be deleted.");

                    StorageHandle.DeleteTargetInfoEntries(cmdMsg.SystemGuid, cmdMsg.EntryIDs);

                    // History is re-read after deleting, so the reply includes any protected
                    // entries that were kept.
                    var history = StorageHandle.GetTargetInfoHistory(cmdMsg.SystemGuid);
                    // Each stored history row is copied field by field into a reply entry.
                    var weGuidHistory = new TcIoTAlySPSystemGuidHistory_Desc()
                    {
                        SystemGuid = cmdMsg.SystemGuid,
                        Entries = history.Select(h => new SystemGuidHistoryEntry()
                        {
                            ID = h.ID,
                            SystemGuid = h.SystemGuid,
                            SystemAlias = h.SystemAlias,
                            Address = h.Address,
                            Latitude = h.Latitude,
                            Longitude = h.Longitude,
                            Timestamp = h.Timestamp,
                            DeviceProperties = h.DeviceProperties
                        }).ToList()
                    };

                    // If any earlier step throws, no reply is sent; the error is only logged.
                    InstanceServer.SendData(cmdMsg.ResultTopic, weGuidHistory.RawData);
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError("DeleteSystemGuidHistory - Execute: " + ex.Message, ex.StackTrace);
                }
            });
        }
    }
}
