/*
 * Keeps one recording's samples in Azure append blobs and reads them back for a time range. On the
 * write path, buffered samples are written in batches into the current blob, and a new blob is
 * started once the span of buffered timestamps reaches MaxTimeRangePerFileInSek. The blob's
 * StartTimestamp and EndTimestamp metadata and the record's timestamps are updated at most every 5
 * seconds unless forced. On the read path, the blobs that overlap the range are put in order and
 * cut into chunks of whole samples, each with the first blob's 64-byte header in front, and handed
 * to a parse task that runs alongside. Two delete methods remove the oldest blobs by total size or
 * by end time, and report the start of the oldest remaining data.
 */
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Logging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication.AzureBlob;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Storage.Azure;

/// <summary>
/// Shares Header, iotBlobDataWriter and the timestamp fields between the buffering, writing and
/// closing methods, so CreateNewBlobDataWriter must run before _WriteToStore can read
/// Header.StreamStartTime.
/// </summary>
public class DataStorageItem_AzureBlob : DataStorageItem
{
    #region Members

    /// <summary>
    /// Used only to open the AzureStoreManager that removes this record when its data path holds no
    /// blobs.
    /// </summary>
    private Guid StorageGuid;

    /// <summary>
    /// Compared as ticks against the span from the blob's first sample to the latest one; when left
    /// at 0, that check is true for every buffered sample.
    /// </summary>
    public int MaxTimeRangePerFileInSek { get; set; }

    private AzureBlobRecordInfo AzureRecordInfo;

    /// <summary>
    /// Created once and then reused for every blob; a StreamStartTime of 0 tells _WriteToStore to
    /// create a new append blob.
    /// </summary>
    private TcIoTBinaryStreamHeader Header = null;

    private BlobContainerClient analyticsContainer;
    #endregion

    /// <summary>
    /// Lock object for AddDataBlobMetaData.
    /// </summary>
    private object objAddDataBlobMetaData = new object();
    /// <summary>
    /// Writer for the current append blob; it stays null until _WriteToStore has created a blob,
    /// and it is disposed and set to null each time a blob is closed.
    /// </summary>
    TcIoTAzureBlobDataWriter iotBlobDataWriter = null;
    /// <summary>
    /// Throttles UpdateTimeStamps to once every 5 seconds. A new one is started at the first sample
    /// of each blob.
    /// </summary>
    System.Diagnostics.Stopwatch sw_StoreChange = null;

    /// <summary>
    /// 0 means the current blob has not yet received a sample; CreateNewBlobDataWriter resets it to
    /// 0.
    /// </summary>
    private long blobFirstTimeStamp;
    /// <summary>
    /// Only 0 before the very first sample, so the first call of _BufferStreamData is what creates
    /// Header.
    /// </summary>
    private long blobLastTimeStamp;

    #region CTOR

    public DataStorageItem_AzureBlob(Guid storageGuid, 
                                     BlobContainerClient container, 
                                     AzureBlobRecordInfo recordInfo, 
                                     long maxWriteLength, 
                                     long minWritePeriodMs, 
                                     StorageUpdates storageUpdate)
        : base(storageUpdate, maxWriteLength, minWritePeriodMs)
    {
        this.StorageGuid = storageGuid;
        this.analyticsContainer = container;
        this.AzureRecordInfo = recordInfo;
    }

    #endregion

    /// <summary>
    /// Builds the status RecordInfo from the Azure record info, with the historical recording
    /// status always set to Undefined.
    /// </summary>
    protected override RecordInfo CreateRecordInfo_Status()
    {
        // AzureBlob
        HistoricalRecordingInfo storageRecordInfo = new HistoricalRecordingInfo(AzureRecordInfo.Storage.Topic,
                                                                   AzureRecordInfo.Storage.Layout,
                                                                   AzureRecordInfo.Storage.SystemID,
                                                                   AzureRecordInfo.Storage.Alias,
                                                                   AzureRecordInfo.Storage.StreamType,
                                                                   AzureRecordInfo.Storage.ID,
                                                                   HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                                                                   AzureRecordInfo.Storage.SystemIDAlias,
                                                                   AzureRecordInfo.Storage.SystemSource,
                                                                   AzureRecordInfo.Storage.LoggerStreamType);

        return new RecordInfo(AzureRecordInfo.ID, AzureRecordInfo.Alias, false, (uint)AzureRecordInfo.CycleTime, storageRecordInfo, AzureRecordInfo.Location);
    }

