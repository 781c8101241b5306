/*
 * Applies new transfer limits to the historical stream registered under a topic. The limits are
 * package size in kilobytes, sample count and send duration in milliseconds, and they are
 * forwarded to the shared GetHistDataProcessDictionary on a thread-pool task.
 */
using System;
using System.Threading.Tasks;

using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Function
{
    class ChangeHistStreamService
    {
        public ChangeHistStreamService(GetHistDataProcessDictionary histDataDict, bool crypted = false)
        {
            HistoricalDataDict = histDataDict;
            Crypted = crypted;
        }

        private GetHistDataProcessDictionary HistoricalDataDict { get; }
        private bool Crypted { get; set; }

        public Task Execute(string topic, int maxPkgSize_kb, int maxSmplCnt, int sendDur_ms)
        {
            return Task.Run(() =>
            {
                try
                {
                    ASP_Logging.LogStorageDebug($"ChangeHistStreamService Received");
                    // Errors from Update are logged with their stack trace and not rethrown, so a
                    // caller awaiting the Task cannot tell whether the change took effect.
                    HistoricalDataDict.Update(topic, maxSmplCnt, maxPkgSize_kb, sendDur_ms);
                }
                catch(Exception ex)
                {
                    ASP_Logging.LogServerError($"Set State of GetHistoricalData Service: {ex.Message}", ex.StackTrace);
                }
            });
        }
    }
}
