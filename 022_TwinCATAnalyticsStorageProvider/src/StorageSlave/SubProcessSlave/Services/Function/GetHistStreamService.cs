/*
 * Starts one historical data stream per result topic and keeps it alive until the stream finishes.
 * Execute checks that the shared storage is connected, and that no process already owns the result
 * topic in the GetHistDataProcessDictionary. It then gives a new process its own store instance
 * and an MQTT connection, and awaits that process's Run. When the work ends, the store instance is
 * disconnected and the dictionary entry is removed. The entry is left alone only when the topic
 * belonged to another stream. Exceptions are logged rather than propagated, so the returned task
 * always completes without a fault.
 */
using System;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper.CommandInputs;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Function
{
    internal class GetHistStreamService
    {
        internal GetHistStreamService(InternalCommunication.SlaveComm_Client internalComm,
                                      TwinCAT.Analytics.StorageProvider.Storage.DataStore storage,
                                      GetHistDataProcessDictionary getHistDataProcesses,
                                      RecordDataProcessList recordDataProcesses)
        {
            InternalComm = internalComm;
            Storage = storage;
            GetHistDataProcesses = getHistDataProcesses;
            RecordDataProcesses = recordDataProcesses;
        }

        private InternalCommunication.SlaveComm_Client InternalComm { get; }
        private TwinCAT.Analytics.StorageProvider.Storage.DataStore Storage { get; }
        private GetHistDataProcessDictionary GetHistDataProcesses { get; }
        private RecordDataProcessList RecordDataProcesses { get; }

        /// <summary>
        /// The returned task covers the whole stream lifetime, because Run is awaited inside it.
        /// globalActiveHistStreamGuid is handed straight to the dictionary's Create.
        /// </summary>
        public System.Threading.Tasks.Task Execute(GetHistoricalStreamInput input, Guid globalActiveHistStreamGuid)
        {
            return Task.Run(async () =>
            {
                TwinCAT.Analytics.StorageProvider.Storage.IDataStore newStore = null;
                // This starts true, so every path that does not find the topic already in use
                // still removes the topic's dictionary entry in finally. That includes the early
                // return when storage is disconnected and any exception.
                bool removeProcess = true;
                try
                {
                    ASP_Logging.LogStorageInfo("Start GetHistorical Data [" + input.Topic + "]");
                    if (Storage.StorageStatus != TwinCAT.Analytics.StorageProvider.Storage.eStorageStatus.Connected)
                    {
                        ASP_Logging.LogStorageWarning("Cannot start Historical Stream for Topic '" + input.ResultTopic + "' because StorageSource is not connected.");
                        return;
                    }

                    // The result topic is the dictionary key, so two concurrent requests for one
                    // topic cannot both run.
                    if (!GetHistDataProcesses.Exist(input.ResultTopic))
                    {
                        // A separate store instance is created so this stream does not share the
                        // main Storage connection; finally disconnects it.
                        newStore = Storage.CreateNewInstance(string.Format("GetHistStream: {0}", input.ResultTopic));
                        // Connection settings from the input win; otherwise the slave's own
                        // internal communication settings string is parsed.
                        await GetHistDataProcesses.Create(
                            globalActiveHistStreamGuid,
                            newStore,
                            input,
                            input.ConnSettings != null ?
                                new TcIoTCommunication_MQTT(input.ConnSettings) :
                                new TcIoTCommunication_MQTT(ASPMqttConnectionSettings.FromString(InternalComm.CommunicationSettings)),
                            RecordDataProcesses).Run();
                    }
                    else
                    {
                        ASP_Logging.LogStorageInfo(string.Format("Can't execute GetHistorical Data. ResultTopic '{0}'already in use.", input.ResultTopic));
                        // The existing entry belongs to a running stream, so finally must not
                        // remove it.
                        removeProcess = false;
                    }
                }
                catch (Exception ex)
                {
                    // Only the message and stack trace are logged; the exception is not rethrown,
                    // so the caller sees a completed task.
                    ASP_Logging.LogStorageError("Cannot start historical Stream, because: " + ex.Message, ex.StackTrace);
                }
                finally
                {
                    try
                    {
                        // newStore is null when no process was created, so the null-conditional
                        // call skips the disconnect in that case.
                        newStore?.Disconnect();
                        if (removeProcess) GetHistDataProcesses.Remove(input.ResultTopic);

                    }
                    catch (Exception ex)
                    {
                        ASP_Logging.LogStorageError("GetHistoricalStream finish: " + ex.Message, ex.StackTrace);
                    }
                }
            });
        }
    }
}
