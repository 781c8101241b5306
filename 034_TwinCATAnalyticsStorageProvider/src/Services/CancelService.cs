/*
 * Decodes a cancel command from raw bytes and passes it to one of two injected managers. It can
 * cancel a single historical stream by topic, all historical streams, or all record data. The
 * managers are held for the service's lifetime, so every Execute call acts on the same active
 * lists.
 */
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    /// <summary>
    ///     Service to cancel historical streams or record data.
    /// </summary>
    internal class CancelService : IFunctionService
    {
        private IHistoricalStreamMan ActiveHistoricalStreamList;
        private IRecordDataMan ActiveRecordDataList;

        internal CancelService(IHistoricalStreamMan activeHistoricalStreamList, IRecordDataMan activeRecordDataList, bool crypted = false)
        {
            ActiveHistoricalStreamList = activeHistoricalStreamList;
            ActiveRecordDataList = activeRecordDataList;
            Crypted = crypted;
        }

        private bool Crypted { get; set; }

        /// <summary>
        ///     Handles the service call and cancels the requested historical streams or record data.
        /// </summary>
        /// <param name="data">The cancel command payload.</param>
        public Task Execute(byte[] data)
        {
            // The work runs on a thread-pool task. Any exception from decoding or cancelling is
            // caught and logged below, so a failure shows up only as a log entry and never through
            // the returned task.
            return Task.Run(() =>
            {
                try
                {
                    var cancelCmd = new TcIoTAlySPCancel_Cmd(data, false);

                    switch (cancelCmd.Type)
                    {
                        case ASP_Enum.CancelType.HistoricalData:
                            // Only the first parameter is used as the topic. A null or empty
                            // parameter list cancels nothing and logs nothing.
                            if (cancelCmd.Parameter is { Count: > 0 })
                            {
                                var topic = cancelCmd.Parameter[0];

                                ASP_Logging.LogServerInfo("Cancel Historical Stream of topic " + topic);

                                ActiveHistoricalStreamList.CancelHistoricalStream(topic);
                            }

                            break;
                        case ASP_Enum.CancelType.AllRecordData:
                            ASP_Logging.LogServerInfo("Cancelling all record Data");
                            ActiveRecordDataList.CancelAllRecordData();
                            break;
                        case ASP_Enum.CancelType.AllHistoricalData:
                            ASP_Logging.LogServerInfo("Cancelling all historical Data");
                            ActiveHistoricalStreamList.CancelAllHistoricalStreams();
                            break;
                        // Unrecognised cancel types are ignored without any log entry.
                        default:
                            break;
                    }
                }
                catch (Exception e)
                {
                    ASP_Logging.LogServerError("Cancel Service: " + e.Message, e.StackTrace);
                }
            });
        }
    }
}
