/*
 * Applies historical properties from a command to the store. When a recording id is set, they go
 * to that recording, including symbol properties; otherwise, when a record id is set, they go to
 * that record. The work runs on a pool task and errors are only logged.
 */
using System;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Function
{
    internal class SetHistoricalPropertiesService
    {
        internal SetHistoricalPropertiesService(TwinCAT.Analytics.StorageProvider.Storage.DataStore store)
        {
            this.Storage = store;
        }

        private TwinCAT.Analytics.StorageProvider.Storage.DataStore Storage { get; set; }

        public System.Threading.Tasks.Task Execute(TcIoTAlySPSetHistoricalProperties_Cmd cmd)
        {
            return Task.Run(() =>
            {
                try
                {
                    // RecordingID takes precedence: if both ids are non-zero, only the recording
                    // is updated and RecordID is ignored.
                    if (cmd.RecordingID != 0)
                    {
                        var info = this.Storage.GetRecording(cmd.RecordingID);
                        this.Storage.SetHistoricalPropertiesOfRecording(info, cmd.Properties, cmd.SymbolProperties, cmd.CmdType);
                    }
                    else if (cmd.RecordID != 0) 
                    {
                        RecordInfo recInfo = null;
                        recInfo = this.Storage.GetRecordInfo(cmd.RecordID);
                        this.Storage.SetHistoricalPropertiesOfRecord(recInfo, cmd.Properties, cmd.CmdType);
                    }
                    else
                    {
                        // When both ids are zero, this exception is raised and caught below, so it
                        // only produces a log entry.
                        throw new Exception($"SetHistoricalProperties - Invalid cmd parameter");
                    }

                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError($"SetHistoricalProperties: {ex.Message}", ex.StackTrace);
                }
            });
        }
    }
}
