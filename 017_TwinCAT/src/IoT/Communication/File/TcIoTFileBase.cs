/*
 * Opens a folder that holds one description file (*.tad), one symbol file (*.tas) and data files
 * with the configured extension, and keeps the data file names, without extension, in a sorted
 * set. Init works out the folder and the margin, then Update calls Reset and _Update to list the
 * files; when a symbol file exists, a background thread can open each data file and then builds
 * records on that same thread through _CreateRecordInfo. Readers such as DataList, DataFileCount
 * and GetSubDataList block in WaitForDataList until the listing is marked done, and Records blocks
 * until record creation ends, starting it if needed. Data file objects come from _CreateDataFile,
 * are registered in _DataDict under an increasing handle and leave it when they raise Disposed, so
 * callers must dispose what they receive. Time-range queries turn FILETIME values into names of
 * the form Analytics-yyyy-MM-ddTHH-mm-ss[-fff][#record] and widen the selection with neighbouring
 * files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using TwinCAT.IoT.Communication.DataBase;

namespace TwinCAT.IoT.Communication.File
{
    public class TcIoTFileBase : IDisposable, ITcIoTFile
    {
        /// <summary>
        /// Shared empty result that Records returns when _Records is null, so callers never get
        /// null.
        /// </summary>
        private static readonly System.Collections.ObjectModel.ReadOnlyCollection<Record> EmptyRecords = new List<Record>().AsReadOnly();
        /// <summary>
        /// Serialises Update calls, so one reset-and-relist cannot run inside another.
        /// </summary>
        private object updateLock = new object();
        /// <summary>
        /// Guards handleCounter and _DataDict in both _CreateDataFile and DataFile_Disposed, which
        /// can run on the background threads as well as on caller threads.
        /// </summary>
        private object objGetDataFileLock = new object();
        /// <summary>
        /// Data file names without extension, ordered by the set's default string comparer. Names
        /// start with a timestamp, so this order is also time order, and GetSubDataList relies on
        /// it for range views.
        /// </summary>
        private SortedSet<string> _SortedAlyDataFiles;
        /// <summary>
        /// Set when listing ends, or by Init's finally block when no listing happened;
        /// WaitForDataList polls this flag.
        /// </summary>
        private bool sortedSetCreated;
        /// <summary>
        /// Data file objects handed out and not yet disposed, keyed by the handle given in
        /// _CreateDataFile.
        /// </summary>
        private Dictionary<uint, ITcIoTFile_Data> _DataDict = new Dictionary<uint, ITcIoTFile_Data>();
        /// <summary>
        /// Cancellation source and thread of the listing pass started by CreateDataList, which also
        /// runs record creation when asked to.
        /// </summary>
        private System.Threading.CancellationTokenSource _ctsData;
        private System.Threading.Thread _threadData;
        /// <summary>
        /// Records from the last record pass; CreateRecordInfo clears the list and then replaces it
        /// as a whole.
        /// </summary>
        private List<Record> _Records = new List<Record>();
        /// <summary>
        /// Together with recordCreating this lets the Records getter tell "built", "being built"
        /// and "not started" apart.
        /// </summary>
        private bool recordInfoCreated;
        private bool recordCreating;
        /// <summary>
        /// Cancellation source and thread of a record pass started on its own by the Records
        /// getter.
        /// </summary>
        private System.Threading.CancellationTokenSource _ctsRec;
        private System.Threading.Thread _threadRec;
        /// <summary>
        /// Passed to record creation so that each record also carries the names of its files.
        /// </summary>
        private bool recordWithFileList;
        private object objGetGlobalRecGenMargin = new object();
        /// <summary>
        /// Increased before each data file object is built, so the first handle is 1; used as the
        /// key into _DataDict.
        /// </summary>
        private uint handleCounter;
        /// <summary>
        /// Cached result of CheckDataFileNames. Unknown means nothing could be determined yet, so
        /// the check runs again on the next call.
        /// </summary>
        private AlyDataFileNameType _dataFileType;
        public delegate void UpdateProgressDel(Int32 Persentage);

        public event EventHandler RecordChanged;

        /// <summary>
        /// A negative recordGenerationMargin_ns, including the default -1, makes Init read the
        /// margin from the global settings file instead.
        /// </summary>
        public TcIoTFileBase(string path, bool readData = true, bool createRecordInfo = true, bool onlyOnDisk = false,
            bool withRecordFileList = false, long recordGenerationMargin_ns = -1L,
            TcIoTFile_DataFileType dataFileType = TcIoTFile_DataFileType.Tay)
        {
            Init(path, readData, createRecordInfo, onlyOnDisk,
                withRecordFileList, recordGenerationMargin_ns < 0 ,recordGenerationMargin_ns, "",
                dataFileType);
        }

        public TcIoTFileBase(string path, TcIoTFileSettingsEx settings)
        {
            // DataProcessing equal to OnDisk maps to onlyOnDisk; every other setting is passed on
            // unchanged.
            Init(path, settings.ReadData, settings.CreateRecordInfo, settings.DataProcessing == DataProcessingType.OnDisk,
                settings.RecordInfoContainsFileList, settings.UseGloblRecordGenMargin, settings.RecordGenerationMargin,
                settings.BaseTypesPath, settings.DataFileType);
        }

        /// <summary>
        /// Path without FolderName
        /// </summary>
        public string Path { get; private set; }
        /// <summary>
        /// Without Path
        /// </summary>
        public string Folder { get; private set; }
        public bool OnlyOnDisk { get; private set; }
        private string BaseTypesPath { get; set; }
        public TcIoTFile_DataFileType DataFileType { get; private set; }
        public string DataFileExtension { get; private set; }

        /// <summary>
        /// WithRecordName can be combined with one timestamp flag, for example WithRecordName |
        /// UtcTimestamp for names that carry a '#' suffix and a UTC time.
        /// </summary>
        [Flags]
        public enum AlyDataFileNameType
        {
            Unknown = 0x0,
            UtcTimestamp = 0x1,
            FileTimeTimestamp = 0x2,
            WithRecordName = 0x4
        }

        public TcIoTFile_DescriptionEx Description { get; private set; }
        /// <summary>
        /// Null while no symbol file has been loaded.
        /// </summary>
        public TwinCAT.IoT.Communication.Stream.TcIoTSymbolStream SymbolInfo { get { return this.Symbols?.SymbolInfo; } }

        public TcIoTFile_SymbolsEx Symbols { get; private set; }
        protected SortedSet<string> SortedAlyDataFiles { get { return this._SortedAlyDataFiles; } }
        /// <summary>
        /// Each step waits for the listing, then builds a new data object with its header read; the
        /// caller owns every yielded object and must dispose it to remove it from _DataDict.
        /// </summary>
        public IEnumerable<ITcIoTFile_Data> DataList
        {
            get
            {
                this.WaitForDataList();
                if (this._SortedAlyDataFiles != null)
                {
                    foreach (string item in this._SortedAlyDataFiles)
                    {
                        yield return this.GetTcIoTFile_Data(item);
                    }
                }
            }
        }
        /// <summary>
        /// Polls every 100 ms with no timeout. It returns only because Init's finally block sets
        /// the flag even when no listing took place.
        /// </summary>
        private void WaitForDataList()
        {
            while (this.sortedSetCreated != true)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// returns count of files at creation time
        /// </summary>
        public Int32 DataFileCount
        {
            get
            {
                // The count is taken from the set as listed; files added to the folder later show
                // up only after Update.
                this.WaitForDataList();
                if (this._SortedAlyDataFiles == null)
                {
                    return 0;
                }
                return this._SortedAlyDataFiles.Count;
            }
        }

        /// <summary>
        /// Yields only the sorted names and opens no data files, so nothing has to be disposed.
        /// </summary>
        public IEnumerable<string> AlyDataFileNames
        {
            get
            {
                this.WaitForDataList();
                foreach (string item in this._SortedAlyDataFiles)
                {
                    yield return item;
                }
            }
        }
        /// <summary>
        /// Restart pattern: any earlier listing thread is cancelled and joined for up to 500 ms,
        /// its token source is disposed, and a new source and thread are started. The lambda reads
        /// _ctsData when the thread starts, not when the lambda is created.
        /// </summary>
        private void CreateDataList(bool readData, bool createRecordInfo, bool recWithFileList)
        {
            if (this._threadData != null)
            {
                if (this._ctsData != null)
                {
                    this._ctsData.Cancel();
                }
                this._threadData.Join(500);
                this._threadData = null;
            }
            if (this._ctsData != null)
            {
                this._ctsData.Dispose();
                this._ctsData = null;
            }
            this._ctsData = new CancellationTokenSource();
            this._threadData = new Thread(() => this.CreateDataList(readData, createRecordInfo, this._ctsData.Token, recWithFileList));
            this._threadData.Start();
        }
        /// <summary>
        /// Runs on the background thread. The optional read pass opens each file's header in name
        /// order; any exception, including cancellation, ends that pass silently. Record creation
        /// then runs with the same token, so after a cancel it stops at its first cancellation
        /// check.
        /// </summary>
        private void CreateDataList(bool readData, bool createRecordInfo, CancellationToken cancel, bool recWithFileList)
        {
            try
            {
                if (readData)
                {
                    foreach (var item in this._SortedAlyDataFiles)
                    {
                        cancel.ThrowIfCancellationRequested();
#pragma warning disable CS0219 // Die Variable "dataFile" ist zugewiesen, ihr Wert wird jedoch nie verwendet.
                        ITcIoTFile_Data dataFile = GetTcIoTFile_Data(item);
#pragma warning restore CS0219 // Die Variable "dataFile" ist zugewiesen, ihr Wert wird jedoch nie verwendet.
                    }
                }
            }
            catch (System.Exception)
            {
            }
            if (createRecordInfo)
            {
                CreateRecordInfo(cancel, recWithFileList);
            }
        }
        /// <summary>
        /// should be called after DataList has been created
        /// </summary>
        private void CreateRecordInfo(bool recWithFileList = false)
        {
            try
            {
                if (this._threadRec != null)
                {
                    if (this._ctsRec != null)
                    {
                        this._ctsRec.Cancel();
                    }
                    this._threadRec.Join(500);
                    this._threadRec = null;
                }
                if (this._ctsRec != null)
                {
                    this._ctsRec.Dispose();
                    this._ctsRec = null;
                }
                this._ctsRec = new CancellationTokenSource();
                this._threadRec = new Thread(() => this.CreateRecordInfo(this._ctsRec.Token, recWithFileList));
                this._threadRec.Start();
            }
            catch (System.Exception)
            {
            }
        }
        private void CreateRecordInfo(CancellationToken cancel, bool withFileList)
        {
            // Marks the pass as running before any work, so a Records getter that is polling keeps
            // waiting.
            recordCreating = true;
            try
            {

                this.recordInfoCreated = false;
                this._Records.Clear();
                // An empty folder leaves the list empty but is still marked as created.
                if (this._SortedAlyDataFiles.Count > 0)
                {
                    _Records = _CreateRecordInfo(withFileList, cancel);
                }
                this.recordInfoCreated = true;
            }
            catch (System.Exception)
            {
            }
            finally
            {
                // RecordChanged is raised only after a successful pass. After a failure
                // recordCreating is cleared, so a waiting Records getter stops and returns the
                // list as it stands, which is empty after the Clear above.
                if (recordInfoCreated)
                {
                    this.OnRecordChanged();
                }
                recordCreating = false;
            }
        }
        /// <summary>
        /// Called from the record thread, so handlers run on that thread, not on the caller's.
        /// </summary>
        protected void OnRecordChanged()
        {
            if (this.RecordChanged != null)
            {
                this.RecordChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// start and end are FILETIME values, counted in 100 ns since 1601 UTC. When names carry
        /// UTC times they are used as they are; otherwise they are moved to local time so the
        /// formatted bounds match names written with the local clock. Example: at UTC+1, a start of
        /// 10:00 UTC becomes 11:00 local, which gives "Analytics-…T11-00-00".
        /// </summary>
        public IEnumerable<ITcIoTFile_Data> GetSubDataList(Int64 start, Int64 end, string recordName = null)
        {
            AlyDataFileNameType _fileNames = CheckDataFileNames();
            if ((_fileNames).HasFlag(AlyDataFileNameType.UtcTimestamp))
            {
                return GetSubDataList(DateTime.FromFileTimeUtc(start), DateTime.FromFileTimeUtc(end), recordName, _fileNames);
            }
            else
            {
                return GetSubDataList(DateTime.FromFileTimeUtc(start).ToLocalTime(), DateTime.FromFileTimeUtc(end).ToLocalTime(), recordName, _fileNames);
            }
        }

        public IEnumerable<ITcIoTFile_Data> GetSubDataList(DateTime start, DateTime end, string recordName = null)
        {
            // The DateTime values are formatted as given, with no time zone conversion.
            AlyDataFileNameType _fileNames = CheckDataFileNames();
            return GetSubDataList(start, end, recordName, _fileNames);
        }

        /// <summary>
        /// if start is before first Datafile, then file before are added to List
        /// if end is after last Datafile, then file after are added to List
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        private IEnumerable<ITcIoTFile_Data> GetSubDataList(DateTime start, DateTime end, string recordName = null,
            AlyDataFileNameType fileNameType = AlyDataFileNameType.Unknown)
        {
            // The name format is taken from the first file only. typeMatch 1 means names with
            // milliseconds and 2 means seconds only; any other naming returns every file, whatever
            // the range.
            WaitForDataList();
            if (this._SortedAlyDataFiles.Count> 0)
            {
                string startFile = "";
                string endFile = "";
                var first = this._SortedAlyDataFiles.ElementAt(0);

                int typeMatch = 0;
                if (Regex.Match(first, "^Analytics-\\d\\d\\d\\d-\\d\\d-\\d\\dT\\d\\d-\\d\\d-\\d\\d-\\d\\d\\d", RegexOptions.IgnoreCase).Success)
                {
                    typeMatch = 1;
                    startFile = "Analytics-" + start.ToString("yyyy-MM-ddTHH-mm-ss-fff");
                    endFile   = "Analytics-" + end.ToString("yyyy-MM-ddTHH-mm-ss-fff");
                }
                else if (Regex.Match(first, "^Analytics-\\d\\d\\d\\d-\\d\\d-\\d\\dT\\d\\d-\\d\\d-\\d\\d", RegexOptions.IgnoreCase).Success)
                {
                    typeMatch = 2;
                    startFile = "Analytics-" + start.ToString("yyyy-MM-ddTHH-mm-ss");
                    endFile = "Analytics-" + end.ToString("yyyy-MM-ddTHH-mm-ss");
                }
                
                if (typeMatch > 0)
                {
                    // The record suffix is appended only when some file ends with "#"+recordName,
                    // so that bounds such as "Analytics-…T10-00-00#A" sort next to that record's
                    // names.
                    if (!String.IsNullOrEmpty(recordName) && this._SortedAlyDataFiles.Any(file => file.EndsWith("#"+recordName)))
                    {
                        startFile = startFile + "#" + recordName;
                        endFile = endFile + "#" + recordName;
                    }

                    // Both bounds are inclusive. SortedSet.GetViewBetween throws ArgumentException
                    // when the lower bound sorts after the upper one, so start must not be later
                    // than end.
                    var subSet = this._SortedAlyDataFiles.GetViewBetween(startFile, endFile);
                    
                    // No name lies between the bounds, for example when the whole range falls
                    // inside one long file. The loop walks backwards through the earlier names,
                    // reading each header and one sample, until it finds a file whose
                    // StartTimestamp is at or before start; that name becomes the new lower bound.
                    if (subSet.Count == 0)
                    {
                        string lastSmallerFile = null;
                        var smallerSubSet= this._SortedAlyDataFiles.Where(f => f.CompareTo(startFile) < 0);
                        int i = 0;
                        int count = smallerSubSet.Count();
                        if (smallerSubSet != null && count > 0)
                        {
                            lastSmallerFile = smallerSubSet.Last();
                            i = smallerSubSet.Count() - 1;
                        }
                        while (!String.IsNullOrEmpty(lastSmallerFile))
                        {
                            // The using declaration disposes the file at the end of every pass
                            // through the loop, so each probed file leaves _DataDict again.
                            using var tmpFile = GetTcIoTFile_Data(lastSmallerFile);
                            if (tmpFile == null) break;

                            tmpFile.ReadData(1);
                            if (tmpFile.StartTimestamp <= start.ToFileTimeUtc())
                            {
                                startFile = lastSmallerFile;
                                break;
                            }

                            i--;
                            // i follows the position in smallerSubSet; an empty string ends the
                            // loop once no earlier file is left. If no file qualifies, startFile
                            // keeps its value and the view stays empty.
                            if (i < 0)
                            {
                                lastSmallerFile = string.Empty;
                            }
                            else
                            {
                                lastSmallerFile = smallerSubSet.ElementAt(i);
                            }
                            tmpFile.ReleaseData();
                        }
                        subSet = this._SortedAlyDataFiles.GetViewBetween(startFile, endFile);
                    }
                    // Padding: one file before the first match and up to two after the last match
                    // are added. Example: for files [A,B,C,D,E], a match of [C] gives [B,C,D,E]
                    // and a match of [D] gives [C,D,E].
                    var subList = subSet.ToList();
                    var wholeList = this._SortedAlyDataFiles.ToList();

                    //prepend some extra csv-Files if neccesary, because timestamp labelt Files not complete
                    if (subList.Count < wholeList.Count)
                    {
                        if (subList.Count > 0)
                        {
                            var firstIndex = wholeList.IndexOf(subList.First());
                            var lastIndex = wholeList.IndexOf(subList.Last());

                            if (firstIndex > 0)
                            {
                                subList.Insert(0, wholeList[firstIndex - 1]);
                            }

                            if (lastIndex < wholeList.Count - 2)
                            {
                                subList.Add(wholeList[lastIndex + 1]);
                                subList.Add(wholeList[lastIndex + 2]);
                            }
                            else if (lastIndex < wholeList.Count - 1)
                            {
                                subList.Add(wholeList[lastIndex + 1]);
                            }
                        }
                        else
                        {
                            // Nothing matched even after the backward search, so the whole folder
                            // is returned.
                            subList = wholeList;
                        }
                    }

                    // Every yielded object is new and registered in _DataDict; the caller must
                    // dispose it.
                    foreach (var item in subList)
                    {
                        yield return GetTcIoTFile_Data(item);
                    }
                }
                else //not csv file without timestamped filename
                {
                    foreach (var item in this._SortedAlyDataFiles)
                    {
                        yield return GetTcIoTFile_Data(item);
                    }
                }
            }
        }

        /// <summary>
        /// don´t forget to release
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public ITcIoTFile_Data GetDataFileByIndex(int index)
        {
            // The index follows sorted name order. ElementAt walks the set from its start, so each
            // call costs time in proportion to the index. An index out of range, including any
            // index on an empty folder, gives null.
            WaitForDataList();
            if (index > -1 && index < this._SortedAlyDataFiles.Count)
            {
                
                var fileName = this._SortedAlyDataFiles.ElementAt(index);
                return this.GetTcIoTFile_Data(fileName);
            }
            return null;
        }
        /// <summary>
        /// don´t forget to release
        /// </summary>
        /// <param name="dataFileName"></param>
        /// <returns></returns>
        public ITcIoTFile_Data GetDataFileByName(string dataFileName)
        {
            WaitForDataList();
            // GetFileNameWithoutExtension also drops any directory part, so "dir\Analytics-x.csv"
            // and "Analytics-x" both look up "Analytics-x". A name with an inner dot loses
            // everything after its last dot.
            dataFileName = RemoveEnding(dataFileName);
            if (this._SortedAlyDataFiles.Contains(dataFileName))
            {
                return this.GetTcIoTFile_Data(dataFileName);
            }
            return null;
        }

        internal async Task<ITcIoTFile_Data> GetDataFileByNameAsync(string dataFileName)
        {
            // Blocks synchronously in WaitForDataList before awaiting the header read.
            WaitForDataList();
            dataFileName = RemoveEnding(dataFileName);
            if (this._SortedAlyDataFiles.Contains(dataFileName))
            {
                return await this.GetTcIoTFile_DataAsync(dataFileName);
            }
            return null;
        }
        public TwinCAT.IoT.Communication.Stream.TcIoTBinaryStreamHeader GetFirstHeader()
        {
            // The header is cloned, so the result stays usable after the file is disposed at the
            // end of the using block. Null is returned when there are no files or when the data is
            // not a binary stream.
            if (this.DataFileCount > 0)
            {
                using (var data = this.GetDataFileByIndex(0))
                {
                    if (data.Data != null)
                    {
                        if (data.Data is Stream.TcIoTBinaryStream binStream)
                        {
                            return binStream.Header.Clone();
                        }
                    }
                }
            }
            return null;
        }
        public AlyDataFileNameType CheckDataFileNames()
        {
            // Only the first data file is examined. A non-Unknown result is cached for the
            // object's lifetime; Unknown is worked out again on each call.
            if (this._dataFileType == AlyDataFileNameType.Unknown)
            {
                this._dataFileType = AlyDataFileNameType.Unknown;
                using ITcIoTFile_Data data = this.GetDataFileByIndex(0);
                if (data != null)
                {
                    // One sample is read so that StartTimestamp and CycleTime are available.
                    data.ReadData(1);
                    // This assignment replaces the value, and timestamp flags are added to it
                    // afterwards with |=.
                    if (data.FileName.Contains("#"))
                    {
                        this._dataFileType = AlyDataFileNameType.WithRecordName;
                    }
                    // The tolerance starts at the file's cycle time and is raised to at least 1 ms
                    // or 1 s, because the name cuts the time off at that resolution.
                    long funcMargin = data.CycleTime;
                    try
                    {
                        // Offset 10 skips the "Analytics-" prefix. 23 characters is the length of
                        // "yyyy-MM-ddTHH-mm-ss-fff", 19 the length of "yyyy-MM-ddTHH-mm-ss".
                        var timepart = data.FileName.Substring(10);
                        DateTime filenameTime = new DateTime();
                        if (Regex.Match(data.FileName, "^Analytics-\\d\\d\\d\\d-\\d\\d-\\d\\dT\\d\\d-\\d\\d-\\d\\d-\\d\\d\\d", RegexOptions.IgnoreCase).Success)
                        {
                            // The parsed time has no kind, so ToFileTimeUtc below takes it as UTC.
                            // Example: name 10:00:00 and StartTimestamp 10:00:00.4 UTC give a
                            // difference of 4,000,000 ticks, which is below 10,000,000 for 1 s, so
                            // UtcTimestamp is set. Names written at UTC+2 would differ by two
                            // hours and get FileTimeTimestamp, which GetSubDataList treats as
                            // local time.
                            filenameTime = DateTime.ParseExact(timepart.Substring(0, 23), "yyyy-MM-ddTHH-mm-ss-fff", CultureInfo.CurrentCulture.DateTimeFormat);
                            if (funcMargin < TimeSpan.TicksPerMillisecond) funcMargin = TimeSpan.TicksPerMillisecond; //100ns -> 1ms
                        }
                        else if (Regex.Match(data.FileName, "^Analytics-\\d\\d\\d\\d-\\d\\d-\\d\\dT\\d\\d-\\d\\d-\\d\\d", RegexOptions.IgnoreCase).Success)
                        {
                            filenameTime = DateTime.ParseExact(timepart.Substring(0, 19), "yyyy-MM-ddTHH-mm-ss", CultureInfo.CurrentCulture.DateTimeFormat);
                            if (funcMargin < TimeSpan.TicksPerSecond) funcMargin = TimeSpan.TicksPerSecond; //100ns -> 1s
                        }
                        
                        // When neither pattern matched, filenameTime keeps its default year 1, so
                        // no timestamp flag is added.
                        if (filenameTime.Year > 2000)
                        {
                            if (data.StartTimestamp > 0)
                            {
                                if (Math.Abs(filenameTime.ToFileTimeUtc() - data.StartTimestamp) < funcMargin)
                                {
                                    this._dataFileType |= AlyDataFileNameType.UtcTimestamp;
                                }
                                else
                                {
                                    this._dataFileType |= AlyDataFileNameType.FileTimeTimestamp;
                                }
                            }
                            else
                            {
                                // A file without a start timestamp is taken to have UTC names.
                                this._dataFileType |= AlyDataFileNameType.UtcTimestamp;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        
                    }
                }
                // Parse or Substring errors are swallowed, so flags set before the error are kept
                // and returned.
                return this._dataFileType;
            }
            else
            {
                return this._dataFileType;
            }
        }

        /// <summary>
        /// Either the constructor value or the value from the global settings file; passed to
        /// RecordListCreator when records are built.
        /// </summary>
        public Int64 RecordGenerationMargin { get; private set; }
        
        public System.Collections.ObjectModel.ReadOnlyCollection<Record> Records
        {
            get
            {
                // Init sets recordCreating before listing when record creation was requested, so
                // the getter then waits for that pass instead of starting a second one.
                if (!this.recordInfoCreated)
                {
                    if (!this.recordCreating)
                    {
                        this.recordCreating = true;
                        this.CreateRecordInfo(this.recordWithFileList);
                    }
                    // Polls every 100 ms and stops when the pass has succeeded or has ended
                    // without success.
                    while (!this.recordInfoCreated && this.recordCreating)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }
                if (_Records != null)
                {
                    return _Records.AsReadOnly();
                }
                else
                {
                    return EmptyRecords;
                }
            }
        }
        /// <summary>
        /// Shouldn´t be called from the same object as DataList. Could cause deadlock
        /// </summary>
        /// <param name="readData"></param>
        /// <param name="createRecordInfo"></param>
        public void Update(bool readData = false, bool createRecordInfo = true)
        {
            // The lock only orders Update callers against each other; readers on other threads are
            // not blocked by it.
            lock (updateLock)
            {
                this.Reset();
                // Path and Folder are kept apart, so the full folder path is rebuilt here.
                string FolderPath = System.IO.Path.Combine(this.Path, this.Folder);
                this._Update(FolderPath, readData, createRecordInfo);
            }
        }
        /// <summary>
        /// Resets the TcIoT-Archive
        /// Sets properties Symbols and Description to null and deletes DataList-Content
        /// </summary>
        public virtual void Reset()
        {
            // Background threads are not touched here; CreateDataList cancels the old listing
            // thread when _Update starts a new one.
            if (this.Description != null)
            {
                this.Description.Dispose();
            }
            if (this.Symbols != null)
            {
                this.Symbols.Dispose();
            }
            if (this._DataDict != null)
            {
                foreach (var item in this._DataDict.Values)
                {
                    // The handler is detached first, so that disposing does not remove entries
                    // from _DataDict while its values are being enumerated, which would throw
                    // InvalidOperationException.
                    item.Disposed -= DataFile_Disposed;
                    item.Dispose();
                }
                this._DataDict.Clear();
            }
            if (this._SortedAlyDataFiles != null)
            {
                this._SortedAlyDataFiles.Clear();
            }
        }

        public IEnumerable<TwinCAT.IoT.Communication.Stream.TcIoTBinaryStreamSample> GetBinaryStreamSamples(TcIoTFile_Data data)
        {
            // Returns every sample of the given file, with no time filter.
            return data.Data.GetBinaryStreamSamples();
        }

        public virtual IEnumerable<TwinCAT.IoT.Communication.Stream.TcIoTBinaryStreamSample> GetBinaryStreamSamples(long StartTime, long EndTime,
            uint downSamplingFactor = 1,
            TwinCAT.IoT.Communication.Diagnositics.QueueDiagnositics queueDiagnositics = null)
        {
            // StartTime and EndTime are FILETIME values; the Int64 overload of GetSubDataList
            // picks the files, including padding files at both ends, and each file then filters
            // its own samples by the same range.
            foreach (var item in GetSubDataList(StartTime, EndTime))
            {
                // Each file is disposed once all of its samples have been yielded, so only the
                // current file stays registered. Files of other types, such as CSV data, hold no
                // binary samples and are disposed and skipped.
                using (item) if (item is TcIoTFile_Data dataFile)
                {
                    foreach (var sample in _GetBinaryStreamSamples(dataFile, null, null, StartTime, EndTime, downSamplingFactor))
                    {
                        yield return sample;
                    }
                    if (queueDiagnositics != null)
                    {
                        queueDiagnositics.FileCount++;
                        // DataLength is turned from bytes into MiB: 1,048,576 bytes add 1.0.
                        queueDiagnositics.DataSize += ((Stream.TcIoTStream)dataFile.Data).DataLength / 1024.0 / 1024.0; //MB
                    }
                }
            }
        }

        /// <summary>
        /// named getBinarystreamSamples from DataList *nix
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerable<TwinCAT.IoT.Communication.Stream.TcIoTBinaryStreamSample> GetBinaryStreamSamples()
        {
            // Walks the whole folder in name order, disposing each file after its samples.
            foreach (var item in this.DataList)
            {
                using (item) if (item is TcIoTFile_Data dataFile)
                {
                    foreach (var sample in dataFile.Data.GetBinaryStreamSamples())
                    {
                        yield return sample;
                    }
                }
            }
        }

        public virtual IEnumerable<TwinCAT.IoT.Communication.Stream.TcIoTBinaryStreamSample> GetBinaryStreamSamples(TcIoTFile_Data data, uint DownSamplingFactor = 1)
        {
            // No time range is applied; only the down-sampling factor is passed on.
            return this._GetBinaryStreamSamples(data, null, null, DownSamplingFactor);
        }
        public IEnumerable<TwinCAT.IoT.Communication.Stream.TcIoTBinaryStreamSample> GetBinaryStreamSamples(Record record, uint downSamplingFactor = 1,
            TwinCAT.IoT.Communication.Diagnositics.QueueDiagnositics queueDiagnositics = null)
        {
            // The record's start and end timestamps become the time range.
            return this.GetBinaryStreamSamples(record.StartTimestamp,
                record.EndTimestamp, downSamplingFactor, queueDiagnositics);
        }
        /// <summary>
        /// The base version does nothing, and UpdateSuggested below always returns false.
        /// </summary>
        public virtual void UpdateFiles(CancellationToken token, int uncompressedShift = 100, bool keepCompression = false, int newCompressionWith = 8, bool parallelize = true, UpdateProgressDel reportProgress = null)
        {

        }
        public virtual bool UpdateSuggested() { return false; }

        protected void Init(string path, bool readData, bool createRecordInfo, bool onlyOnDisk, bool withRecordFileList,
            bool UseGloblRecordGenMargin,
            Int64 recordGenerationMargin_ns,
            string baseTypesPath, TcIoTFile_DataFileType dataFileType)
        {
            // Example: path "C:\data\run1" gives Folder "run1" and Path "C:\data".
            try
            {
                this.BaseTypesPath = baseTypesPath;
                this.OnlyOnDisk = onlyOnDisk;
                
                this.DataFileType = dataFileType;
                // The extension chosen here is used both for the directory search in _Update and
                // for building file paths.
                switch (dataFileType)
                {
                    case TcIoTFile_DataFileType.Tay:
                        this.DataFileExtension = "tay";
                        break;
                    case TcIoTFile_DataFileType.Csv:
                        this.DataFileExtension = "csv";
                        break;
                }

                DirectoryInfo directoryInfo = new DirectoryInfo(path);
                this.Folder = directoryInfo.Name;
                this.Path = directoryInfo.Parent.FullName;
                this.sortedSetCreated = false;
                // Set before listing so that the Records getter waits for the pass that the
                // listing thread will start.
                this.recordCreating = createRecordInfo;
                this.recordWithFileList = withRecordFileList;
                // When the global margin is used, the settings file is read, or created holding 0
                // if it does not exist.
                if (UseGloblRecordGenMargin)
                {
                    this.RecordGenerationMargin = this.GetGlobalRecordGenMargin();
                }
                else
                {
                    this.RecordGenerationMargin = recordGenerationMargin_ns;
                }
                // A missing folder skips listing; the finally block then supplies an empty set and
                // releases any waiting readers.
                if (Directory.Exists(path))
                {
                    this.Update(readData, createRecordInfo);
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Without a readable folder no data files are listed and no record creation
                // starts, so waiting readers are released.
                if (!this.sortedSetCreated)
                {
                    if (this._SortedAlyDataFiles == null)
                    {
                        this._SortedAlyDataFiles = new SortedSet<string>();
                    }
                    this.recordCreating = false;
                    this.sortedSetCreated = true;
                }
            }


        }
        protected virtual void _Update(string FolderPath, bool readData, bool createRecordInfo)
        {
            // Only the top directory is searched, and only the first .tad and first .tas hits are
            // used; GetFiles does not promise any order.
            string[] DescriptionFilePath = Directory.GetFiles(FolderPath, "*.tad", SearchOption.TopDirectoryOnly);
            string[] SymbolNamesFilePath = Directory.GetFiles(FolderPath, "*.tas", SearchOption.TopDirectoryOnly);
            IEnumerable<string> dataFiles = Directory.GetFiles(FolderPath, "*." + this.DataFileExtension, SearchOption.TopDirectoryOnly).Select(System.IO.Path.GetFileNameWithoutExtension);
            
            if (DescriptionFilePath.Length > 0)
            {
                this.Description = new TcIoTFile_DescriptionEx(DescriptionFilePath[0]);
            }
            // Data files are listed only when a symbol file exists; without one the set stays
            // empty and record creation is marked as not running.
            if (SymbolNamesFilePath.Length > 0)
            {
                this.Symbols = new TcIoTFile_SymbolsEx(SymbolNamesFilePath[0], this.BaseTypesPath);
                // The set is assigned before the background thread starts, because that thread
                // reads it directly.
                this._SortedAlyDataFiles = new SortedSet<string>(dataFiles);
                this.CreateDataList(readData, createRecordInfo, this.recordWithFileList);
                
            }
            else
            {
                this._SortedAlyDataFiles = new SortedSet<string>();
                this.recordCreating = false;
            }
            // Set after the background thread has started, so listeners can read names while
            // headers and records are still being worked out.
            this.sortedSetCreated = true;
            
        }
        /// <summary>
        /// The header is read at once, so every object handed out has header data even when the
        /// sample data has not been loaded.
        /// </summary>
        private ITcIoTFile_Data GetTcIoTFile_Data(string dataFileName)
        {
            var dataFile = this._CreateDataFile(dataFileName);
            dataFile.ReadHeader();
            return dataFile;
        }

        private async Task<ITcIoTFile_Data> GetTcIoTFile_DataAsync(string dataFileName)
        {
            var dataFile = this._CreateDataFile(dataFileName);
            await dataFile.ReadHeaderAsync();
            return dataFile;
        }
        protected virtual ITcIoTFile_Data _CreateDataFile(string fileName)
        {
            // Handle creation and registration happen under the same lock as DataFile_Disposed, so
            // handles stay unique and the dictionary is not changed by two threads at once.
            lock (objGetDataFileLock)
            {
                ITcIoTFile_Data dataFile = null;
                switch (this.DataFileType)
                {
                    // Only the Csv type is built here. For any other DataFileType this base
                    // version returns null and registers nothing.
                    case TcIoTFile_DataFileType.Csv:
                        handleCounter++;
                        dataFile = new TcIoTFile_Csv_Data(this.DataFileNameToFilePath(fileName), this.OnlyOnDisk, handleCounter);
                        break;
                }

                if (dataFile != null)
                {
                    dataFile.Disposed += DataFile_Disposed;
                    // Dictionary.Add throws on a duplicate key; the handle only ever grows, so
                    // each key is new.
                    this._DataDict.Add(handleCounter, dataFile);
                }
                return dataFile;
            }

        }

        protected virtual List<Record> _CreateRecordInfo(bool withFileList, CancellationToken cancel)
        {
            // Records are built only for the "tay" extension, compared case-insensitively; every
            // other type gives an empty list. Folders with more than 50 files whose first header
            // is compressed version 1.0 take the gap-based fast path.
            if (String.Compare(this.DataFileExtension, "tay", true) == 0)
            {
                if (IsBigAndCompressedAndVersion1_0())
                {
                    return _RecordsForBigCompressedFiles(withFileList, cancel);
                }

                RecordListCreator recordCreator = RecordListCreator.CreateNew(withFileList, this.RecordGenerationMargin);

                foreach (var item in this.DataList)
                {
                    cancel.ThrowIfCancellationRequested();
                    try
                    {
                        // Each file gives its start, end and cycle time, and RecordListCreator
                        // groups consecutive files into records using RecordGenerationMargin. A
                        // file that fails is skipped, and its data is released in either case.
                        item.ReadTimes(out Int64 currentStart, out Int64 currentEnd, out UInt32 cycleTime);
                        recordCreator.Append(currentStart, currentEnd, cycleTime, item.RecordName, System.IO.Path.GetFileNameWithoutExtension(item.FileName));
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    finally
                    {
                        item.ReleaseData();
                    }
                }
                return recordCreator.ToList();
            }
            return new List<Record>() { };

        }

        protected virtual IEnumerable<TwinCAT.IoT.Communication.Stream.TcIoTBinaryStreamSample> _GetBinaryStreamSamples(
            TcIoTFile_Data data, FileTableEntry tableEntry, IndexTable indicees, Int64 StartTime, Int64 EndTime,
            uint DownSamplingFactor = 1)
        {
            // The table entry and index arguments are not used in this base version; the stream
            // applies the time range and the factor itself.
            return data.Data.GetBinaryStreamSamples(StartTime, EndTime, DownSamplingFactor);
        }
        protected virtual IEnumerable<TwinCAT.IoT.Communication.Stream.TcIoTBinaryStreamSample> _GetBinaryStreamSamples(
            TcIoTFile_Data data, FileTableEntry tableEntry, IndexTable indicees, uint DownSamplingFactor = 1)
        {
            return data.Data.GetBinaryStreamSamples(DownSamplingFactor);
        }
        protected string FileNameToFilePath(string fileName, string extension)
        {
            // Example: Path "C:\data", Folder "run1", name "Analytics-x" and extension "csv" give
            // "C:\data\run1\Analytics-x.csv".
            return System.IO.Path.Combine(this.Path, Folder, fileName + "." + extension);
        }
        public string DataFileNameToFilePath(string fileName)
        {
            return FileNameToFilePath(fileName, this.DataFileExtension);
        }

        private bool IsBigAndCompressedAndVersion1_0()
        {
            // The count is checked first, so the first file's header is opened only for folders
            // with more than 50 files.
            return this.DataFileCount > 50 &&
            this.GetFirstHeader().IsCompressedAndVersion(1,0);
        }

        /// <summary>
        /// Reads one sample per file to get its start and record name, and notes the difference
        /// between the starts of neighbouring files. If every difference is the same, one record
        /// runs from the first start to the last file's end; otherwise the most common difference
        /// is taken as normal and any other value marks a gap.
        /// </summary>
        private List<Record> _RecordsForBigCompressedFiles(bool withFileList, CancellationToken cancel)
        {
            var _records = new List<Record>() { };

            List<long> timestamps = new List<long>() { };
            List<long> timeDiffs = new List<long>() { };
            List<string> recordNames = new List<string>() { };
            foreach (var item in DataList)
            {
                cancel.ThrowIfCancellationRequested();
                if (!item.DataAvailable) item.ReadData(1);
                recordNames.Add(item.RecordName);
                timestamps.Add(item.StartTimestamp);
                if (timestamps.Count > 1) timeDiffs.Add(timestamps[timestamps.Count - 1] - timestamps[timestamps.Count - 2]);
                item.ReleaseData();
            }

            if (timeDiffs.Count > 0 && !timeDiffs.Any(o => o != timeDiffs.First()))
            {
                using (var lastFile = this.GetDataFileByName(this._SortedAlyDataFiles.Last()))
                {
                    lastFile.ReadData();
                    if (withFileList)
                        AddRecord(timestamps.First(), lastFile.EndTimestamp, recordNames.First(),
                                _SortedAlyDataFiles.ToList(), _records);
                    else
                        AddRecord(timestamps.First(), lastFile.EndTimestamp, recordNames.First(), _records);
                }
            }
            else
            {
                // On a tie, OrderByDescending keeps the order in which the groups first appeared,
                // so the difference seen first wins.
                var modalDiff = timeDiffs.GroupBy(i => i).OrderByDescending(grp => grp.Count()).Select(grp => grp.Key).First();
                int startIndex = 0;
                for (int i = 0; i < timeDiffs.Count; i++)
                {
                    cancel.ThrowIfCancellationRequested();
                    // timeDiffs[i] is the gap between file i and file i+1, so file i closes the
                    // record. Example: starts 0,10,20,50,60 give differences 10,10,30,10; i=2
                    // closes files 0–2 at file 2's end, and the final block below makes files 3–4
                    // the second record.
                    if (timeDiffs[i] != modalDiff)
                    {
                        using (var lastFile = GetDataFileByName(_SortedAlyDataFiles.ElementAt(i)))
                        {
                            lastFile.ReadData();
                            if (withFileList)
                            {
                                // GetViewBetween includes both bounds, so the record's file list
                                // runs from its first file to file i.
                                var filenames = this._SortedAlyDataFiles.GetViewBetween(this._SortedAlyDataFiles.ElementAt(startIndex), this._SortedAlyDataFiles.ElementAt(i));
                                AddRecord(timestamps[startIndex], lastFile.EndTimestamp, recordNames[startIndex], filenames.ToList(), _records);
                            }
                            else
                            {
                                AddRecord(timestamps[startIndex], lastFile.EndTimestamp, recordNames[startIndex], _records);
                            }
                        }
                        startIndex = i + 1;
                    }


                }

                // The files left after the last gap, or the whole folder when there is no gap,
                // form the final record.
                using (var lastFile = GetDataFileByName(_SortedAlyDataFiles.Last()))
                {
                    lastFile.ReadData();
                    if (withFileList)
                    {
                        var filenames = this._SortedAlyDataFiles.GetViewBetween(this._SortedAlyDataFiles.ElementAt(startIndex), this._SortedAlyDataFiles.Last());
                        AddRecord(timestamps[startIndex], lastFile.EndTimestamp, recordNames[startIndex], filenames.ToList(), _records);
                    }
                    else
                    {
                        AddRecord(timestamps[startIndex], lastFile.EndTimestamp, recordNames[startIndex], _records);
                    }
                }
            }


            return _records;
        }

        /// <summary>
        /// Same as the overload below, but the record carries no file list.
        /// </summary>
        private void AddRecord(long start, long end, string record, List<Record> _Records)
        {
            AddRecord(start, end, record, null, _Records);
        }
        private void AddRecord(long start, long end, string record, List<String> fileList, List<Record> _Records)
        {
            // Records whose start or end is not positive are dropped; IDs are counted from the
            // list length, so they stay 1-based and without holes.
            if (start > 0 && end > 0)
            {
                _Records.Add(new Record((uint)(_Records.Count + 1), start, end, record, fileList));
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes repeated calls do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    try
                    {
                        // Each background thread is cancelled and joined for at most 500 ms before
                        // its token source is disposed.
                        if (this._threadData != null)
                        {
                            if (this._ctsData != null)
                            {
                                this._ctsData.Cancel();
                            }
                            this._threadData.Join(500);
                            this._threadData = null;
                        }
                        if (this._ctsData != null)
                        {
                            this._ctsData.Dispose();
                            this._ctsData = null;
                        }

                        if (this._threadRec != null)
                        {
                            if (this._ctsRec != null)
                            {
                                this._ctsRec.Cancel();
                            }
                            this._threadRec.Join(500);
                            this._threadRec = null;
                        }
                        if (this._ctsRec != null)
                        {
                            this._ctsRec.Dispose();
                            this._ctsRec = null;
                        }

                        this.Folder = null;

                        if (this.Symbols != null)
                        {
                            this.Symbols.Dispose();
                            this.Symbols = null;
                        }

                        if (this.Description != null)
                        {
                            this.Description.Dispose();
                            this.Description = null;
                        }

                        // As in Reset, handlers are detached before disposing each open file, so
                        // the dictionary is not changed during enumeration.
                        if (this._DataDict != null)
                        {
                            foreach (var item in _DataDict.Values)
                            {
                                item.Disposed -= DataFile_Disposed;
                                item.Dispose();

                            }
                            this._DataDict.Clear();
                            this._DataDict = null;
                        }

                        if (this._SortedAlyDataFiles != null)
                        {
                            this._SortedAlyDataFiles.Clear();
                            this._SortedAlyDataFiles = null;
                        }

                        // Records are disposed and the list emptied, but the list object itself
                        // stays.
                        if (this._Records != null)
                        {
                            foreach (var item in this._Records)
                            {
                                item.Dispose();
                            }
                            this._Records.Clear();
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        /// <summary>
        /// Removes the disposed file by its handle under the same lock used when it was created.
        /// </summary>
        private void DataFile_Disposed(object sender, EventArgs e)
        {
            lock (objGetDataFileLock)
            {
                if (_DataDict.ContainsKey((sender as ITcIoTFile_Data).Handle))
                {
                    _DataDict.Remove((sender as ITcIoTFile_Data).Handle);
                }
            }
        }
        private static string RemoveEnding(string dataFileName)
        {
            // Example: "Analytics-2020-01-01T00-00-00.csv" becomes
            // "Analytics-2020-01-01T00-00-00".
            string noExt = System.IO.Path.GetFileNameWithoutExtension(dataFileName);
            return noExt;
        }
        private Int64 GetGlobalRecordGenMargin()
        {
            // Reads the margin from a fixed settings file under the user's roaming
            // application-data folder.
            lock (objGetGlobalRecGenMargin)
            {
                Int64 margin = 0;
                string filePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Privalix\\TwinCAT IoT API\\TcIoTAPI_Settings.xml";
                if (System.IO.File.Exists(filePath))
                {
                    try
                    {
                        // A missing root or margin element, or XML that cannot be parsed, leaves
                        // the margin at 0.
                        var value = XDocument.Load(filePath).Element("TcIotAPISettings").Element("RecordGenerationMargin_ns");
                        if (value != null)
                        {
                            // A value that does not parse sets margin to 0 through TryParse.
                            Int64.TryParse(value.Value, out margin);
                        }
                        return margin;
                    }
                    catch
                    {
                        return margin;
                    }
                }
                else
                {
                    try
                    {
                        // When the file does not exist, it is created holding 0 so it can be
                        // edited later; failures to write are ignored and 0 is still returned.
                        if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(filePath)))
                        {
                            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath));
                        }
                        var doc = new XDocument(
                                    new XDeclaration("1.0", "utf-8", "yes"),
                                    new XElement("TcIotAPISettings", new XElement("RecordGenerationMargin_ns", margin))
                                );
                        doc.Save(filePath);
                    }
                    catch
                    {
                    }
                    return margin;
                }
            }
        }
        #region IDisposable Support

        /// <summary>
        /// Set by Dispose(bool) once cleanup has run.
        /// </summary>
        protected bool disposedValue = false; // Ermittlung redundanter Aufrufe
        #endregion
    }
}
