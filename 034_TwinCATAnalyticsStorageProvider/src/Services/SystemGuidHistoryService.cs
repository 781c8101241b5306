/*
 * Answers a system-Guid history request. The command is parsed, every stored target-info entry for
 * that Guid is read from the storage handle, and each entry is copied field by field into a
 * SystemGuidHistoryEntry. The serialized description's raw bytes are then sent to the command's
 * result topic. The work runs on a worker task, and failures are logged, not rethrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.IoT.Definition;
using TwinCAT.Analytics.StorageProvider.StorageHandler;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class SystemGuidHistoryService : IFunctionService
    {
        internal SystemGuidHistoryService(ITcAlyStorageProviderInstanceServer instanceServer, StorageHandle storageHandle)
        {
            InstanceServer = instanceServer;
            StorageHandle = storageHandle;


        }

        public ITcAlyStorageProviderInstanceServer InstanceServer { get; }
        private StorageHandle StorageHandle { get; }

        public Task Execute(byte[] data)
        {
            return Task.Run(() =>
            {
                // A bad payload, storage failure or send failure all end in the catch, and no
                // reply is sent then.
                try
                {

                    TcIoTAlySPGetSystemGuidHistory_Cmd cmd = new TcIoTAlySPGetSystemGuidHistory_Cmd(data);
                    // An empty history still produces a reply, with an empty Entries list.
                    ASP_Logging.LogServerDebug("Received GetSystemGuidHistory request for SystemGuid: " + cmd.SystemGuid);
                   

                    // Get all entries for the given SystemGuid
                    var entries =StorageHandle.GetTargetInfoHistory(cmd.SystemGuid);
                    

                    // Prepare the response description
                    var responseDesc = new TcIoTAlySPSystemGuidHistory_Desc()
                    {
                        SystemGuid = cmd.SystemGuid,
                        Entries = entries.Select(h => new SystemGuidHistoryEntry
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

                    // Send the response to the requested topic
                    InstanceServer.SendData(cmd.ResultTopic, responseDesc.RawData);
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError("GetSystemGuidHistory - Execute: " + ex.Message, ex.StackTrace);
                }
            });
        }
    }
}
