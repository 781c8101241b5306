using InfluxDB.Client;
using InfluxDB.Client.Api.Domain;
using InfluxDB.Client.Core.Exceptions;
using InfluxDB.Client.Core.Flux.Domain;
using InfluxDB.Client.Writes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Storage.Influx
{
    /// <summary>
    /// Defines the <see cref="DataStorageItem_InfluxDB" />.
    /// </summary>
    public class DataStorageItem_InfluxDB : DataStorageItem
    {
        #region Properties
        /// <summary>
        /// These tag names are written on every point, and the read and delete queries filter on
        /// them, so renaming one hides older data.
        /// </summary>
        private const string RecordIDTagName = "RecordID";
        private const string RecordAliasTagName = "RecordName";
        /// <summary>
        /// Gets or sets the organisation this instance uses.
        /// </summary>
        public string Org { get; }
        /// <summary>
        /// Gets or sets the bucket this instance writes/reads
        /// </summary>
        public string Bucket { get; }

        /// <summary>
        /// Gets or sets the Stream Datasize.
        /// </summary>
        public uint DataSize { get => (uint)InfluxStorageInfo.DataSize; }

        /// <summary>
        /// Gets or sets the InfluxDB client options this storage endpoint is configured with
        /// </summary>
        public InfluxDBClientOptions InfluxOptions { get; }

        /// <summary>
        /// ByteArray is the only data-type flag passed when converting sample values for writing.
        /// </summary>
        private AllowedDataTypesFlags DefaultDataTypeFlags { get => AllowedDataTypesFlags.ByteArray; }

        private InfluxDBRecordInfo InfluxRecordInfo;
        private InfluxDBStorageInfo InfluxStorageInfo;
        private LocationInfo InfluxLocationInfo;
        private long StartTimestamp;
        private long EndTimestamp;

        private List<SymbolParameter> SymbolList = new List<SymbolParameter>();

        /// <summary>
        /// Delegate handler which will be called during write done
        /// </summary>
        public event EventHandler<InfluxUpdateTimestampEventArgs> UpdateTimestampEvent;

        #endregion

        /// <summary>
        /// Defines the <see cref="InfluxUpdateTimestampEventArgs" />.
        /// </summary>
        public class InfluxUpdateTimestampEventArgs : EventArgs
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="InfluxUpdateTimestampEventArgs"/> class.
            /// </summary>
            /// <param name="rec"> Record infos. </param>
            /// <param name="oldestTimestamp"> Oldest Timestamp. </param>
            /// <param name="newestTimestamp">Newest Timestamp.</param>
            public InfluxUpdateTimestampEventArgs(InfluxDBRecordInfo rec, long oldestTimestamp, long newestTimestamp)
            {
                Record = rec;
                OldestTimestamp = oldestTimestamp;
                NewestTimestamp = newestTimestamp;
            }

            /// <summary>
            /// Gets the record infos.
            /// </summary>
            public InfluxDBRecordInfo Record { get; }

            /// <summary>
            /// Gets the Oldest Timestamp.
            /// </summary>
            public long OldestTimestamp { get; }

            /// <summary>
            /// Gets the Newest Timestamp.
            /// </summary>
            public long NewestTimestamp { get; }
        }

        /// <summary>
        /// Activation event for UpdateTimestamp, gets called during <see cref="_WriteToStore(System.Threading.CancellationToken)"/> 
        /// </summary>
        /// <remarks>
        /// Checks for oldest timestamp is 0 -> startingpoint update, otherwise endpoint only
        /// </remarks>
        /// <param name="oldestTimestamp">oldest known timestamp</param>
        /// <param name="newestTimestamp">newest known timestamp</param>
        /// <param name="forceStartUpdate">defines if startpoint should be updates regadless of sensed ending</param>
        private void OnUpdateTimestamps(InfluxDBRecordInfo rec, long oldestTimestamp = 0, long newestTimestamp = 0, bool forceStartUpdate = false)
        {
            base.UpDateReordInfo_Timestamps(oldestTimestamp, newestTimestamp, updateStart_force: forceStartUpdate);
            this.UpdateTimestampEvent?.Invoke(this, new InfluxUpdateTimestampEventArgs(rec, oldestTimestamp, newestTimestamp));
        }

        /// <summary>
        /// Client creates new record information to represent this storage target
        /// </summary>
        /// <returns>storage record info</returns>
        protected override RecordInfo CreateRecordInfo_Status()
        {
            return new RecordInfo(id: InfluxRecordInfo.RecordID,
                            name: InfluxRecordInfo.RecordAlias, hasSubRecords: InfluxRecordInfo.HasSubRecords, cycleTime: (uint)InfluxRecordInfo.CycleTime,
                            historicalRecordingInfo: new HistoricalRecordingInfo(
                                               topic: InfluxStorageInfo.Topic,
                                               layout: InfluxStorageInfo.Layout,
                                               systemID: InfluxStorageInfo.SystemID,
                                               alias: InfluxStorageInfo.Alias,
                                               streamType: InfluxStorageInfo.StreamType,
                                               historicalID: InfluxStorageInfo.StorageID,
                                               status: HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                                               systemIDAlias: InfluxStorageInfo.SystemIDAlias,
                                               systemSource: InfluxStorageInfo.SystemSource,
                                               loggerStreamType: InfluxStorageInfo.LoggerStreamType),
                            locInfo: InfluxLocationInfo);
        }

        /// <summary>
        /// Gets total length of buffer in bytes
        /// </summary>
        /// <remarks>
        /// <see cref="DataStorageItem.EnqueueSample(TcIoTBinaryStreamSample)"/>
        /// </remarks>
        public override long CurrentBufferLength
        {
            get
            {
                // The buffer length is an estimate: sample count times the fixed stream DataSize.
                // Example: 50 samples × 120 bytes = 6000.
                if (this.binStreamSampleQueue.Count() <= 0)
                    return 0;
                return this.binStreamSampleQueue.Count() * DataSize;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataStorageItem_InfluxDB"/> class.
        /// </summary>
        /// <param name="connString">Connection string for influxdb</param>
        /// <param name="recordInfo">record information</param>
        /// <param name="storageInfo">storage information</param>
        /// <param name="locationInfo">location information</param>
        /// <param name="cmdTimeout">command timeout in seconds</param>
        /// <param name="maxWriteLength">maximum block size for influxDB write operations</param>
        /// <param name="minWritePeriodMs">maximum time between write operations</param>
        /// <param name="storageUpdate">type of changes to storage</param>
        public DataStorageItem_InfluxDB(string connString, InfluxDBRecordInfo recordInfo, InfluxDBStorageInfo storageInfo, LocationInfo locationInfo, double cmdTimeout, long maxWriteLength, long minWritePeriodMs, StorageUpdates storageUpdate)
             : base(storageUpdate, maxWriteLength, minWritePeriodMs)
        {
            this.InfluxRecordInfo = recordInfo;
            this.InfluxStorageInfo = storageInfo;
            this.InfluxLocationInfo = locationInfo;

            StartTimestamp = recordInfo.StartTime;
            EndTimestamp = recordInfo.EndTime;

            //ConnString
            //http://localhost:8086?org=myorg&bucket=mybucket&username=fred&password=123456
            //http://localhost:8086?org=myorg&bucket=mybucket&token=mytoken
            char[] delimiters = new char[]
            {
                '?', '&'
            };

            // This assumes the layout org, bucket, auth. A string with fewer segments throws
            // IndexOutOfRange here or in the auth branch.
            string[] data = connString.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

            Org = data[1][4..];
            Bucket = data[2][7..];

            //Setup Clientoptions
            var builder = InfluxDBClientOptions.Builder.CreateNew()
                                                   .TimeOut(TimeSpan.FromSeconds(cmdTimeout))
                                                   .ConnectionString(connString);
            //Auth
            if (data[3].StartsWith("token"))
            {
                // Substring(6) removes "token=".
                string token = data[3].Substring(6);
                builder.AuthenticateToken(token);
            }
            else
            {
                // User authentication expects "username=" at index 3 and "password=" at index 4;
                // each prefix is 9 characters.
                builder.Authenticate(data[3].Substring(9), data[4].Substring(9).ToCharArray());
            }
            this.InfluxOptions = builder.Build();

            //Symbols
            SymbolList = GetSymbolParameter(InfluxStorageInfo.SymInfo, false, true).ToList();
        }

        /// <summary>
        /// Closes the connection to the InfluxDB.
        /// </summary>
        public override void _Close()
        {
            
        }

        /// <summary>
        /// Implementation to write data to database
        /// </summary>
        /// <returns>task</returns>
        public override Task _WriteToStore(System.Threading.CancellationToken token)
        {
            return Task.Run(async () =>
            {
                if (this.binStreamSampleQueue.Any())
                {
                    var samples = new List<TcIoTBinaryStreamSample>();
                    // Samples are taken from the queue one at a time, so samples enqueued
                    // meanwhile stay in the queue for the next write.
                    int count = this.binStreamSampleQueue.Count();
                    while (samples.Count < count && this.binStreamSampleQueue.TryDequeue(out var queued))
                    {
                        samples.Add(queued);
                    }
                    var firstTimestamp = samples.First().Timestamp;
                    var lastTimestamp = samples.Last().Timestamp;
                    var dataPoints = new ConcurrentBag<PointData>();

                    

                    // Points are built in parallel into a ConcurrentBag, so their order is lost.
                    // Each point carries its own timestamp, so the order does not matter to
                    // InfluxDB.
                    Parallel.ForEach(samples, sample =>
                    {
                        PointData pointDataItem = PointData.Measurement(InfluxStorageInfo.Alias);
                        pointDataItem = pointDataItem.Tag(RecordIDTagName, RecInfo_Status.RecordID.ToString());
                        pointDataItem = pointDataItem.Tag(RecordAliasTagName, RecInfo_Status.RecordName);

                        // The sample timestamps are Windows FILETIME values (100 ns ticks since
                        // 1601, UTC).
                        DateTime timeStamp = DateTime.FromFileTimeUtc(sample.Timestamp);
                        pointDataItem = pointDataItem.Timestamp(timeStamp, WritePrecision.Ns);

                        foreach (SymbolParameter symbol in SymbolList)
                        {
                            pointDataItem = ExtendDatapoint(pointDataItem, symbol, sample);
                        }
                        dataPoints.Add(pointDataItem);
                    });

                    //write all data
                    Task influxWriteTask;
                    try
                    {
                        using (var client = new InfluxDBClient(InfluxOptions))
                        {
                            // A new client is made for each write so that it is disposed once the
                            // write finishes.
                            influxWriteTask = client.GetWriteApiAsync().WritePointsAsync(dataPoints.ToList(), Bucket, Org);
                            await influxWriteTask;
                        }
                    }
                    catch (HttpException e)
                    {
                        // HTTP failures are rethrown before any timestamp update. The snapshot is
                        // re-queued on this path.
                        foreach (TcIoTBinaryStreamSample sample in samples)
                        {
                            this.binStreamSampleQueue.Enqueue(sample);
                        }
                        this.OnConnectionError(this, "Error in connection to InfluxDB while writing to store: " + e.Message);
                        throw;
                    }
                    catch (Exception)
                    {
                        foreach (TcIoTBinaryStreamSample sample in samples)
                        {
                            this.binStreamSampleQueue.Enqueue(sample);
                        }
                        throw;
                    }

                    // update info & close file
                    if (influxWriteTask.IsCompletedSuccessfully)
                    {
                        // A start timestamp of zero marks a record with no data yet, so the first
                        // write sets both ends of the range. Later writes only move the end.
                        if (StartTimestamp == 0)
                        {
                            StartTimestamp = firstTimestamp;
                            this.OnUpdateTimestamps(this.InfluxRecordInfo, StartTimestamp, lastTimestamp);
                        }
                        else
                        {
                            this.OnUpdateTimestamps(this.InfluxRecordInfo, 0, lastTimestamp);
                        }
                        EndTimestamp = lastTimestamp;

                        this.CloseWritingBlob("Data Written to DB");
                    }
                    else if (influxWriteTask.IsFaulted)
                    {
                        //Re Add Items to Queue
                        foreach (TcIoTBinaryStreamSample sample in samples)
                        {
                            // Faulted samples go to the back of the queue, behind any newer
                            // samples that arrived during the write.
                            this.binStreamSampleQueue.Enqueue(sample);
                        };
                        throw new Exception("StorageProvider, influxWrite faulted" + influxWriteTask.Exception.Message);
                    }
                    samples.Clear();
                }
            });
        }

        /// <summary>
        /// Implementation to close db after client closes file
        /// </summary>
        /// <param name="blobMsg">Message from storage server.</param>
        public override void _CloseWritingBlob(string blobMsg)
        {
            //no blobs or zips supported on influxdb
        }

        /// <summary>
        /// Gets timestamp of date which gets read with <see cref="_GetStreamDataAsync(long, long, long, List{TcIoTSymbol}, SymbolMode, Guid, long, IDataStorageReader, System.Threading.CancellationToken)"/> 
        /// </summary>
        public override long StreamData_CurrTimestamp => _CurrentTimeStamp;
        private long _CurrentTimeStamp = 0;
        private bool bRecordsReceived = false;

        /// <summary>
        /// Implementation of async read function to provide historical stream
        /// </summary>
        /// <remarks>
        /// Needs access on influxDB Database to query data from specified bucket/org
        /// </remarks>
        /// <param name="startTimestamp">timestamp of first sample in dataset</param>
        /// <param name="endTimestamp">timestamp of last sample in dataset</param>
        /// <param name="recordId">id of record </param>
        /// <param name="symList">selected symbols from stream, if empty then all from <seealso cref="DataStorageItem.GetSymbolParameter(List{TcIoTSymbol}, bool)"/> will be used</param>
        /// <param name="symbolMode">symbol configuration of client</param>
        /// <param name="layout">configured layout of client; if selected symbols configuration fails then layout is used</param>
        /// <param name="userSampleTime">user defined cycleTime in ms, if 0 then RecordInfo_Status.CycleTime is used</param>
        /// <param name="ct">Cancellation Token</param>
        /// <param name="reader">Interactable reader of data source</param>
        /// <returns>Task</returns>
        protected override Task _GetStreamDataAsync(long startTimestamp, long endTimestamp, long recordId, List<TcIoTSymbol> symList, SymbolMode symbolMode, Guid layout, long userSampleTime, IDataStorageReader reader, System.Threading.CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                // manages Parsing of data through multiple threads and also parallelisation of parsing and reading data
                Task ParseTask = null;

                try
                {
                    List<SymbolParameter> symbolStreamList;

                    //Create standard header
                    TcIoTBinaryStreamHeader newHeader = GetHeaderBytes();
                    newHeader.Samples = 0;
                    newHeader.StreamStartTime = 0;
                    newHeader.StreamStopTime = 0;
                    //full cycletime conversion for user cycletime 
                    uint cycleTime = newHeader.CycleTime;
                    if (userSampleTime > 0)
                    {
                        //Convert Milliseconds to 100ns
                        cycleTime = (uint)(userSampleTime * 10_000);
                    }
                    //symbol filter
                    uint newDataSize = 0;

                    // client waits for false when cancelation means clear sockets and download
                    this.readDataDone = false;
                   
                    //symList came from ClientRequest
                    if (symList.Count == 0)
                    {
                        // When the symbol list is empty, newDataSize stays 0, so the header
                        // DataSize is used below.
                        symbolStreamList = GetSymbolParameter(this.InfluxStorageInfo.SymInfo, false, true).ToList();
                    }
                    else
                    {
                        // put symbols into newSymList
                        symbolStreamList = GetSymbolParameter(symList, false, true, out newDataSize);
                    }

                    // if no symbols later in data parser it becomes crazy
                    if (newDataSize == 0)
                    {
                        newDataSize = newHeader.DataSize;
                    }

                    // set streamer header info
                    reader.Header = new TcIoTBinaryStreamHeader(0x01, 0x01, newDataSize, TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL, TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.SampleTimeStamp, cycleTime, layout, 0);

                    //Create Influx Command
                    if (newHeader != null)
                    {
                        string fluxCommand = string.Empty;
                        // FromFileTime converts to local time. The "o" format keeps the offset, so
                        // the instant sent to InfluxDB stays the same.
                        DateTime startDate = DateTime.FromFileTime(startTimestamp);
                        // The Flux range stop is exclusive, so one tick is added to include a
                        // sample that falls exactly on the end timestamp.
                        DateTime endDate = DateTime.FromFileTime(endTimestamp + 1);//offset because min needed

                        fluxCommand = $"from(bucket: {InfluxQueryHelper.QuoteStringLiteral(Bucket)})\r\n\t\t\t\t\t\t|> range(start: {startDate.ToString("o")}, stop:{endDate.ToString("o")})\r\n\t\t\t\t\t\t|> filter(fn: (r) => r._measurement == {InfluxQueryHelper.QuoteStringLiteral(InfluxStorageInfo.Alias)} and r.{RecordIDTagName} == {InfluxQueryHelper.QuoteStringLiteral(recordId.ToString())}";

                        // filter for symbols
                        if (symbolMode == SymbolMode.Subset && symbolStreamList.Count > 0)
                        {
                            fluxCommand += " and r[\"_field\"] =~ /";
                            foreach (var symbol in symbolStreamList)
                            {
                                // only add symbol as fields in this filter statement when not tagged as Tag and RecordName, RecordID
                                if (!symbol.IsTag)
                                {
                                    // Field names are regex-escaped because they are matched
                                    // inside a Flux regex literal.
                                    fluxCommand += Regex.Escape(symbol.Name) + "|";
                                }
                            }
                            // delete | from string 
                            fluxCommand = fluxCommand[..^1];
                            fluxCommand += "/";
                        }
                        //Select all where timestamp matches and pivot to get rows for each value
                        fluxCommand += ")\r\n\t\t\t\t\t\t|> pivot(rowKey:[\"_time\"], columnKey: [\"_field\"], valueColumn: \"_value\")\r\n\t\t\t\t\t\t|> sort(columns: [\"_time\"], desc: false)";
                        
                        // Parallelisation of reading data from influxdb itself and parsing  
                        ParseTask = Task.Run(async () =>
                        {
                            await ParseData(reader, startTimestamp, endTimestamp, symbolStreamList, newHeader.CycleTime, cycleTime, newDataSize);
                        }, ct);

                        // These are reset before the query, because the callbacks below set and
                        // read them.
                        this._CurrentTimeStamp = 0;
                        bRecordsReceived = false;
                        //Querry
                        using (var client = new InfluxDBClient(InfluxOptions))
                        {
                            await client.GetQueryApi().QueryAsync(fluxCommand, (info) => NextRecord(info), (info) => FluxQueryErrorHandling(info), () => FluxQueryComplete(), Org, ct);
                        }   
                    }
                }
                catch (HttpException e)
                {
                    this.OnConnectionError(this, e.Message);
                    throw;
                }
                catch (Exception e)
                {
                    this.OnTraceMsgSend(e.Message + " | " + e.StackTrace);
                    // Errors other than HTTP errors are only logged. The method still waits for
                    // the parser and completes normally.
                    LogError("Error providing historical Stream: " + e.Message, "");
                }

                if (ParseTask != null)
                {
                    // The parser is awaited outside the try block, so reading does not finish
                    // before parsing has drained.
                    await ParseTask;
                }
            });
        }

        /// <summary>
        /// Called when <see cref="_GetStreamDataAsync(long, long, long, List{TcIoTSymbol}, SymbolMode, Guid, long, IDataStorageReader, System.Threading.CancellationToken)"/> receives a queried data row
        /// </summary>
        /// <param name="record">data row to parse</param>
        private void NextRecord(FluxRecord record)
        {
            // GetTimeInDateTime is assumed to be non-null for pivoted rows; a row without _time
            // would throw here.
            this._CurrentTimeStamp = record.GetTimeInDateTime().Value.ToFileTimeUtc();
            bRecordsReceived = true;
            AddItem(record);
        }

        /// <summary>
        /// Called when <see cref="_GetStreamDataAsync(long, long, long, List{TcIoTSymbol}, SymbolMode, Guid, long, IDataStorageReader, System.Threading.CancellationToken)"/> raises an exception
        /// </summary>
        /// <param name="exception">The exception written by the canceled task</param>
        private void FluxQueryErrorHandling(Exception exception)
        {
            LogError("InfluxTaskCancelled: " + exception.Message, "");
            this.readDataError = true;
        }

        /// <summary>
        /// Called when <see cref="_GetStreamDataAsync(long, long, long, List{TcIoTSymbol}, SymbolMode, Guid, long, IDataStorageReader, System.Threading.CancellationToken)"/> completes the querry to the InfluxDB
        /// </summary>
        private void FluxQueryComplete()
        {
            if (this.bRecordsReceived)
            {
                this.readDataDone = true;
            }
            else
            {
                LogError($"No Data available for Record from Measurement {this.InfluxStorageInfo.Alias} with id {RecInfo_Status.RecordID}", "");
                // Reporting zero for both timestamps tells listeners that no data exists for this
                // record.
                this.OnUpdateTimestamps(InfluxRecordInfo, 0, 0);
                this.readDataError = true;
            }
            this.bRecordsReceived = false;
            this._CurrentTimeStamp = 0;
        }

        /// <summary>
        /// Parse received queried influx data and add Datapoints
        /// </summary>
        /// <param name="dp">current Datapoint</param>
        /// <param name="symbol">current Symbol</param>
        /// <param name="sample">received Sample</param>
        /// <returns>parsed DataPoint</returns>
        private PointData ExtendDatapoint(PointData dp, SymbolParameter symbol, TcIoTBinaryStreamSample sample)
        {
            object value = GetObjectBySymbol(symbol, sample, DefaultDataTypeFlags);
            if (symbol.IsTag)
            {
                // A tag value is stored as a string, so its original type is not kept when it is
                // read back.
                return dp.Tag(symbol.Name, value.ToString());
            }
            return dp.Field(symbol.Name, value);
        }

        /// <summary>
        /// Implementation to delete data based on Datasize
        /// </summary>
        /// <param name="size">target datasize</param>
        /// <param name="newStartDateTime">set to current Starttimestamp in database</param>
        /// <returns>bool if deletion was success</returns>
        public override bool DeleteDataDataBased(long size, out DateTime newStartDateTime)
        {
            // Deleting by size is not supported; this always returns false.
            newStartDateTime = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Implementation to delete data based on timestamp
        /// </summary>
        /// <param name="olderThan">target timestamp</param>
        /// <param name="newStartDateTime">set to current Starttimestamp in database</param>
        /// <returns>bool if deletion was success</returns>
        public override bool DeleteDataTimeBased(long olderThan, out DateTime newStartDateTime)
        {
            newStartDateTime = DateTime.MinValue;

            //Delete Data older than olderThan
            DateTime currentEnd = DateTime.MinValue;
            try
            {
                currentEnd = DateTime.FromFileTime(this.EndTimestamp);
                // The end time is kept in local time; it is used as the query stop and as the
                // fallback result.
                currentEnd = currentEnd.ToLocalTime();
                // Deletion only happens when the record holds data (both ends set) and starts
                // before the cutoff; otherwise the end time is returned with false.
                if (this.StartTimestamp < olderThan && StartTimestamp > 0 && EndTimestamp > 0)
                {
                    //Query Data to find First TimeStamp > olderThan which will be set as new StartTimestamp
                    string fluxQuery = $@"from(bucket: {InfluxQueryHelper.QuoteStringLiteral(Bucket)}) 
							|> range(start: 0, stop:{currentEnd.ToString("o")})
							|> filter(fn: (r) => r._measurement == {InfluxQueryHelper.QuoteStringLiteral(InfluxStorageInfo.Alias)} and r.RecordID == {InfluxQueryHelper.QuoteStringLiteral(RecInfo_Status.RecordID.ToString())})
							|> keep(columns: [""_time""])
							|> group(columns: [""_measurement""])
							|> sort(columns: [""_time""], desc: false)
							|> first(column: ""_time"")";

                    string deletePredicate = InfluxQueryHelper.BuildDeletePredicate(InfluxStorageInfo.Alias, RecInfo_Status.RecordID.ToString());

                    using (var client = new InfluxDBClient(InfluxOptions))
                    {
                        if (olderThan > 0)
                        {
                            DateTime endTime = DateTime.FromFileTime(olderThan);

                            //Earliest Possible date needed for correct all data delete
                            client.GetDeleteApi().Delete(new DeletePredicateRequest(start: DateTimeOffset.FromUnixTimeSeconds(0).DateTime, stop: endTime, predicate: deletePredicate), Bucket, Org).Wait();
                        }

                        //SetNewStartDate.
                        var tables = client.GetQueryApi().QueryAsync(fluxQuery, Org).Result;
                        // where time == first(time)
                        if (tables.Count > 0 && tables[0].Records.Count > 0)
                        {
                            //UpdateInfo
                            DateTime first = tables[0].Records[0].GetTimeInDateTime().Value;
                            StartTimestamp = first.ToFileTimeUtc();
                            OnUpdateTimestamps(this.InfluxRecordInfo, StartTimestamp, 0, true);

                            //ReturnValue
                            newStartDateTime = first.ToLocalTime();
                        }
                    }
                }
                else
                {
                    newStartDateTime = currentEnd;
                    return false;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return true;
        }

        /// <summary>
        /// Implementation to check if connection to influx inst
        /// </summary>
        /// <returns>if background writing should retry sending data</returns>
        public override bool CheckConnection()
        {
            try
            {
                using (var client = new InfluxDBClient(InfluxOptions))
                {
                    // Blocking on the ping is acceptable here; any exception, including a timeout,
                    // counts as not connected.
                    return client.PingAsync().Result;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Implementation of parsed Data timestamp
        /// </summary>
        /// <param name="data">influxDB datarow</param>
        /// <returns>timestamp of row</returns>
        protected override long ParseDataTimestamp(object data)
        {
            if (data is FluxRecord record)
            {
                DateTime? time = record.GetTimeInDateTime();
                if (time != null)
                {
                    return ((DateTime)time).ToFileTimeUtc();
                }
            }
            // Zero is returned for anything that is not a FluxRecord or has no time.
            return 0;
        }

        /// <summary>
        /// Implementation of getting infos about the symbol from data row
        /// </summary>
        /// <param name="sym">symbol to lookup</param>
        /// <param name="data">data to search for check for symbol value</param>
        /// <returns>data</returns>
        protected override byte[] ParseDataValue(SymbolParameter sym, object data)
        {
            if (data is FluxRecord record)
            {
                return GetBytesByObject(sym, record.GetValueByKey(sym.Name));
            }
            return null;
        }
        /// <summary>
        /// Gets a header of current state
        /// </summary>
        /// <returns>TcIotBinaryStreamHeader object</returns>
        private TcIoTBinaryStreamHeader GetHeaderBytes()
        {
            TcIoTBinaryStreamHeader retval;
            try
            {
                // This throws if the stored layout is not a valid GUID string. The error is
                // wrapped with a "StorageProvider" prefix.
                var curLayout = new Guid(this.InfluxStorageInfo.Layout);
                var cycleTime = this.RecInfo_Status.CycleTime;
                var dataSize = (uint)this.InfluxStorageInfo.DataSize;
                retval = new TcIoTBinaryStreamHeader(0x01, 0x00, dataSize, TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_None, TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.SampleTimeStamp, cycleTime, curLayout, 0);
            }
            catch (Exception e)
            {
                throw new Exception("StorageProvider" + e.Message);
            }
            return retval;
        }
    }
}
