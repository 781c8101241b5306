/*
 * Streams a stored historical recording back over the IoT communication layer in answer to a
 * get-historical command. Run browses the storage and narrows the stored entries by system ID,
 * layout, topic and record ID. It picks the first entry whose records contain the requested record
 * and opens that storage. It sends a stream description and symbol info on the result topic, cut
 * down to the selected symbols if asked, then pumps data chunks from a DataStorageReader until the
 * data ends or the reader is canceled. Failures to find data are logged rather than thrown, and
 * byte counts go into StatisticInfo.
 */
using System.Diagnostics;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Statistic;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Process
{
    internal class GetHistoricalDataProcess
    {
        /// <summary>
        /// Filled in as Run goes on: start time, result topic, and one entry per chunk sent without
        /// error.
        /// </summary>
        private HistoricalStreamStatisticInfo _StatisticInfo = new();
        /// <summary>
        /// Stays null until Run reaches the streaming step.
        /// </summary>
        public DataStorageReader? Reader { get; private set; }
        public HistoricalStreamStatisticInfo StatisticInfo => _StatisticInfo;

        public void Run(IDataStorage storage, TcIoTAlySPGetHistorical_Cmd cmd, TcIoTCommunication communication)
        {
            var sw = new Stopwatch();
            sw.Start();
            _StatisticInfo.Start = DateTime.Now;
            // Browse is enumerated once into a list so the filters below can run on it more than
            // once.
            var Infos = storage.Browse().ToList();
            if (Infos.Count > 0)
            {
                _StatisticInfo.Topic = cmd.ResultTopic;
                List<StorageInfo>? list;
                // Without a SystemID, entries match by topic (case-insensitive), layout and record
                // ID. If nothing matches the record ID, the match falls back to topic and layout
                // alone.
                if (string.IsNullOrEmpty(cmd.SystemID))
                {
                    list = Infos.FindAll(s => string.Compare(s.Topic, cmd.Topic, true) == 0 && s.Layout == cmd.Layout &&
                                              s.RecordID == cmd.RecordID);
                    if (list == null || list.Count == 0)
                    {
                        list = Infos.FindAll(s => string.Compare(s.Topic, cmd.Topic, true) == 0 && s.Layout == cmd.Layout);
                    }
                }
                else
                {
                    // With a SystemID, entries are compared by key, first against a key that
                    // includes the requested RecordID and then against one built with -1 in place
                    // of it. Unlike the branch above, this comparison is case-sensitive.
                    list = Infos.FindAll(s => string.Compare(s.Key(false, true), StorageInfo.GenerateKey(cmd.SystemID, cmd.Layout, cmd.Topic, -1L, cmd.RecordID)) == 0);
                    if (list == null || list.Count == 0)
                    {
                        list = Infos.FindAll(s => string.Compare(s.Key(false, false), StorageInfo.GenerateKey(cmd.SystemID, cmd.Layout, cmd.Topic, -1L, -1)) == 0);
                    }
                }
                if (list != null && list.Count > 0)
                {
                    StorageInfo? storageInfo = null;
                    // Several candidates can remain, above all after a fallback; the first whose
                    // record list contains the requested RecordID wins, so list order decides
                    // ties.
                    foreach (var item in list)
                    {
                        var recordInfos = storage.BrowseRecords(item);
                        if (recordInfos.Any(r => r.RecordID == cmd.RecordID))
                        {
                            storageInfo = item;
                            break;
                        }
                    }

                    // Without a matching record or a data store path, nothing is streamed and the
                    // error below is logged.
                    if ((storageInfo != null) && (storageInfo.DataStorePath != null))
                    {
                        var reader = storage.InitializeExistingStorage(storageInfo);
                        List<TcIoTSymbol> symbols = new();
                        using (var stream = new TcIoTBinaryStreamClient { StreamTopic = cmd.ResultTopic })
                        {
                            stream.Init(communication);
                            reader.GetSymInfo(out var rawSymInfo);
                            reader.GetHeader(out var layout, out var cycleTime, out var dataSize);
                            // A positive user sample time overrides the stored cycle time; for
                            // example 10 ms becomes 100000 in 100 ns units.
                            if (cmd.UserSampleTime > 0)
                            {
                                cycleTime = (uint)cmd.UserSampleTime * 10000; //ms to 100ns
                            }
                            byte[]? symInfo = null;
                            switch (cmd.Mode)
                            {
                                case SymbolMode.All:
                                    symInfo = rawSymInfo;
                                    break;
                                case SymbolMode.Selected:
                                    if (cmd.Symbols.Count > 0)
                                    {
                                        var payload = new TcIoTStream_Symbols(rawSymInfo);
                                        var symbolStream = new TcIoTSymbolStream();
                                        // Selected symbols are packed back to back in the order
                                        // requested: sizes 4 then 8 give offsets 0 and 4 and a
                                        // dataSize of 12. Names not found in the stored symbol
                                        // info are skipped.
                                        uint o = 0;
                                        dataSize = 0;
                                        foreach (var symbol in cmd.Symbols)
                                        {
                                            var sym = payload.Symbols.FindSymbol(symbol.Name);
                                            if (sym != null)
                                            {
                                                symbolStream.AddNewSymbol(sym, o);
                                                o += (uint)sym.Size;
                                                // dataSize starts from zero and has the selected
                                                // sizes added to it.
                                                dataSize += (uint)sym.Size;
                                                // The collected symbols go to DataStorageReader,
                                                // which gets an empty list in All mode.
                                                symbols.Add(sym);
                                            }
                                        }
                                        if (symbols.Count > 0)
                                            symInfo = symbolStream.GetRawBuffer();
                                        // The layout is rebuilt from the packed symbol stream so
                                        // it agrees with the new offsets and dataSize.
                                        layout = symbolStream.CreateLayout(false);
                                    }
                                    else
                                    {
                                        symInfo = rawSymInfo;
                                    }
                                    break;
                            }

                            // Guid.Parse throws if the stored SystemID is not a valid GUID.
                            var desc = new TcIoTStream_Desc
                            {
                                SystemID = Guid.Parse(storageInfo.SystemID),
                                Layout = layout,
                                Source = "TwinCAT Analytics Storage Provider",
                                CycleTime = cycleTime,
                                DataSize = dataSize
                            };
                            // Description and symbol info go out on the result topic before any
                            // data.
                            ASP_Logging.LogServerInfo("Send StreamDescription");
                            stream.SendStreamDescription(desc);
                            ASP_Logging.LogServerInfo("Send SymbolInfo");
                            stream.SendStreamSymbolInfo(symInfo);
                            // Kept in the public Reader property while streaming, so it can be
                            // reached from outside during the loop.
                            Reader = new DataStorageReader(
                                reader,
                                cmd.StartTimestamp,
                                cmd.EndTimestamp,
                                cmd.RecordID,
                                symbols,
                                cmd.UserSampleTime,
                                layout);
                            Reader.TraceMsgSend += Reader_TraceMsgSend;
                            // Chunk limits: for MaxSampleCount 50, From and Step are both 50; for
                            // 1000, From is 100, Step is 500 and To is 1000.
                            Reader.MaxStreamDataLengthKB = 200;
                            Reader.MaxStreamSampleCountTo = (int)cmd.MaxSampleCount;
                            Reader.MaxStreamSampleCountFrom = Reader.MaxStreamSampleCountTo < 100 ? Reader.MaxStreamSampleCountTo : 100;
                            Reader.MaxStreamSampleCountStep = Reader.MaxStreamSampleCountTo < 500 ? Reader.MaxStreamSampleCountTo : 500;
                            var Count = 1;
                            // The loop runs until the data ends or the reader is canceled, but
                            // keeps going while Restarting is true whatever those flags say. Null
                            // or empty results skip the send, the sleep and the counter.
                            while ((!Reader.EndOfData && !Reader.Canceled) || Reader.Restarting)
                            {
                                var data = Reader.GetData();
                                if ((data != null) && (data.Length != 0))
                                {
                                    int error_no;
                                    // A nonzero return is logged with the chunk counter and
                                    // elapsed time; that chunk is not counted in statistics and
                                    // the loop goes on.
                                    if ((error_no = stream.SendStreamData(data)) != 0)
                                    {
                                        ASP_Logging.LogServerError($"[{Count}] - [{sw.Elapsed}] ERROR Send Data {data.Length} Bytes");
                                    }
                                    else
                                    {
                                        _StatisticInfo.SendData(data.Length);
                                    }
                                    // The reader supplies the pause between chunks.
                                    Thread.Sleep(Reader.SendDuration_ms);
                                    Count++;
                                }
                            }
                            if (Reader.Canceled)
                            {
                                ASP_Logging.LogServerWarning("GetHistorical Data Canceled");
                            }
                            // The Reader property still refers to the disposed reader afterwards.
                            Reader.Dispose();
                            // A final call with zero bytes and the second argument true follows
                            // the last chunk.
                            _StatisticInfo.SendData(0, true);
                        }
                    }
                    else
                    {
                        ASP_Logging.LogServerError($"Can't find RecordID \"{cmd.RecordID}\" of Topic: \"{cmd.Topic}\"");
                    }
                }
                else
                {
                    ASP_Logging.LogServerError($"Can't find Historical Data of Topic: \"{cmd.Topic}\"");
                }
                ASP_Logging.LogServerInfo($"Finish GetHistorical Data [{sw.Elapsed}]");
            }
            else
            {
                ASP_Logging.LogServerError("No Historical Data available");
            }
        }

        /// <summary>
        /// Every trace message from the reader is logged at error level.
        /// </summary>
        private void Reader_TraceMsgSend(object? sender, TraceMsgEventArgs e)
        {
            ASP_Logging.LogServerError(e.Message);
        }
    }
}
