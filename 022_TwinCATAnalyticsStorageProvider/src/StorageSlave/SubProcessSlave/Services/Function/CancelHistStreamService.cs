/*
 * Routes cancel requests for historical-data streams to the shared GetHistDataProcessDictionary on
 * a thread-pool task, either for one result topic or for every stream.
 */
using System;
using System.Threading.Tasks;

using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.InternalComm_Enums;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Function
{
    class CancelHistStreamService
    {
        internal CancelHistStreamService(GetHistDataProcessDictionary histDataDict)
        {
            HistoricalDataDict = histDataDict;
        }

        private GetHistDataProcessDictionary HistoricalDataDict {get;}

        /// <summary>
        /// The work runs on the thread pool. Any exception is logged and swallowed, so the returned
        /// Task completes without fault even when cancelling failed.
        /// </summary>
        public Task Execute(CancelTypes type, string resultTopic)
        {
            return Task.Run(() =>
            {
                try
                {
                    switch (type)
                    {
                        // resultTopic is used only for a single cancel. CancelTypes.All ignores
                        // it, and any other enum value does nothing.
                        case CancelTypes.Single:
                            HistoricalDataDict.Cancel(resultTopic);
                            break;
                        case CancelTypes.All:
                            HistoricalDataDict.CancelAll();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError("Error while canceling Historical Stream: " + ex.Message);
                }
            });
        }
    }
}
