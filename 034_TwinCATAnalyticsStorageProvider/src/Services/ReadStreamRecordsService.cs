/*
 * Replies to a read-records request with one page of the stored records of a historical recording.
 * The recording comes from the command's RecordingID when that is positive; otherwise it is looked
 * up by stream topic, layout, system ID and recording alias. When neither yields a positive ID,
 * nothing is sent and nothing is logged. All records are loaded, and a window that starts at
 * RecordStartIndex and is capped at MaxRecordCount is copied into an info payload with the total
 * count. That payload goes to the result topic in a single message.
 */
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.IoT.Communication.Client;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    /// <summary>
    /// Realizes the service which is requested by the ReadStreamRecords command.
    /// </summary>
    internal class ReadStreamRecordsService : IFunctionService
    {
        #region ctl

        internal ReadStreamRecordsService(
            ITcAlyStorageProviderInstanceServer instanceServer,
            IStorageHandle storageHandler,
            bool crypted = false)
        {
            InstanceServer = instanceServer;
            StorageHandler = storageHandler;
            Crypted = crypted;
        }

        #endregion //ctl

        #region prop

        private IStorageHandle StorageHandler { get; }
        private ITcAlyStorageProviderInstanceServer InstanceServer { get; }
        private bool Crypted { get; set; }

        #endregion //prop

        #region met

        public Task Execute(byte[] data)
        {
            return Task.Run(() =>
            {
                try
                {
                    using TcIoTAlySPReadStreamRecords_Cmd _cmd = new TcIoTAlySPReadStreamRecords_Cmd(data, false);
                    // 0 marks an unresolved recording; only a positive ID leads to a reply.
                    long recID = 0;
                    if (_cmd.RecordingID > 0)
                    {
                        recID = _cmd.RecordingID;
                    }
                    else
                    {
                        var rec = StorageHandler.GetHistoricalRecording(_cmd.StreamTopic, _cmd.StreamLayout, _cmd.StreamSystemID, _cmd.RecordingAlias);
                        if (rec != null)
                        {
                            recID = rec.HistoricalID;
                        }
                    }
                    if (recID > 0)
                    {
                        // The full record set of the recording is loaded, even when only a small
                        // page is sent.
                        var recs = StorageHandler.GetRecords(recID).ToList();

                        using TcIoTClient client = new();
                        client.Init(InstanceServer.Communication);
                        using TcIoTAlySPReadStreamRecords_Info info = new(false);
                        info.RecordCountAll = recs.Count();
                        // RecordCount is the number of records from RecordStartIndex on, capped at
                        // MaxRecordCount. For example, 500 stored records
                        // with a maximum of 100 give RecordCountAll 500 and RecordCount 100.
                        var remaining = Math.Max(0, info.RecordCountAll - _cmd.RecordStartIndex);
                        // remaining is clamped at zero: with 500 records and start index 600 it is
                        // 0, so the loop adds nothing and a reply with RecordCountAll 500 and
                        // RecordCount 0 is still sent.
                        if (remaining > _cmd.MaxRecordCount)
                        {
                            info.RecordCount = _cmd.MaxRecordCount;
                        }
                        else
                        {
                            info.RecordCount = remaining;
                        }
                        // The loop sends RecordCount records starting at RecordStartIndex. For
                        // example, start 30 with a count of 100 sends indices 30 to 129.
                        for (int i = _cmd.RecordStartIndex; i < _cmd.RecordStartIndex + info.RecordCount; i++)
                        {
                            info.Records.Add(recs[i]);
                        }

                        // The return code of SendData is not inspected, so a failed send leaves no
                        // log entry.
                        client.SendData(_cmd.ResultTopic, info.RawData);

                        recs.Clear();
                    }
                }
                catch (Exception ex)
                {
                    // Decoding, lookup, copy and send exceptions are all logged here with their
                    // stack trace.
                    ASP_Logging.LogServerError($"ReadStreamRecords Service: {ex.Message}", ex.StackTrace);
                }
            });
        }

        #endregion //met
    }
}