    /// <summary>
    /// Assumes every queued sample has the size of the first one, e.g. 10 queued samples of 48
    /// bytes give 480.
    /// </summary>
    public override long CurrentBufferLength
    { 
        get 
        {
            if (binStreamSampleQueue.Count > 0)
                return binStreamSampleQueue.Count * binStreamSampleQueue.First().SampleDataSize;
            else
                return 0;
        }
    }

    /// <summary>
    /// _CloseWritingBlob already disposes the writer and sets it to null, so the Dispose here runs
    /// only if that did not happen.
    /// </summary>
    public override void _Close()
    {
        _CloseWritingBlob("Recording Closed.");
        if (iotBlobDataWriter != null)
            iotBlobDataWriter.Dispose();
        if (sw_StoreChange != null)
            sw_StoreChange.Stop();
    }

    /// <summary>
    /// Tracks the current blob's time span before passing the sample on, so the blob is closed
    /// before the sample that reaches the limit is queued.
    /// </summary>
    protected override void _BufferStreamData(TcIoTBinaryStreamSample sample)
    {
        if (blobLastTimeStamp == 0)
        {
            // Erzeugt neuen DataBlobWriter. nach aufgabe des alten, falls vorhanden
            CreateNewBlobDataWriter();
        }

        // First sample of a new blob: its timestamp starts the time range, and the throttle
        // stopwatch starts only now.
        if (blobFirstTimeStamp == 0)
        {
            blobFirstTimeStamp = sample.Timestamp;

            // Erst jetzt starten des Timers zur Zeitmessung auf evtl.dauerhaft still stehende Tasks
            sw_StoreChange = new System.Diagnostics.Stopwatch();
            sw_StoreChange.Start();
        }

        blobLastTimeStamp = sample.Timestamp;

        // Timestamps are in 100 ns ticks, e.g. MaxTimeRangePerFileInSek = 3600 gives a limit of
        // 36,000,000,000 ticks.
        if ((blobLastTimeStamp - blobFirstTimeStamp) >= TimeSpan.FromSeconds(this.MaxTimeRangePerFileInSek).Ticks)
        {
            base.CloseWritingBlob("MaxTimeRangePerFile in sec reched.");
        }

        base._BufferStreamData(sample);
    }


    /// <summary>
    /// End timestamp of the last chunk handed to AddItem while a read runs; it is set back to 0
    /// when the read finishes.
    /// </summary>
    private long streamData_CurrTimestamp = 0;
    public override long StreamData_CurrTimestamp
    { get { return streamData_CurrTimestamp; } }

