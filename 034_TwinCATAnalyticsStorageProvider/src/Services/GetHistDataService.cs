/*
 * Handles a get-historical-data request on a background task. It decodes the command bytes and
 * refuses to go on when the result topic is empty. It then maps zero IDs to -1 and hands the time
 * range, topics, layout, symbols and sampling settings to the injected historical stream manager,
 * which does the streaming. The service keeps no state between calls apart from that manager
 * reference.
 */
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class GetHistDataService : IFunctionService
    {
        #region ctl

        internal GetHistDataService(
            IHistoricalStreamMan historicalStreamManager,
            bool crypted = false
            )
        {
            HistoricalStreamManager = historicalStreamManager;
            Crypted = crypted;
        }

        #endregion //ctl

        #region prop

        private IHistoricalStreamMan HistoricalStreamManager { get; }
        private bool Crypted { get; set; }

        #endregion //prop

        #region met

        /// <summary>
        /// Returns the Task.Run task; exceptions from decoding or from starting the stream are
        /// caught and logged inside the task rather than faulting it.
        /// </summary>
        public Task Execute(byte[] data)
        {
            return Task.Run(() =>
            {
                try
                {
                    TcIoTAlySPGetHistorical_Cmd _cmd = new(data, false);

                    // Only the exact empty string stops the request here; the warning is the only
                    // trace, and no stream is started.
                    if (_cmd.ResultTopic != "")
                        ASP_Logging.LogServerInfo($"Start GetHistorical Data [{_cmd.Topic}]");
                    else
                    {
                        ASP_Logging.LogServerWarning($"Not Starting GetHistorical Data [{_cmd.Topic}], because ResultTopic is empty or Command is corrupt.");
                        return;
                    }

                    // When RecordingID is 0, it means we want to get the historical data accoridng to a historical stream description (all records for this stream).
                    long _histRecordingID = -1;
                    // Zero is mapped to the -1 value that is passed as the last argument below:
                    // RecordingID 0 becomes -1, while RecordingID 42 stays 42.
                    if (_cmd.RecordingID != 0)
                    {
                        _histRecordingID = _cmd.RecordingID;
                    }

                    // When RecordID is 0, it means we want to get all records of a historical recording or stream.
                    long _histRecordID = -1;
                    // RecordID gets the same mapping, but the mapped value is used only in the log
                    // line below.
                    if (_cmd.RecordID != 0)
                    {
                        _histRecordID = _cmd.RecordID;
                    }

                    ASP_Logging.LogServerInfo($"Start of GetHistorical Data with RecordingID [{_histRecordingID}] | RecordID [{_histRecordID}] for Topic [{_cmd.Topic}] and ResultTopic [{_cmd.ResultTopic}] initialized.");
                    // The call receives the command's own RecordID, while the mapped recording ID
                    // goes in as the final argument.
                    HistoricalStreamManager.StartHistoricalRecordStream(_cmd.RecordID, _cmd.StartTimestamp, _cmd.EndTimestamp, _cmd.ResultTopic, _cmd.Topic, _cmd.Layout, _cmd.SystemID, _cmd.Mode, _cmd.Symbols, _cmd.OutputFormat, _cmd.MaxSampleCount, _cmd.UserSampleTime, _histRecordingID);
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError(ex.Message, ex.StackTrace);
                }
            });
        }

        #endregion //met
    }
}
