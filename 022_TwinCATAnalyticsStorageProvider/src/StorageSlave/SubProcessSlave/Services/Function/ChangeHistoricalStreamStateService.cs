/*
 * Pauses, continues or stops the historical stream identified by a result topic by calling the
 * matching method on the shared GetHistDataProcessDictionary. Each request runs on a thread-pool
 * task, and requests made through one instance are applied one at a time under an instance lock.
 */
using System;
using System.Threading.Tasks;

using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.InternalComm_Enums;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Function
{
    class ChangeHistoricalStreamStateService
    {
        /// <summary>
        /// This lock belongs to the instance. It orders state changes issued through this service,
        /// but not calls that reach the dictionary by other paths.
        /// </summary>
        private object objectlock = new object();

        internal ChangeHistoricalStreamStateService(GetHistDataProcessDictionary histDataDict)
        {
            HistoricalDataDict = histDataDict;
        }
        private GetHistDataProcessDictionary HistoricalDataDict { get; }
        public Task Execute(HistoricalStreamStates state, string resultTopic)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Holding the lock across the dictionary call keeps, for example, a Pause and
                    // a Stop for the same topic from overlapping when both come through this
                    // service.
                    lock(objectlock)
                    {
                        switch (state)
                        {
                            // Each debug line is written only after the dictionary call returns.
                            // If the call throws, the catch logs the error instead and the Task
                            // still completes normally. States not listed here do nothing.
                            case HistoricalStreamStates.Pause:
                                HistoricalDataDict.Pause(resultTopic);
                                ASP_Logging.LogStorageDebug($"Pause Historical Data for resultTopic: \"{resultTopic}\"");
                                break;
                            case HistoricalStreamStates.Continue:
                                HistoricalDataDict.Continue(resultTopic); 
                                ASP_Logging.LogStorageDebug($"Continue Historical Data for resultTopic: \"{resultTopic}\"");
                                break;
                            case HistoricalStreamStates.Stop:
                                HistoricalDataDict.Stop(resultTopic); 
                                ASP_Logging.LogStorageDebug($"Stop Historical Data from resultTopic: \"{resultTopic}\"");
                                break;
                        }
                    }
                }
                catch(Exception e)
                {
                    ASP_Logging.LogServerError($"Error while changing Historical Stream State: {e.Message}");
                }
            });
        }
    }
}
