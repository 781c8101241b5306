/*
 * Indexes a folder of analytics data files (tay, csv or json) by keeping their extension-less
 * names in a sorted set and opening each file as a data object only when asked. Init splits the
 * path, picks the record margin and calls Update, which resets state and lets _Update scan for a
 * description (.tad), a symbol (.tas) and data files. Only when a symbol file exists is the name
 * set filled and a background thread started that pre-opens files and then builds the record list.
 * Readers block in WaitForDataList until sortedSetCreated is set, and Records polls until a record
 * build finishes. Every opened data object is kept in _DataDict under a rising handle until it
 * raises Disposed, and Reset and Dispose dispose whatever is still open.
 */
namespace TwinCAT.IoT.Communication.File
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.IO;
	using System.IO.Enumeration;
	using System.Linq;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml.Linq;
	using TwinCAT.IoT.Communication.DataBase;
	using TwinCAT.IoT.Communication.Diagnositics;
	using TwinCAT.IoT.Communication.Stream;

	/// <summary>
	/// Subclasses can change folder scanning, record building, sample reading and data-object
	/// creation through the virtual members _Update, _CreateRecordInfo, both
	/// _GetBinaryStreamSamples, _CreateDataFile, Reset and UpdateFiles.
	/// </summary>
	public class TcIoTFileBase : IDisposable, ITcIoTFile
	{
		/// <summary>
		/// Holds data file names without extension, in the set's sort order, which the
		/// GetViewBetween range queries depend on. It stays null until _Update or the finally block
		/// in Init assigns it.
		/// </summary>
		private SortedSet<string>? _SortedAlyDataFiles;
		/// <summary>
		/// Shared empty result that Records returns when _Records is null.
		/// </summary>
		private static readonly ReadOnlyCollection<Record> EmptyRecords = new List<Record>().AsReadOnly();
		/// <summary>
		/// Serialises Update so that Reset and a rescan from two callers cannot interleave.
		/// </summary>
		private object updateLock = new();
		/// <summary>
		/// Set once the name set exists, including when the folder is missing or the scan throws.
		/// WaitForDataList spins on it, so any path that never sets it would block readers forever.
		/// </summary>
		private bool sortedSetCreated;
		private CancellationTokenSource? _ctsData;
		private Thread? _threadData;
		private bool recordInfoCreated;
		/// <summary>
		/// True while a record build is pending or running. Records keeps waiting only while this
		/// is true and recordInfoCreated is false.
		/// </summary>
		private bool recordCreating;
		/// <summary>
		/// Guards handleCounter and _DataDict, because the background threads, Parallel.ForEach and
		/// callers create and dispose data objects at the same time.
		/// </summary>
		private object objGetDataFileLock = new();
		/// <summary>
		/// An instance field, so it serialises settings-file access only among threads that use
		/// this object.
		/// </summary>
		private object objGetGlobalRecGenMargin = new();
		private CancellationTokenSource? _ctsRec;
		private Thread? _threadRec;
		private bool recordWithFileList;
		/// <summary>
		/// Holds every data object opened and not yet disposed, keyed by its handle.
		/// </summary>
		private Dictionary<uint, ITcIoTFile_Data>? _DataDict = new();
		private List<Record>? _Records = new();
		/// <summary>
		/// Incremented before each creation, so the first handle handed out is 1.
		/// </summary>
		private uint handleCounter = 0;
		/// <summary>
		/// Cached result of CheckDataFileNames. While it stays Unknown, the check runs again on
		/// each call.
		/// </summary>
		private AlyDataFileNameType _dataFileType = AlyDataFileNameType.Unknown;

		/// <summary>
		/// A negative margin switches to the global setting. With the default of -1, the margin
		/// comes from GetGlobalRecordGenMargin.
		/// </summary>
		public TcIoTFileBase(string path, bool readData = true, bool createRecordInfo = true, bool onlyOnDisk = false, bool withRecordFileList = false, long recordGenerationMargin_ns = -1, TcIoTFile_DataFileType dataFileType = TcIoTFile_DataFileType.Tay)
		{
			this.Init(path, readData, createRecordInfo, onlyOnDisk, withRecordFileList, (recordGenerationMargin_ns < 0), recordGenerationMargin_ns, "", dataFileType);
		}

		public TcIoTFileBase(string path, TcIoTFileSettings settings)
		{
			// onlyOnDisk is true only for DataProcessingType.onlyOnDisk; every other processing
			// type maps to false.
			this.Init(path, settings.ReadData, settings.CreateRecordInfo, settings.DataProcessing == DataProcessingType.onlyOnDisk, settings.RecordInfoContainsFileList, settings.UseGloblRecordGenMargin, settings.RecordGenerationMargin, settings.BaseTypesPath, settings.DataFileType);
		}

		/// <summary>
		/// Raised on the record thread after a build succeeds, so handlers run off the caller's
		/// thread.
		/// </summary>
		public event EventHandler? RecordChanged;

		public delegate void UpdateProgressDel(int Persentage);

		#region Properties

		public string Path { get; private set; } = string.Empty;

		public string Folder { get; private set; } = string.Empty;

		public bool OnlyOnDisk { get; private set; }

		private string BaseTypesPath { get; set; } = String.Empty;

		public TcIoTFile_DataFileType DataFileType { get; private set; }

		public string DataFileExtension { get; private set; } = string.Empty;

		public TcIoTFile_Description? Description { get; private set; }

		public Communication.Stream.TcIoTSymbolStream? SymbolInfo
		{
			// Null when no symbol file was found.
			get { return Symbols?.SymbolInfo; }
		}

		public TcIoTFile_Symbols? Symbols { get; private set; }
		#endregion

		/// <summary>
		/// Flags are combined: a name with a record suffix and UTC time gives WithRecordName |
		/// UtcTimestamp, that is 0x05.
		/// </summary>
		[Flags]
		public enum AlyDataFileNameType
		{
			Unknown = 0x00,
			UtcTimestamp = 0x01,
			FileTimeTimestamp = 0x02,
			WithRecordName = 0x04
		}

		/// <summary>
		/// Opens a new object for each name, in sorted order. Objects that are not TcIoTFile_Data
		/// are disposed at once. The caller owns each object it receives and should dispose it.
		/// </summary>
		public IEnumerable<TcIoTFile_Data> DataList
		{
			get
			{
				foreach (var data in IDataList)
				{
					if (data is TcIoTFile_Data fileData)
					{
						yield return fileData;
					}
					else
					{
						data.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Lazy: each step creates a data object and reads its header. The object stays registered
		/// in _DataDict until it is disposed.
		/// </summary>
		public IEnumerable<ITcIoTFile_Data> IDataList
		{
			get
			{
				WaitForDataList();
				if (_SortedAlyDataFiles != null)
				{
					foreach (var item in _SortedAlyDataFiles)
					{
						yield return GetTcIoTFile_Data(item);
					}
				}
			}
		}

		public int DataFileCount
		{
			get
			{
				WaitForDataList();
				if (_SortedAlyDataFiles == null)
				{
					return 0;
				}
				return _SortedAlyDataFiles.Count;
			}
		}

		public IEnumerable<string> AlyDataFileNames
		{
			get
			{
				// Waits for the scan and then yields the names in set order.
				WaitForDataList();
				foreach (var name in _SortedAlyDataFiles!)
				{
					yield return name;
				}
			}
		}

		public ReadOnlyCollection<Record> Records
		{
			get
			{
				// Once a build has completed, later calls return the current list without waiting.
				if (recordInfoCreated == false)
				{
					if (recordCreating == false)
					{
						// The flag is set before the thread starts so the wait loop below does not
						// exit before the thread begins.
						recordCreating = true;
						this.CreateRecordInfo(recordWithFileList);
					}
					// Polls every 100 ms. If a build throws, recordCreating drops to false while
					// recordInfoCreated stays false, so the loop ends and the current list is
					// returned.
					while (recordInfoCreated == false && recordCreating == true)
					{
						Thread.Sleep(100);
					}
				}

				if (_Records != null)
				{
					return _Records.AsReadOnly();
				}
				else return EmptyRecords;
			}
		}

		/// <summary>
		/// Given in nanoseconds and passed to RecordListCreator. It comes from the constructor or
		/// from the global settings file.
		/// </summary>
		public long RecordGenerationMargin { get; private set; }

		protected SortedSet<String>? SortedAlyDataFiles => _SortedAlyDataFiles;

		/// <summary>
		/// Stores the settings, resolves the extension and location, and scans only if the folder
		/// exists. A rethrown exception still passes through the finally block, so waiters are
		/// released.
		/// </summary>
		protected void Init(string path, bool readData, bool createRecordInfo, bool onlyOnDisk, bool withRecordFileList, bool UseGloblRecordGenMargin, long recordGenerationMargin_ns, string baseTypesPath, TcIoTFile_DataFileType dataFileType)
		{
			try
			{
				BaseTypesPath = baseTypesPath;
				OnlyOnDisk = onlyOnDisk;
				DataFileType = dataFileType;
				// Any other file type leaves DataFileExtension empty.
				switch (dataFileType)
				{
					case TcIoTFile_DataFileType.Tay:
						DataFileExtension = "tay";
						break;
					case TcIoTFile_DataFileType.Csv:
						DataFileExtension = "csv";
						break;
					case TcIoTFile_DataFileType.Json:
						DataFileExtension = "json";
						break;
				}

				// path names the data folder itself: Folder becomes its last segment and Path its
				// parent. Update and FileNameToFilePath put them back together.
				DirectoryInfo dirInfo = new DirectoryInfo(path);
				this.Folder = dirInfo.Name;
				this.Path = dirInfo.Parent.FullName;
				sortedSetCreated = false;

				// Set before scanning so that a Records call during the initial build waits
				// instead of starting a second build.
				recordCreating = createRecordInfo;
				recordWithFileList = withRecordFileList;
				if (UseGloblRecordGenMargin)
					RecordGenerationMargin = GetGlobalRecordGenMargin();
				else
					RecordGenerationMargin = recordGenerationMargin_ns;

				if (Directory.Exists(path))
				{
					this.Update(readData, createRecordInfo);
				}
			}
			catch (System.Exception)
			{
				throw;
			}
			finally
			{
				// Without a readable folder no data files are listed and no record creation
				// starts, so waiting readers are released.
				if (!sortedSetCreated)
				{
					// ??= keeps a set that _Update may already have assigned before it threw.
					_SortedAlyDataFiles ??= new SortedSet<string>();
					recordCreating = false;
					sortedSetCreated = true;
				}
			}
		}

		/// <summary>
		/// Blocks until _Update has built the sorted name set.
		/// </summary>
		private void WaitForDataList()
		{
			// Has no timeout; it relies on Init's finally block or _Update to set the flag.
			while (!sortedSetCreated)
			{
				Thread.Sleep(100);
			}
		}

		/// <summary>
		/// Cancels any earlier pre-read thread and waits up to 500 ms for it, then starts a new
		/// thread with a fresh token.
		/// </summary>
		private void CreateDataList(bool readData, bool createRecordInfo, bool recWithFileList)
		{
			if (_threadData != null)
			{
				if (_ctsData != null) _ctsData.Cancel();
				_threadData.Join(500);
				_threadData = null;
			}
			if (_ctsData != null)
			{
				_ctsData.Dispose();
				_ctsData = null;
			}
			_ctsData = new CancellationTokenSource();
			// The lambda reads _ctsData when the thread runs, so it captures the source created
			// just above.
			_threadData = new Thread(() => { CreateDataList(readData, createRecordInfo, _ctsData.Token, recWithFileList); });
			_threadData.Start();
		}

		/// <summary>
		/// Opens every data file so its header is read. The opened objects stay in _DataDict until
		/// Reset or Dispose releases them.
		/// </summary>
		private void CreateDataList(bool readData, bool createRecordInfo, CancellationToken cancel, bool recWithFileList)
		{
			try
			{
				if (readData)
				{
					foreach (var item in _SortedAlyDataFiles!)
					{
						// Cancellation or any other exception ends the pre-read silently, and the
						// record build below still runs with the same token.
						cancel.ThrowIfCancellationRequested();
						var data = GetTcIoTFile_Data(item);
					}
				}
			}
			catch (Exception) { }

			if (createRecordInfo)
			{
				CreateRecordInfo(cancel, recWithFileList);
			}
		}

		/// <summary>
		/// Follows the same stop-then-restart pattern as CreateDataList, for the thread that
		/// Records starts.
		/// </summary>
		private void CreateRecordInfo(bool recWithFileList = false)
		{
			try
			{
				if (_threadRec != null)
				{
					if (_ctsRec != null) _ctsRec.Cancel();
					_threadRec.Join(500);
					_threadRec = null;
				}
				if (_ctsRec != null)
				{
					_ctsRec.Dispose();
					_ctsRec = null;
				}
				_ctsRec = new CancellationTokenSource();
				_threadRec = new Thread(() => { CreateRecordInfo(_ctsRec.Token, recWithFileList); });
				_threadRec.Start();
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Clears the list first, so readers during a rebuild see no records. An empty folder still
		/// counts as created, with an empty list. OnRecordChanged fires only after a build
		/// completes without an exception.
		/// </summary>
		private void CreateRecordInfo(CancellationToken cancel, bool withFileList)
		{
			recordCreating = true;
			try
			{
				recordInfoCreated = false;
				_Records!.Clear();
				if (_SortedAlyDataFiles!.Count > 0)
				{
					// Replaces the list with the new instance rather than filling the cleared one.
					_Records = _CreateRecordInfo(withFileList, cancel);
				}
				recordInfoCreated = true;
			}
			catch (Exception) { }
			finally
			{
				if (recordInfoCreated)
				{
					OnRecordChanged();
				}
				recordCreating = false;
			}
		}

		/// <summary>
		/// start and end are FILETIME values (100 ns units since 1601 UTC). If file names carry UTC
		/// time they are converted directly; otherwise they are converted to local time before
		/// being formatted into names. For example, with a local offset of +1 h, 12:00 UTC is
		/// looked up as 13:00.
		/// </summary>
		public IEnumerable<ITcIoTFile_Data> GetSubDataList(long start, long end, string? recordName = null)
		{
			var fileNameType = CheckDataFileNames();
			if (fileNameType.HasFlag(AlyDataFileNameType.UtcTimestamp))
			{
				return GetSubDataList(DateTime.FromFileTimeUtc(start), DateTime.FromFileTimeUtc(end), recordName, fileNameType);
			}
			else
			{
				return GetSubDataList(DateTime.FromFileTimeUtc(start).ToLocalTime(), DateTime.FromFileTimeUtc(end).ToLocalTime(), recordName, fileNameType);
			}
		}

		/// <summary>
		/// Uses the DateTime values as given, without converting them.
		/// </summary>
		public IEnumerable<ITcIoTFile_Data> GetSubDataList(DateTime start, DateTime end, string? recordName = null)
		{
			var fileNameType = CheckDataFileNames();
			return GetSubDataList(start, end, recordName, fileNameType);
		}

		/// <summary>
		/// Turns the time bounds into file names and takes the sorted-set range between them,
		/// widened by neighbouring files.
		/// </summary>
		private IEnumerable<ITcIoTFile_Data> GetSubDataList(DateTime start, DateTime end, string? recordName = null, AlyDataFileNameType fileNameType = AlyDataFileNameType.Unknown)
		{
			WaitForDataList();
			if (_SortedAlyDataFiles.Count > 0)
			{
				string startFile = "";
				string endFile = "";

				string firstFile = _SortedAlyDataFiles.ElementAt(0);
				int useFormat = 0;
				// The format is detected from the first name only. The millisecond pattern is
				// tested first because the seconds pattern also matches millisecond names.
				if (Regex.Match(firstFile, @"^Analytics-\d\d\d\d-\d\d-\d\dT\d\d-\d\d-\d\d-\d\d\d", RegexOptions.IgnoreCase).Success)
				{
					useFormat = 1;
					startFile = "Analytics-" + start.ToString("yyyy-MM-ddTHH-mm-ss-fff");
					endFile = "Analytics-" + end.ToString("yyyy-MM-ddTHH-mm-ss-fff");
				}
				else if (Regex.Match(firstFile, @"^Analytics-\d\d\d\d-\d\d-\d\dT\d\d-\d\d-\d\d", RegexOptions.IgnoreCase).Success)
				{ // ^Analytics-\d\d\d\d-\d\d-\d\dT\d\d-\d\d-\d\d
					useFormat = 2;
					startFile = "Analytics-" + start.ToString("yyyy-MM-ddTHH-mm-ss");
					endFile = "Analytics-" + end.ToString("yyyy-MM-ddTHH-mm-ss");
				}

				if (useFormat > 0)
				{
					// The record suffix is appended to both bounds only when some file name ends
					// with that record name.
					if (!String.IsNullOrEmpty(recordName) && _SortedAlyDataFiles.Any((file) => { return file.EndsWith("#" + recordName); }))
					{
						startFile += ("#" + recordName);
						endFile += ("#" + recordName);
					}
					// Both bounds are inclusive under the set's comparer. GetViewBetween throws
					// ArgumentException if startFile sorts after endFile.
					SortedSet<string> subList = _SortedAlyDataFiles.GetViewBetween(startFile, endFile);
					// An empty view means the range falls inside a file that started earlier. The
					// loop walks back from the last name before startFile until it finds a file
					// whose first sample is at or before start, and uses that file as the new
					// lower bound.
					if (subList.Count == 0)
					{ // nimm den nächsten 
						string previousFile = string.Empty;
						// prevList is a lazy query, so Count and ElementAt re-enumerate the set
						// each time.
						var prevList = _SortedAlyDataFiles.Where((f) => { return String.Compare(f, startFile) == -1; });
						int start_index = 0;
						int count = prevList.Count();
						if (prevList != null && count > 0)
						{
							previousFile = prevList.Last();
							start_index = prevList.Count() - 1;
						}
						while (!String.IsNullOrEmpty(previousFile))
						{
							using var prevData = GetTcIoTFile_Data(previousFile);
							if (prevData is null)
							{
								break;
							}
							// Reading one sample is enough to obtain StartTimestamp for the
							// comparison.
							prevData.ReadData(1);
							if (prevData.StartTimestamp <= start.ToFileTimeUtc())
							{
								startFile = previousFile;
								break;
							}
							start_index--;
							if (start_index < 0)
							{
								previousFile = string.Empty;
							}
							else
							{
								previousFile = prevList.ElementAt(start_index);
							}
							prevData.ReleaseData();
						}
						// If no earlier file qualifies, the bounds are unchanged and the view
						// stays empty.
						subList = _SortedAlyDataFiles.GetViewBetween(startFile, endFile);
					}

					// Widens the result by one file before and up to two files after. For example,
					// with files 0..9 and a view of 4..5, the list becomes 3,4,5,6,7. An empty
					// view returns every file.
					var neigbors = subList.ToList();
					// nimm noch einen aus der Ferne
					var nList = _SortedAlyDataFiles.ToList();
					if (neigbors.Count < nList.Count)
					{
						if (neigbors.Count > 0)
						{
							var min = nList.IndexOf(neigbors.First());
							var max = nList.IndexOf(neigbors.Last());
							if (min > 0)
								neigbors.Insert(0, nList[min - 1]);
							// Two files follow max only if max is below Count-2; at Count-2 only
							// one file is added.
							if (max < nList.Count - 2)
							{
								neigbors.Add(nList[max + 1]);
								neigbors.Add(nList[max + 2]);
							}
							else if (max < nList.Count - 1)
							{
								neigbors.Add(nList[max + 1]);
							}
						}
						else
						{
							neigbors = nList;
						}
					}

					foreach (var file in neigbors)
					{
						yield return GetTcIoTFile_Data(file);
					}
				}
				else
				{
					// Names in an unrecognised format cannot be matched to times, so every file is
					// returned.
					foreach (var item in _SortedAlyDataFiles)
					{
						yield return GetTcIoTFile_Data(item);
					}
				}
			}
		}

		/// <summary>
		/// Uses the position in sorted order. ElementAt walks the set, so the cost grows with
		/// index.
		/// </summary>
		public ITcIoTFile_Data? GetDataFileByIndex(int index)
		{
			WaitForDataList();

			if ((index > -1) && (index < _SortedAlyDataFiles.Count))
			{
				string file = _SortedAlyDataFiles.ElementAt(index);
				return GetTcIoTFile_Data(file);
			}
			else return null;
		}

		public ITcIoTFile_Data? GetDataFileByName(string dataFileName)
		{
			WaitForDataList();
			// The extension is stripped so that "name.tay" and "name" find the same entry.
			dataFileName = RemoveEnding(dataFileName);

			if (_SortedAlyDataFiles.Contains(dataFileName))
			{
				return GetTcIoTFile_Data(dataFileName);
			}
			else return null;
		}

		internal async Task<ITcIoTFile_Data?> GetDataFileByNameAsync(string dataFileName)
		{
			// Blocks the calling thread while the scan is still running, even though the method is
			// async.
			WaitForDataList();
			dataFileName = RemoveEnding(dataFileName);

			if (_SortedAlyDataFiles.Contains(dataFileName))
			{
				return await GetTcIoTFile_DataAsync(dataFileName).ConfigureAwait(false);
			}
			else return null;
		}

		public TcIoTBinaryStreamHeader? GetFirstHeader()
		{
			if (this.DataFileCount > 0)
			{
				using (var firstData = this.GetDataFileByIndex(0))
				{
					if (firstData!.Data != null)
					{
						if (firstData.Data is TcIoTBinaryStream binaryStream)
						{
							// Clones the header so it survives the disposal of firstData at the
							// end of the using block.
							return binaryStream.Header.Clone();
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Each object is unsubscribed before it is disposed, so DataFile_Disposed cannot change
		/// _DataDict while it is being enumerated.
		/// </summary>
		public virtual void Reset()
		{
			this.Description?.Dispose();
			this.Symbols?.Dispose();
			if (this._DataDict != null)
			{
				foreach (var data in _DataDict.Values)
				{
					data.Disposed -= DataFile_Disposed;
					data.Dispose();
				}
				this._DataDict.Clear();
			}

			// sortedSetCreated is left true, so readers see an empty set during a rescan instead
			// of waiting.
			this._SortedAlyDataFiles?.Clear();
		}

		public void Update(bool readData = false, bool createRecordInfo = true)
		{
			lock (updateLock)
			{
				this.Reset();
				string path = System.IO.Path.Combine(this.Path, this.Folder);
				this._Update(path, readData, createRecordInfo);
			}
		}

		/// <summary>
		/// Uses the first .tad and the first .tas found. Data files are matched by extension
		/// without regard to case and are stored without it.
		/// </summary>
		protected virtual void _Update(string FolderPath, bool readData, bool createRecordInfo)
		{
			string[] descriptionFiles = Directory.GetFiles(FolderPath, "*.tad", SearchOption.TopDirectoryOnly);
			string[] symbolFiles = Directory.GetFiles(FolderPath, "*.tas", SearchOption.TopDirectoryOnly);

			// The enumeration is lazy and runs only when the SortedSet is built below.
			var enumeration = new FileSystemEnumerable<string>(FolderPath, (ref FileSystemEntry entry) => System.IO.Path.GetFileNameWithoutExtension(entry.FileName.ToString()), new EnumerationOptions { RecurseSubdirectories = false, AttributesToSkip = FileAttributes.Directory });

			enumeration.ShouldIncludePredicate = (ref FileSystemEntry entry) => entry.FileName.ToString().EndsWith("." + DataFileExtension, StringComparison.OrdinalIgnoreCase);

			FileSystemEnumerable<string> dataFiles = enumeration;

			//Read desctiptions if exist
			if (descriptionFiles.Length > 0)
			{
				Description = TcIoTFile_Description.LoadSave(descriptionFiles[0]);
			}

			// Without a symbol file, no data files are listed and no background work starts.
			if (symbolFiles.Length != 0)
			{
				Symbols = new TcIoTFile_Symbols(symbolFiles[0], BaseTypesPath);
				_SortedAlyDataFiles = new SortedSet<string>(dataFiles);

				CreateDataList(readData, createRecordInfo, recordWithFileList);
			}
			else
			{
				_SortedAlyDataFiles = new SortedSet<string>();
				recordCreating = false;
			}
			sortedSetCreated = true;
		}

		/// <summary>
		/// Files count as big and compressed when there are more than 50 and the first header
		/// reports compressed format version 1.0.
		/// </summary>
		private bool IsBigAndCompressedAndVersion1_0() =>
			this.DataFileCount > 50 && this.GetFirstHeader().IsCompressedAndVersion(1, 0);

		/// <summary>
		/// Builds records only for tay files; every other type yields an empty list.
		/// </summary>
		protected virtual List<Record> _CreateRecordInfo(bool withFileList, CancellationToken cancel)
		{
			if (String.Compare(this.DataFileExtension, "tay", true) == 0)
			{
				if (this.IsBigAndCompressedAndVersion1_0())
				{
					return _RecordsForBigCompressedFiles(withFileList, cancel);
				}
				else
				{
					var recordInfo = RecordListCreator.CreateNew(withFileList, this.RecordGenerationMargin);

					ConcurrentBag<TimesInfo> timesInfoBag = new();
					// Reads start, stop and cycle time from all files in parallel. Cancellation
					// throws out of ForEach and is caught in CreateRecordInfo, so the build does
					// not complete.
					Parallel.ForEach(this.DataList, new ParallelOptions { CancellationToken = cancel }, iotData =>
					{
						try
						{
							iotData.ReadTimes(out long start, out long stop, out long cycleTime);
							timesInfoBag.Add(new TimesInfo(start, stop, cycleTime, iotData.RecordName, System.IO.Path.GetFileNameWithoutExtension(iotData.FileName)));
						}
						catch (Exception)
						{
						}
						finally
						{
							iotData.ReleaseData();
						}
					});

					// The bag has no order, so entries are sorted by start time before being
					// appended.
					foreach (var t in timesInfoBag.OrderBy((t) => { return t.Start; }))
					{
						recordInfo.Append(t.Start, t.Stop, t.CycleTime, t.RecordName, t.FileName);
					}
					timesInfoBag.Clear();

					return recordInfo.ToList();
				}
			}
			else return new List<Record>();
		}

		struct TimesInfo
		{
			public long Start;
			public long Stop;
			public long CycleTime;
			public string RecordName;
			public string FileName;

			public TimesInfo(long start, long stop, long cycleTime, string recordName, string fileName)
			{
				this.Start = start;
				this.Stop = stop;
				this.CycleTime = cycleTime;
				this.RecordName = recordName;
				this.FileName = fileName;
			}
		}

		/// <summary>
		/// Reads only each file's first sample and assumes a regular interval between file starts.
		/// If every step equals the most common one, all files form one record. Otherwise each step
		/// that differs closes a record at file i. For example, starts 0,10,20,35,45 give steps
		/// 10,10,15,10, so files 0..2 form one record and files 3..4 another.
		/// </summary>
		private List<Record> _RecordsForBigCompressedFiles(bool withFileList, CancellationToken cancel)
		{
			var lastList = new List<Record>();

			var startTimes = new List<long>();
			var timeDiffs = new List<long>();
			var recNames = new List<string>();
			foreach (var adsData in this.DataList)
			{
				cancel.ThrowIfCancellationRequested();
				if (!adsData.DataAvailable)
				{
					adsData.ReadData(1);
				}
				recNames.Add(adsData.RecordName);
				startTimes.Add(adsData.StartTimestamp);
				if (startTimes.Count > 1)
				{
					timeDiffs.Add(startTimes[startTimes.Count - 1] - startTimes[startTimes.Count - 2]);
				}
				adsData.ReleaseData();
			}
			if (timeDiffs.Count > 0 && (timeDiffs.Any(o => (o != timeDiffs.First()))) == false)
			{
				using (var item = this.GetDataFileByName(this._SortedAlyDataFiles!.Last()))
				{
					item.ReadData();
					if (withFileList)
					{
						this.AddRecord(startTimes.First(), item.EndTimestamp, recNames.First(), this._SortedAlyDataFiles.ToList(), lastList);
					}
					else
					{
						this.AddRecord(startTimes.First(), item.EndTimestamp, recNames.First(), lastList);
					}
				}
			}
			else
			{
				// OrderByDescending is stable, so on a tie the step that occurs first wins.
				var maxDiff = timeDiffs.GroupBy(i => i).OrderByDescending(grp => grp.Count()).Select(grp => grp.Key).First();
				var sFileList = this._SortedAlyDataFiles!.ToArray();
				var lastFileName = sFileList[sFileList.Length - 1];
				int start = 0;
				for (int i = 0; i < timeDiffs.Count; i++)
				{
					cancel.ThrowIfCancellationRequested();
					if (timeDiffs[i] != maxDiff)
					{
						using (var item = this.GetDataFileByName(sFileList[i]))
						{
							item.ReadData();
							if (withFileList)
							{
								var fileList = this._SortedAlyDataFiles.GetViewBetween(sFileList[start], sFileList[i]);
								this.AddRecord(startTimes[start], item.EndTimestamp, recNames[start], fileList.ToList(), lastList);
							}
							else
							{
								this.AddRecord(startTimes[start], item.EndTimestamp, recNames[start], lastList);
							}
						}
						start = i + 1;
					}
				}
				using (var item = this.GetDataFileByName(lastFileName))
				{
					item.ReadData();
					if (withFileList)
					{
						var fileList = this._SortedAlyDataFiles.GetViewBetween(sFileList[start], lastFileName);
						this.AddRecord(startTimes[start], item.EndTimestamp, recNames[start], fileList.ToList(), lastList);
					}
					else
					{
						this.AddRecord(startTimes[start], item.EndTimestamp, recNames[start], lastList);
					}
				}
			}

			return lastList;
		}

		private void AddRecord(long start, long end, string record, List<Record> _Records)
		{
			this.AddRecord(start, end, record, null, _Records);
		}

		/// <summary>
		/// Record ids run from 1 in order of addition. Records whose start or end is not positive
		/// are dropped.
		/// </summary>
		private void AddRecord(long start, long end, string record, List<string>? fileList, List<Record> _Records)
		{
			if (start > 0 && end > 0)
			{
				_Records.Add(new Record((uint)(_Records.Count + 1), start, end, record, fileList));
			}
		}

		protected virtual System.Collections.Generic.IEnumerable<TcIoTBinaryStreamSample> _GetBinaryStreamSamples(TcIoTFile_Data data, FileTableEntry tableEntry, IndexTable indicees, long StartTime, long EndTime, uint DownSamplingFactor = 1, QueryFlags flags = QueryFlags.None)
		{
			// Callers here pass null for tableEntry and indicees.
			return data.Data.GetBinaryStreamSamples(StartTime, EndTime, DownSamplingFactor, flags);
		}

		public IEnumerable<TcIoTBinaryStreamSample> GetBinaryStreamSamples(TcIoTFile_Data data)
		{
			return data.Data.GetBinaryStreamSamples();
		}

		/// <summary>
		/// Each file is disposed once its samples have been enumerated, so samples must not be used
		/// after the enumerator has moved past their file. Files of other types, such as CSV or
		/// JSON data, hold no binary samples and are disposed and skipped.
		/// </summary>
		public virtual IEnumerable<TcIoTBinaryStreamSample> GetBinaryStreamSamples(long StartTime, long EndTime, uint downSamplingFactor = 1, QueueDiagnositics? queueDiagnositics = null, QueryFlags flags = QueryFlags.None)
		{
			// The file range comes from the FILETIME overload of GetSubDataList. Neighbouring
			// files are included, and the time filter is applied per file.
			foreach (var file in this.GetSubDataList(StartTime, EndTime, null))
			{
				using (file) if (file is TcIoTFile_Data dataFile)
				{
					foreach (var item in this._GetBinaryStreamSamples(dataFile, null, null, StartTime, EndTime, downSamplingFactor, flags))
					{
						yield return item;
					}
					if (queueDiagnositics != null)
					{
						// Counted only after a file's samples have been fully enumerated. DataSize
						// is in MiB: bytes divided by 1024 twice.
						queueDiagnositics.FileCount++;
						queueDiagnositics.DataSize += dataFile.Data.DataLength / 1024d / 1024d;
					}
				}
			}
		}

		public virtual IEnumerable<TcIoTBinaryStreamSample> GetBinaryStreamSamples()
		{
			foreach (var file in this.DataList)
			{
				using (var dataFile = file)
				{
					foreach (var item in dataFile.Data.GetBinaryStreamSamples())
					{
						yield return item;
					}
				}
			}
		}

		protected virtual IEnumerable<TcIoTBinaryStreamSample> _GetBinaryStreamSamples(TcIoTFile_Data data, FileTableEntry tableEntry, IndexTable indicees, uint DownSamplingFactor = 1, QueryFlags flags = QueryFlags.None)
		{
			return data.Data.GetBinaryStreamSamples(DownSamplingFactor, flags);
		}

		public virtual IEnumerable<TcIoTBinaryStreamSample> GetBinaryStreamSamples(TcIoTFile_Data data, uint DownSamplingFactor = 1, QueryFlags flags = QueryFlags.None)
		{
			return this._GetBinaryStreamSamples(data, null, null, DownSamplingFactor, flags);
		}

		public IEnumerable<TcIoTBinaryStreamSample> GetBinaryStreamSamples(Record record, uint downSamplingFactor = 1, QueueDiagnositics? queueDiagnositics = null)
		{
			return this.GetBinaryStreamSamples(record.StartTimestamp, record.EndTimestamp, downSamplingFactor, queueDiagnositics);
		}

		/// <summary>
		/// Does nothing in the base class.
		/// </summary>
		public virtual void UpdateFiles(CancellationToken token, int uncompressedShift = 100, bool keepCompression = false, int newCompressionWith = 8, bool parallelize = true, UpdateProgressDel? reportProgress = null)
		{
		}

		public virtual bool UpdateSuggested()
		{
			return false;
		}

		/// <summary>
		/// Reads RecordGenerationMargin_ns from a settings XML in the user's application-data
		/// folder. If the file does not exist, one is written containing 0. Unreadable or
		/// unparsable content yields 0.
		/// </summary>
		private long GetGlobalRecordGenMargin()
		{
			lock (objGetGlobalRecGenMargin)
			{
				long margin = 0;
				string filePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
					"ExampleVendor", "TwinCAT IoT API", "TcIoTAPI_Settings.xml");
				if (System.IO.File.Exists(filePath))
				{
					try
					{
						var element = XDocument.Load(filePath).Element("TcIotAPISettings")?.Element("RecordGenerationMargin_ns");
						if (element != null)
						{
							// A failed parse leaves margin at 0.
							_ = long.TryParse(element.Value, out margin);
						}
					}
					catch
					{
					}
				}
				else
				{
					try
					{
						if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(filePath)))
						{
							Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath));
						}

						var doc = new XDocument(
							new XDeclaration("1.0", "utf-8", "yes"),
							new XElement("TcIotAPISettings",
							new XElement("RecordGenerationMargin_ns", margin)));
						doc.Save(filePath);
					}
					catch
					{
					}
				}
				return margin;
			}
		}

		#region AlyDataFileNames
		/// <summary>
		/// Inspects the first data file once. The time in its name is compared with its first
		/// sample: a difference smaller than one cycle time marks UtcTimestamp, otherwise
		/// FileTimeTimestamp. The record suffix "#" marks WithRecordName.
		/// </summary>
		public AlyDataFileNameType CheckDataFileNames()
		{
			if (_dataFileType == AlyDataFileNameType.Unknown)
			{
				_dataFileType = AlyDataFileNameType.Unknown;
				using var fileName = this.GetDataFileByIndex(0);
				if (fileName != null)
				{
					fileName.ReadData(1);
					if (fileName.FileName.Contains("#"))
					{
						this._dataFileType = AlyDataFileNameType.WithRecordName;
					}
					long cycleTime = fileName.CycleTime;
					try
					{
						// The timestamp follows "Analytics-": 23 characters with milliseconds,
						// 19 for a seconds-only name.
						string DTName = fileName.FileName.Substring(10);
						var DT = new DateTime();
						if (Regex.Match(fileName.FileName, @"^Analytics-\d\d\d\d-\d\d-\d\dT\d\d-\d\d-\d\d-\d\d\d", RegexOptions.IgnoreCase).Success)
						{
							DT = DateTime.ParseExact(DTName.Substring(0, 23), "yyyy-MM-ddTHH-mm-ss-fff", System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat);
							// DateTime ticks and FILETIME both use 100 ns units, so the tolerance
							// is raised to at least 10000 for millisecond names; a cycle of 5000
							// becomes 10000.
							if (cycleTime < TimeSpan.TicksPerMillisecond) cycleTime = TimeSpan.TicksPerMillisecond; // Min 1 ms precision
						}
						else if (Regex.Match(fileName.FileName, @"^Analytics-\d\d\d\d-\d\d-\d\dT\d\d-\d\d-\d\d", RegexOptions.IgnoreCase).Success)
						{
							DT = DateTime.ParseExact(DTName.Substring(0, 19), "yyyy-MM-ddTHH-mm-ss", System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat);
							// The same tolerance floor, 10,000,000 units, applies to names that
							// carry only seconds.
							if (cycleTime < TimeSpan.TicksPerSecond) cycleTime = TimeSpan.TicksPerSecond; // Min 1 second precision
						}

						// The year check skips the default DateTime left when neither pattern
						// matched.
						if (DT.Year > 2000)
						{
							if (fileName.StartTimestamp > 0)
							{
								if (System.Math.Abs(DT.ToFileTimeUtc() - fileName.StartTimestamp) < cycleTime)
								{
									this._dataFileType |= AlyDataFileNameType.UtcTimestamp;
								}
								else this._dataFileType |= AlyDataFileNameType.FileTimeTimestamp;
							}
							else
							{ // Sollte nicht sein
								// A first sample without a positive start is treated as UTC.
								this._dataFileType |= AlyDataFileNameType.UtcTimestamp;
							}
						}
					}
					catch (Exception) { }
				}
			}

			return _dataFileType;
		}
		#endregion

		public string DataFileNameToFilePath(string fileName)
		{
			// For example, "name" becomes Path/Folder/name.tay for tay files.
			return FileNameToFilePath(fileName, DataFileExtension);
		}

		protected string FileNameToFilePath(string fileName, string extension)
		{
			// TrimStart makes ".tay" and "tay" give the same path.
			return System.IO.Path.Combine(this.Path, this.Folder, fileName + "." + extension.TrimStart('.'));
		}

		/// <summary>
		/// Creates a new object on every call, even for a name already open, and gives it the next
		/// handle. It registers the object for removal when disposed. An unhandled file type
		/// returns null.
		/// </summary>
		protected virtual ITcIoTFile_Data _CreateDataFile(string fileName)
		{
			lock (objGetDataFileLock)
			{
				ITcIoTFile_Data? data = null;
				switch (this.DataFileType)
				{
					case TcIoTFile_DataFileType.Tay:
						{
							this.handleCounter++;
							data = new TcIoTFile_Data(this.DataFileNameToFilePath(fileName), this.OnlyOnDisk,
									this.handleCounter);
						}
						break;
					case TcIoTFile_DataFileType.Csv:
						{
							this.handleCounter++;
							data = new TcIoTFile_Csv_Data(this.DataFileNameToFilePath(fileName), this.OnlyOnDisk, this.handleCounter);
						}
						break;
					case TcIoTFile_DataFileType.Json:
						{
							this.handleCounter++;
							data = new TcIoTFile_Json_Data(this.DataFileNameToFilePath(fileName), this.Symbols, this.OnlyOnDisk, this.handleCounter);
						}
						break;
				}
				if (data != null)
				{
					data.Disposed += new EventHandler(this.DataFile_Disposed);
					this._DataDict!.Add(this.handleCounter, data);
				}
				return data;
			}
		}

		private ITcIoTFile_Data GetTcIoTFile_Data(string dataFileName)
		{
			// The header is read before the object is returned.
			var dataFile = this._CreateDataFile(dataFileName);
			dataFile.ReadHeader();
			return dataFile;
		}

		private async Task<ITcIoTFile_Data> GetTcIoTFile_DataAsync(string dataFileName)
		{
			var dataFile = this._CreateDataFile(dataFileName);
			await dataFile.ReadHeaderAsync().ConfigureAwait(false);
			return dataFile;
		}

		/// <summary>
		/// Removes the disposed object by its handle, under the same lock that _CreateDataFile
		/// uses.
		/// </summary>
		private void DataFile_Disposed(object? sender, EventArgs e)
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
			return System.IO.Path.GetFileNameWithoutExtension(dataFileName);
		}

		protected void OnRecordChanged()
		{
			if (this.RecordChanged != null)
			{
				this.RecordChanged(this, EventArgs.Empty);
			}
		}

		#region IDisposable Member

		// Test for redundant calls
		protected bool disposedValue;

		/// <summary>
		/// Freigeben der belegten Ressoucen
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
			// Stops both threads, waiting up to 500 ms each, then disposes symbols, description,
			// open data objects and records. Exceptions are swallowed, and disposedValue is set
			// even when disposing is false.
			if (!disposedValue)
			{
				if (disposing)
				{
					try
					{
						if (_threadData != null)
						{
							if (_ctsData != null) _ctsData.Cancel();
							_threadData.Join(500);
							_threadData = null;
						}
						if (_ctsData != null)
						{
							_ctsData.Dispose();
							_ctsData = null;
						}

						if (_threadRec != null)
						{
							if (_ctsRec != null) _ctsRec.Cancel();
							_threadRec.Join(500);
							_threadRec = null;
						}
						if (_ctsRec != null)
						{
							_ctsRec.Dispose();
							_ctsRec = null;
						}
						this.Folder = null!;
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
						if (this._DataDict != null)
						{
							foreach (var data in _DataDict.Values)
							{
								data.Disposed -= DataFile_Disposed;
								data.Dispose();
							}
							this._DataDict.Clear();
							this._DataDict = null;
						}
						if (this._SortedAlyDataFiles != null)
						{
							this._SortedAlyDataFiles.Clear();
							this._SortedAlyDataFiles = null;
						}
						// Records are disposed and the list is emptied, but the list instance is
						// kept.
						if (this._Records != null)
						{
							foreach (var record in this._Records)
							{
								record.Dispose();
							}
							this._Records.Clear();
						}
					}
					catch (Exception) { }
				}

				disposedValue = true;
			}
		}

		/// <summary>
		/// Wird aufgerufen wenn das Objekt gelöscht wird.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
		}
		#endregion IDisposable Member
	}
}
