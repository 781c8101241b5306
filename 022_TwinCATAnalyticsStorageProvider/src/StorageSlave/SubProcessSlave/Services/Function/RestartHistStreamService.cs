/*
 * Forwards a restart request for a running historical stream to the GetHistDataProcessDictionary
 * on a pool task. It passes the result topic, restart timestamp and sample time; any exception is
 * logged and not rethrown.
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
    internal class RestartHistStreamService
    {
        internal RestartHistStreamService(GetHistDataProcessDictionary histDataDict)
        {
            HistoricalDataDict = histDataDict;
        }

        private GetHistDataProcessDictionary HistoricalDataDict { get; }

        /// <summary>
        /// The result topic picks the stream. The timestamp and sample time are passed through
        /// unchanged, and the dictionary's Restart interprets them.
        /// </summary>
        public System.Threading.Tasks.Task Execute(string resultTopic, long restartTimestamp, long userSampleTime)
        {
            return Task.Run(() =>
            {
                try
                {
                    ASP_Logging.LogStorageDebug("Restart Received");
                    HistoricalDataDict.Restart(resultTopic, restartTimestamp, userSampleTime);
                }
                catch (Exception ex)
                {
                    // Only the message is logged, with an empty stack trace argument.
                    ASP_Logging.LogServerError("Error while restarting Historical Stream: " + ex.Message, "");
                }
            });
        }
    }
}
