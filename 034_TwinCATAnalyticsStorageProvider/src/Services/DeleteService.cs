/*
 * Decodes a delete command on a background task and forwards it to the storage handler. Storage
 * deletes one historical recording, identified by topic, layout, system id, alias, storage guid
 * and recording id. Record deletes the listed record ids.
 */
using System;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class DeleteService : IFunctionService
    {
        internal DeleteService(IStorageHandle storageHandler, bool crypted = false)
        {
            StorageHandler = storageHandler;
            Crypted = crypted;

        }
        IStorageHandle StorageHandler {  get; }

        bool Crypted { get; set; }
        public Task Execute(byte[] data)
        {
            return Task.Run(() =>
            {
                try
                {
                    // The command is disposed once the switch completes or throws.
                    using (var cmdMsg = new TcIoTAlySPDeleteStorage_Cmd(data))
                    {
                        // Delete types other than Storage and Record fall through without any
                        // action or log entry.
                        switch (cmdMsg.DeleteType)
                        {
                            case DeleteCmdType.Storage:
                                {
                                    // All six identifying fields are passed through unchanged;
                                    // matching them to stored data is left to the storage handler.
                                    StorageHandler.DeleteHistoricalRecording(
                                        cmdMsg.Topic,
                                        cmdMsg.Layout,
                                        cmdMsg.SystemID,
                                        cmdMsg.Alias,
                                        cmdMsg.StorageGuid,
                                        cmdMsg.RecordingID);
                                    break;
                                }
                            case DeleteCmdType.Record:
                                {
                                    StorageHandler.DeleteRecords(cmdMsg.RecordIDs);
                                    break;
                                }
                        }
                        
                    }
                }
                catch(Exception ex)
                {
                    // Failures are only logged, so the returned task completes normally even when
                    // nothing was deleted.
                    ASP_Logging.LogServerError("Delete Service: " + ex.Message, ex.StackTrace);
                }
            });
        }
    }
}