    /// <summary>
    /// Runs on the thread pool. It gets the blobs under DataPath, keeps those overlapping the
    /// range, sorts them by time and streams them in chunks. ParseData consumes the chunks
    /// concurrently, and the returned task completes only after that parse task.
    /// </summary>
    protected override Task _GetStreamDataAsync(long startTimestamp, 
                                                long endTimestamp, 
                                                long recordId, 
                                                List<TcIoTSymbol> symList, 
                                                SymbolMode symbolMode, 
                                                Guid layout, 
                                                long userSampleTime, 
                                                IDataStorageReader reader, 
                                                CancellationToken ct)
    {
        return Task.Run(async () =>
        {
            Task? _awaitParseTask = null;
            try
            {
                // Reset so consumers see the read as running until readDataDone is set at the end.
                readDataDone = false;

                // The prefix always ends in "/", so only blobs inside this record's folder are
                // listed, together with their metadata.
                Pageable<BlobItem> blobs = this.analyticsContainer.GetBlobs(BlobTraits.Metadata, BlobStates.None, AzureRecordInfo.DataPath.EndsWith(@"/") ? AzureRecordInfo.DataPath : AzureRecordInfo.DataPath + @"/");

                // An empty data path means the record has no data left, so it is removed from the
                // management table and reported as deleted.
                if (!blobs.Any())
                {
                    LogWarning("Error getting data, because no Data available at Path " + AzureRecordInfo.DataPath);
                    try
                    {
                        AzureStoreManager man = new AzureStoreManager(this.StorageGuid.ToString(), ASPDefinitions.sConfigFolderPath);
                        man.DeleteRecord(AzureRecordInfo.ID);

                        LogInfo($"Successfully deleted missing Record {AzureRecordInfo.Alias}[{AzureRecordInfo.ID}].");
                        OnStoreChanges(RecordStatus.Deleted);
                    }
                    catch (Exception ex)
                    {
                        LogError($"Error deleting unavailable record {AzureRecordInfo.Alias}[{AzureRecordInfo.ID}] from Management Table: {ex.Message}", "");
                    }
                    // Returns without reaching the readDataDone assignment at the end of the
                    // lambda.
                    readDataError = true;
                    return;
                }

                // ist im Container in diesem Record etwas vorhanden?
                List<BlobClient> blobList = new List<BlobClient>();

                int itemCount = 0;
                foreach (var item in blobs)
                {
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }

                    // With the new structure only ".tay" blobs are read; with the old structure
                    // every blob in the path counts.
                    if (AzureRecordInfo.OldDataStructure || item.Name.EndsWith(".tay"))
                    {
                        // Nur zur Sicherheit, falsch platzierte Datenblobs im Datenpfad zu überspringen (evtl? manuell hinzugefügt?)

                        Logging.LoggingManager.LogLine(Logging.Severity.Info, "TwinCAT Analytics StorageProvider Stores: " + item.Name);

                        // long.Parse throws if a blob's metadata lacks the key or still holds a
                        // placeholder such as "notStarted"; the outer catch then ends the read
                        // with readDataError set.
                        long dataBlobStartTimestamp = long.Parse(item.Metadata["StartTimestamp"]);
                        long dataBlobEndTimestamp = long.Parse(item.Metadata["EndTimestamp"]);
                        // Together the branches keep a blob whose start is before endTimestamp and
                        // whose end is after startTimestamp. For the range 100–200: 50–150 and
                        // 150–250 are kept, 20–100 and 200–300 are not.
                        if (dataBlobStartTimestamp >= startTimestamp)
                        {
                            if (dataBlobEndTimestamp < endTimestamp)
                            {
                                // Blob ist im Datenbereich
                                blobList.Add(analyticsContainer.GetBlobClient(item.Name));
                            }
                            else
                            {
                                if (dataBlobStartTimestamp < endTimestamp)
                                {
                                    // Blob anfang liegt im Datenbereich, Ende endet nach Datenbereich
                                    blobList.Add(analyticsContainer.GetBlobClient(item.Name));
                                }
                            }
                        }
                        else
                        {
                            if (dataBlobEndTimestamp > startTimestamp)
                            {
                                // Blob Beginnt vor Datenbereich aber innerhalb --> end liegt innerhalb des Datenbereichs
                                blobList.Add(analyticsContainer.GetBlobClient(item.Name));
                            }
                        }
                        itemCount++;
                    }
                }

                // Die gefunden Blobs in ihre richtige Abfolge bringen (Anhand des hexadezimalen Zeitstempels im Blob-Name)
                if (AzureRecordInfo.OldDataStructure)
                {
                    // Old-structure blobs are ordered by the number left after removing "data"
                    // from the last path segment, so data2 comes before data12, which a name
                    // comparison would not give.
                    blobList.Sort((blob1, blob2) =>
                    {
                        if (blob1 == null && blob2 == null)
                            return 0;  
                        else if (blob1 == null)
                            return -1;
                        else if (blob2 == null)
                            return 1; 
                        else
                        {
                            string[] splitBlob1 = blob1.Name.Split(["/"], StringSplitOptions.RemoveEmptyEntries);
                            string[] splitBlob2 = blob2.Name.Split(["/"], StringSplitOptions.RemoveEmptyEntries);
                            int x = int.Parse(splitBlob1[splitBlob1.Length-1].Replace("data", ""));
                            int y = int.Parse(splitBlob2[splitBlob2.Length-1].Replace("data", ""));
                            return x.CompareTo(y);
                        }
                    });
                }
                else
                {
                    // New-structure blobs are ordered by their full names using string.CompareTo.
                    blobList.Sort((x, y) =>
                    {
                        return x.Name.CompareTo(y.Name);    
                    });
                }


                if (blobList.Count > 0)
                {
                    // readSize stays 0 until the first blob's header has been read.
                    uint dataSize = 0;
                    int readSize = 0;

                    foreach (TcIoTSymbol sym in symList)
                    {
                        // Bytes per sample for the requested symbols; if symList is empty, the
                        // header's DataSize is used instead.
                        dataSize += (uint)sym.Size;
                    }
                    // Filled once from the first blob and then put in front of every chunk, so
                    // each chunk is a complete stream with a header.
                    byte[] headerBytes = new byte[64];
                    for (int i = 0; i < blobList.Count; i++)
                    {
                        if (ct.IsCancellationRequested)
                        {
                            return;
                        }

                        using System.IO.Stream blobStream = await blobList[i].OpenReadAsync();
                        try
                        {
                            // Header parsing, reader setup and the parse task start only once,
                            // from the first blob's 64-byte header. Every later blob skips this,
                            // and its leading bytes are read as plain data.
                            if (_awaitParseTask == null)
                            {
                                await blobStream.ReadExactlyAsync(headerBytes, 0, headerBytes.Length);

                                // Header
                                using TcIoTBinaryStreamHeader header = new TcIoTBinaryStreamHeader(headerBytes);

                                if (dataSize == 0)
                                {
                                    dataSize = header.DataSize;
                                }

                                uint cycletime = header.CycleTime;
                                // Example: userSampleTime = 10 ms gives a cycle time of 100,000.
                                if (userSampleTime > 0)
                                {
                                    // usersampletim in msec-> cycletime in 100 nsec
                                    cycletime = (uint)(userSampleTime * 10000); 
                                }

                                // möglichst große blocks
                                int maxReadSize = 512000;
                                // A read holds only whole samples of at most about 512000 bytes,
                                // e.g. 100-byte samples give 5120 samples = 512000 bytes, 300-byte
                                // samples give 1706 samples = 511800 bytes.
                                int chunkedDataElementSize = (int)(header.SampleHeadSize + header.DataSize);
                                int blocks = maxReadSize / chunkedDataElementSize;
                                readSize = blocks * chunkedDataElementSize;

                                // This header describes the data the reader will parse, using the
                                // chosen data size and cycle time rather than the values stored in
                                // the blob.
                                reader.Header = new TcIoTBinaryStreamHeader(
                                    fileMarker: 1,
                                    version: 1,
                                    dataSize: dataSize,
                                    compression: (TcIoTBinaryStreamHeader.AnalyticsCompressionMethod)1,
                                    dtTag: TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.SampleTimeStamp,
                                    cycleTime: cycletime,
                                    ams: layout,
                                    streamStartTime: 0);

                                // The parse runs in the background while the chunks below are
                                // added, and is awaited at the end of the read.
                                _awaitParseTask = Task.Run(async () =>
                                {
                                    await base.ParseData(reader, startTimestamp, endTimestamp, symList, cycletime, dataSize);
                                });
                            }
                            byte[] arrReadData = new byte[readSize];
                            while (blobStream.Position < blobStream.Length && !ct.IsCancellationRequested)
                            {
                                using (MemoryStream arrData = new MemoryStream())
                                {
                                    // Every chunk begins with the same 64 header bytes, followed
                                    // by the sample data read from the blob.
                                    arrData.Write(headerBytes);

                                    // The last chunk of a blob takes only the bytes that remain,
                                    // so it can be shorter than readSize.
                                    if (readSize > (blobStream.Length - blobStream.Position))
                                    {
                                        arrReadData = new byte[blobStream.Length - blobStream.Position];
                                    }
                                    else
                                    {
                                        arrReadData = new byte[readSize];
                                    }

                                    await blobStream.ReadExactlyAsync(arrReadData, 0, arrReadData.Length);
                                    arrData.Write(arrReadData);

                                    Logging.LoggingManager.LogLine(Logging.Severity.Info, "TwinCAT Analytics StorageProvider Stores: Read from Cloud Size:" + arrData.Length.ToString());

                                    // The second argument is false; the chunk's EndTimestamp
                                    // becomes the read progress exposed by
                                    // StreamData_CurrTimestamp.
                                    var _s = new TcIoTBinaryStream(arrData.ToArray(), false);

                                    streamData_CurrTimestamp = _s.EndTimestamp;

                                    AddItem(_s);
                                }
                            }
                        }
                        finally 
                        {
                            blobStream?.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnTraceMsgSend(ex.Message + " | " + ex.StackTrace);
                LogWarning("Error getting data: " + ex.Message);
                this.readDataError = true;
            }
            // Reached after a normal finish or a caught exception, but not after a return on
            // cancellation or on a missing data path.
            this.readDataDone = true;
            streamData_CurrTimestamp = 0;

            // Keeps the returned task running until ParseData has consumed every chunk that was
            // added.
            if (_awaitParseTask != null)
                await _awaitParseTask;
        });
    }

    /// <summary>
    /// Deletes the oldest blobs until the total size fits in sizeMB, but never the newest blob. It
    /// reports the StartTimestamp of the oldest remaining blob as a file time and returns whether
    /// anything was deleted.
    /// </summary>
    public override bool DeleteDataDataBased(long sizeMB, out DateTime newStartDateTime)
    {
        newStartDateTime = DateTime.MinValue;

        // Terminierung: Nichts zu deleten oder genug zu next StartDateTime
        List<KeyValuePair<string, (double, string)>> _blobSizesInKB = new List<KeyValuePair<string, (double, string)>>();
        double _overallBlobSize = 0;
        // The "/" delimiter lists only the direct children of the data path; folder entries are
        // skipped by the IsBlob check.
        var hierarchyItems = this.analyticsContainer.GetBlobsByHierarchy(global::Azure.Storage.Blobs.Models.BlobTraits.Metadata,
                                                                         global::Azure.Storage.Blobs.Models.BlobStates.None,
                                                                         "/",
                                                                         this.AzureRecordInfo.DataPath.EndsWith("/") ? this.AzureRecordInfo.DataPath : this.AzureRecordInfo.DataPath + "/");

       
        foreach (var item in hierarchyItems)
        {
            if (item.IsBlob == true)
            {
                // Sizes are summed in KB and compared with sizeMB * 1024, so both sides use the
                // same unit.
                double _blobSizeInKB = (item.Blob.Properties.ContentLength.Value / 1024.0);
                _overallBlobSize = _overallBlobSize + _blobSizeInKB;
                _blobSizesInKB.Add(new KeyValuePair<string, (double, string)>(item.Blob.Name, (_blobSizeInKB, item.Blob.Metadata["StartTimestamp"])));
            }
        }

        if (AzureRecordInfo.OldDataStructure == true)
        {
            // The key is the full blob name. The sort uses the integer after removing "data" from
            // its last segment.
            _blobSizesInKB.Sort((KeyValuePair<string, (double, string)> x, KeyValuePair<string, (double, string)> y) =>
            {
                int iblob1StringSegment = int.Parse(x.Key.Substring(x.Key.LastIndexOf('/') + 1).Replace("data", ""));
                int iblob2StringSegment = int.Parse(y.Key.Substring(y.Key.LastIndexOf('/') + 1).Replace("data", ""));

                if (iblob1StringSegment > iblob2StringSegment)
                    return 1;
                else if (iblob1StringSegment < iblob2StringSegment)
                    return -1;
                else
                    return 0;
            });
        }
        else
        {
            // The new structure is ordered by full blob name, the same as on the read path.
            _blobSizesInKB.Sort((KeyValuePair<string, (double, string)> x, KeyValuePair<string, (double, string)> y) =>
            {
                return x.Key.CompareTo(y.Key);
            });
        }

        int i = 0;
        bool deletedSomething = false;
        bool onlyBlobLeft = false;
        long startTimestamp = 0;
        foreach (var item in _blobSizesInKB)
        {
            // Example: sizeMB = 1 with blobs of 600, 500 and 400 KB (total 1500). The first blob
            // is deleted, leaving 900 KB, so the second blob's StartTimestamp becomes the new
            // start.
            if (_overallBlobSize > (sizeMB * 1024))
            {
                i++;
                // i reaches the count only at the last blob, which is kept and marked as the only
                // one left.
                if (i < _blobSizesInKB.Count)
                {
                    // Nur die obersten löschen (erzeugt sonst die Gefahr dass wir , nachdem ein Blob gelöscht wurde, wir auf einmal, ohne es zu merken, in einem anderen Blob schreiben wollen)
                    BlobClient blob = analyticsContainer.GetBlobClient(item.Key);
                    if (blob != null)
                    {
                        blob.DeleteIfExists();
                        deletedSomething = true;
                    }
                }
                else
                {
                    onlyBlobLeft = true;
                }
                // The size is subtracted even when the last blob is kept, so the loop moves on
                // instead of deleting it.
                _overallBlobSize = _overallBlobSize - item.Value.Item1;
            }
            else
            {
                if (startTimestamp != 0)
                {
                    // Bei mehreren Blobs den ersten StartTimestamp ermitteln, da dieser dann auch -wie beabsichtigt- an das Recordinfo übergeben wird
                    break;
                }
                else
                {
                    // Start Timestamp des ältesten verbleibenden Blobs als NewStart neu eintragen, da nicht der Record(InfoRecord und DetailRecord) -- Begin Time sondern der Record blob.
                    startTimestamp = long.Parse(item.Value.Item2);
                }
                // Only the first blob under the limit is looked at, since it is the oldest one
                // left.
                break;
            }
        }

        // The new start comes from the oldest remaining blob or, when only the last blob is left,
        // from the record's current start.
        bool newStartDateTimeAvailable = (startTimestamp != 0) || (onlyBlobLeft == true);

        // Forces the record's start onto the oldest remaining blob without waiting for the
        // throttle, and blocks until the metadata update is done.
        if (deletedSomething == true && (newStartDateTimeAvailable == true))
        {
           UpdateTimeStamps(startTimestamp, this.RecInfo_Status.EndTimestampTicks, skipTimer: true, forceStartUpdate : true).GetAwaiter().GetResult();
        }

        if (newStartDateTimeAvailable == true)
        {
            long newStart;
            if (startTimestamp != 0)
                newStart = startTimestamp; // StartTimestamp des ältesten verbleibenden Blobs
            else
                newStart = this.RecInfo_Status.StartTimestampTicks; // default

            try
            {
                // Timestamps are Windows file times (100 ns since 1601 UTC); a value out of range
                // throws, and MinValue is returned instead.
                newStartDateTime = DateTime.FromFileTime(newStart);
            }
            catch
            {
                newStartDateTime = DateTime.MinValue;
            }
        }

        return deletedSomething;
    }

    /// <summary>
    /// Deletes every data blob whose EndTimestamp is before olderThan, and reports the earliest
    /// StartTimestamp among the blobs it keeps.
    /// </summary>
    public override bool DeleteDataTimeBased(long olderThan, out DateTime newStartDateTime)
    {
        newStartDateTime = DateTime.MinValue;

        long startTimestamp = 0;
        bool deletedSomething = false;

        foreach (var item in analyticsContainer.GetBlobsByHierarchy(BlobTraits.Metadata, BlobStates.None, "/", this.AzureRecordInfo.DataPath.EndsWith(@"/") ? this.AzureRecordInfo.DataPath : this.AzureRecordInfo.DataPath + @"/"))
        {
            if (item.IsBlob == true)
            {
                // Uses the same blob filter as the read path.
                if (this.AzureRecordInfo.OldDataStructure == true || ((this.AzureRecordInfo.OldDataStructure == false) && (item.Blob.Name.EndsWith(".tay") == true)))
                {
                    long _endTimestamp;

                    // A placeholder such as "notStopped" fails TryParse, so a blob that is still
                    // open is neither deleted nor counted; a missing key makes the indexer throw.
                    bool convertEndTimestamp = long.TryParse(item.Blob.Metadata["EndTimestamp"], out _endTimestamp);
                    if (convertEndTimestamp == true)
                    {
                        // Example: olderThan = 1000, with blobs ending at 500, 900 and 1500 (the
                        // last starting at 950): two are deleted and 950 becomes the new start.
                        if (_endTimestamp < olderThan)
                        {
                            // Nur die obersten löschen (erzeugt sonst die Gefahr dass wir , nachdem ein Blob gelöscht wurde, wir auf einmal, ohne es zu merken, in einem anderen Blob schreiben wollen)
                            BlobClient blob = analyticsContainer.GetBlobClient(item.Blob.Name);
                            if (blob != null)
                            {
                                blob.DeleteIfExists();
                                deletedSomething = true;
                            }
                        }
                        else
                        {
                            // Start timestamp ermitteln
                            long _startTimestamp = 0;
                            bool converstartTimestamp = long.TryParse(item.Blob.Metadata["StartTimestamp"], out _startTimestamp);
                            if (converstartTimestamp == true)
                            {
                                // Keeps the smallest parsed start among the remaining blobs, since
                                // listing order is not used here.
                                if ((startTimestamp == 0) || (_startTimestamp <= startTimestamp))
                                {
                                    startTimestamp = _startTimestamp;
                                }
                            }
                        }
                    }
                }
            }
        }

        if (startTimestamp != 0)
        {
            // Bei mehreren Blobs den ersten StartTimestamp ermitteln, da dieser dann auch -wie beabsichtigt- an das Recordinfo übergeben wird
            try
            {
                newStartDateTime = DateTime.FromFileTime(startTimestamp);
            }
            catch
            {
                newStartDateTime = DateTime.MinValue;
            }
        }

        // Forces the record's start onto the oldest remaining blob and blocks until the update
        // completes.
        if (deletedSomething == true && (startTimestamp != 0))
        {
            UpdateTimeStamps(startTimestamp, this.RecInfo_Status.EndTimestampTicks, skipTimer: true, forceStartUpdate : true).GetAwaiter().GetResult();
        }

        return deletedSomething;
    }

    /// <summary>
    /// Always reports a connection without contacting Azure.
    /// </summary>
    public override bool CheckConnection()
    {
        return true;
    }

    #region Helpers
    /// <summary>
    /// Closes off the current blob so the next write starts a new one. The old writer's last sample
    /// time goes to the record's end timestamp, and the writer is disposed. Header start and stop
    /// are set to 0, and the first-sample marker is reset.
    /// </summary>
    void CreateNewBlobDataWriter()
    {
        if (iotBlobDataWriter != null)
        {
            // bei Blob Wechsel, den alten ordentlich freigeben (Upload ggf. anstoßen)
            // Statistik updaten, alten Blob abschließen

            base.UpDateReordInfo_Timestamps(0, iotBlobDataWriter.LastSampleTime, false, true); // letzten Timestamp merken im Datenstrom (vorm Blockwechsel auf 0 gesetzt) 

            iotBlobDataWriter.Dispose();
            iotBlobDataWriter = null;
        }

        // Guid.Parse throws if the stored layout is not a valid Guid.
        if (Header == null)
        {
            Header = new TcIoTBinaryStreamHeader(
                fileMarker: 1,
                version: 0,
                dataSize: (uint)AzureRecordInfo.Storage.DataSize,
                compression: TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_None,
                dtTag: TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.SampleTimeStamp,
                cycleTime: (uint)AzureRecordInfo.CycleTime,
                ams: Guid.Parse(AzureRecordInfo.Storage.Layout),
                streamStartTime: 0);
        }
        // A StreamStartTime of 0 makes the next _WriteToStore create a new append blob named after
        // its first timestamp.
        Header.StreamStartTime = 0;
        Header.StreamStopTime = 0;
        /// damit  kann man wenigstens erkennen, ob es schon mal einen Block gab
        blobFirstTimeStamp = 0;
    }
    /// <summary>
    /// Writes the blob metadata and the record timestamps only if 5 seconds have passed on
    /// sw_StoreChange or skipTimer is set. Before the stopwatch exists, only skipTimer can start an
    /// update.
    /// </summary>
    async Task UpdateTimeStamps(long firstTimestamp, long lastTimestamp, bool skipTimer = false, bool forceStartUpdate = false)
    {
        // The non-short-circuit | evaluates both sides; the result is the same as with ||.
        if (((sw_StoreChange != null) && (sw_StoreChange.Elapsed.TotalSeconds >= 5)) | skipTimer)
        {
            await AddDataBlobMetaData(firstTimestamp, lastTimestamp);
            base.UpDateReordInfo_Timestamps(firstTimestamp, lastTimestamp, forceStartUpdate, true);

            // Restarting here makes the next unforced update wait another 5 seconds.
            if (sw_StoreChange != null)
                sw_StoreChange.Restart();
        }
    }

    /// <summary>
    /// Korrekrtur EndeTimestamp Meta DataBlob (kommt beim Anlegen des DataBlob vom IOTToolKit falsch -> checken, ggf. Update!)
    /// </summary>
    Task AddDataBlobMetaData(long firstTimestamp, long lastTimestamp)
    {
        // The lock covers reading the properties and starting SetMetadataAsync; the returned task
        // finishes outside it.
        lock (objAddDataBlobMetaData)
        {
            if (iotBlobDataWriter != null)
            {
                if (iotBlobDataWriter.DataBlobClient != null)
                {
                    IDictionary<string, string> metaData = iotBlobDataWriter.DataBlobClient.GetProperties().Value.Metadata;

                    // A blob without the keys gets the placeholders plus the alias, so the checks
                    // below find the keys.
                    if (!metaData.ContainsKey("StartTimestamp"))
                    {
                        metaData.Add("StartTimestamp", "notStarted");
                        metaData.Add("EndTimestamp", "notStopped");
                        metaData.Add("Alias", this.AzureRecordInfo.Alias); // zu Diagnostik und  ggf. Wiederherstellung
                    }

                    // The start is written only once, replacing the placeholder, while the end
                    // below is replaced on every update.
                    if (metaData["StartTimestamp"] == "notStarted")
                    {
                        metaData["StartTimestamp"] = firstTimestamp.ToString();
                    }
                    metaData["EndTimestamp"] = lastTimestamp.ToString();

                    // Sends the whole metadata dictionary back, which replaces the blob's
                    // metadata.
                    return iotBlobDataWriter.DataBlobClient.SetMetadataAsync(metaData);
                }
            }
        }
        return Task.CompletedTask;
    }


    /// <summary>
    /// Blocks while any samples the writer still holds are written, then prepares a new blob, so
    /// the next write goes to a new file.
    /// </summary>
    public override void _CloseWritingBlob(string blobMsg)
    {

        // iotBlobDataWriter stays null until the first write has created a blob.
        if (iotBlobDataWriter?.SampleCount > 0)
        {
            // schreibt direkt, da _CloseWritingBlob eh aus dem  Loop heraus/ nur kleiner Teil des Frames genutzt
            WriteToStore(default).Wait();
        }
        CreateNewBlobDataWriter();
    }

    /// <summary>
    /// Runs on the thread pool. It creates the blob on the first write after a close, empties the
    /// whole queue into the writer, flushes, and then updates the metadata and timestamps.
    /// </summary>
    public override Task _WriteToStore(CancellationToken token)
    {
        return Task.Run(async () =>
        {
            // firstTimestamp and lastTimestamp come from the queue as it is before dequeuing;
            // samples added during the loop are written too, but do not change lastTimestamp.
            if (binStreamSampleQueue.Any())
            {
                long firstTimestamp = binStreamSampleQueue.First().Timestamp;
                long lastTimestamp = binStreamSampleQueue.Last().Timestamp;

                bool first = false;
                // First write into a new blob: the blob name is built from the first sample's
                // timestamp, and the timestamp update further down is forced.
                if (this.Header.StreamStartTime == 0)
                {
                    first = true;
                    this.Header.StreamStartTime = firstTimestamp;
                    this.Header.StreamStopTime = lastTimestamp;
                    AliasNameValidator.TrySanitizePathSegment(this.AzureRecordInfo.Alias, out var saneAlias);

                    AppendBlobClient blobAppend = analyticsContainer.GetAppendBlobClient(this.AzureRecordInfo.DataPath + "/" +
                                                                                         TcIoTAzureBlobDataWriter.CreateDataFileName(saneAlias, 
                                                                                                                                     Header.StreamStartTime, 
                                                                                                                                     Header.IsDcTime()));

                    // The placeholder metadata marks the blob as not yet started;
                    // AddDataBlobMetaData replaces it with real timestamps.
                    blobAppend.CreateIfNotExists();

                    IDictionary<string, string> metaData = new Dictionary<string, string>();

                    metaData.Add("StartTimestamp", "notStarted");
                    metaData.Add("EndTimestamp", "notStopped");
                    blobAppend.SetMetadata(metaData);

                    iotBlobDataWriter = new TcIoTAzureBlobDataWriter(blobAppend, Header, 8, 100);
                }

                // Drains the queue until TryDequeue fails, so samples queued while writing are
                // also written.
                if (this.Header is not null && iotBlobDataWriter is not null)
                {
                    while (true)
                    {
                        if (!binStreamSampleQueue.TryDequeue(out TcIoTBinaryStreamSample outSample))
                        {
                            break; // queue.dry
                        }

                        iotBlobDataWriter.Write(outSample);
                    }
                }

                // Stream oder Buffer?
                await iotBlobDataWriter.FlushAsync();

                iotBlobDataWriter.ResetDataBlobStream();
                
                // Erstinitial AddMetaData setzen, beim Init 
                await UpdateTimeStamps(this.Header.StreamStartTime, lastTimestamp, skipTimer: first);
            }
        });
    }



    #endregion Helper
}
