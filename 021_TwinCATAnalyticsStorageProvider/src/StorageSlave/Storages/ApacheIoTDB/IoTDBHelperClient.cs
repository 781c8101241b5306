/*
 * Shares Apache IoTDB session pools between client instances, keyed by a connection key, and
 * routes every write, read, delete and metadata call to the pool for that key. The constructor
 * adds a reference to a pool in a static dictionary, creating it if needed, under a per-key
 * semaphore. Connect opens the sessions and, when the settings give no timestamp precision,
 * detects it once per pool from the server. Write and ReadTimeRange turn FILETIME or DateTime
 * values into raw timestamps in that precision. Dispose or a pool connection error gives the
 * reference back exactly once. The static path checks rewrite timeseries paths and measure names
 * into letters, digits and underscores.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Apache.IoTDB;
using Apache.IoTDB.DataStructure;
using System.Text.RegularExpressions;
using TwinCAT.Analytics.StorageProvider.Storage.ApacheIoTDB;
using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Storages.ApacheIoTDB
{
    internal class IoTDBHelperClient : IDisposable
    {
        #region Local members
        /// <summary>
        /// Pools shared by every client created with the same key; an entry is removed only by
        /// ReleasePool when Release reports true, by ReleaseSharedPoolIfUnused, or by
        /// ForceRelease_AllSessionPools.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SharedSessionPool> _sessionPools = new ConcurrentDictionary<string, SharedSessionPool>();
        /// <summary>
        /// One semaphore per key, never removed, so adding, releasing and disposing the pool of one
        /// key run one at a time.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _poolKeyLocks = new ConcurrentDictionary<string, SemaphoreSlim>();

        /// <summary>
        /// Every operation looks the pool up by this key; once the pool is gone, methods return -1,
        /// DateTime.MinValue, false or no rows, or throw, as each one states.
        /// </summary>
        private string connectionKey;
        // Set to 1 once this client's pool reference has been given back, so it is given back only once.
        private int referenceReleased;
        #endregion

        public event EventHandler<ConnectionCheckError_EventArg> ConnectionError;

        #region Construction
        public const int DefaultConnectTimeout = 30000;
        /// <summary>
        /// 12 MB, the byte budget one fetched frame may use when GetFetchSize sizes it.
        /// </summary>
        private const long MaxFetchFrameBytes = 12L * 1024 * 1024;  // Apache Thrift frame limit is 16 MB; stay comfortably under it
        public const int QueryFetchSize = 2000; // default number of rows fetched per network round trip, 2000 fits inside the thrift frame size

        /// <summary>
        /// The settings and fetch size only take effect for the first client of a key, because
        /// GetOrAdd skips its factory when a pool already exists.
        /// </summary>
        public IoTDBHelperClient(ApacheIotDBDataStoreSettings settings, string _connectionKey, int bytesPerRow = 0)
        {
            connectionKey = _connectionKey;
            AddSharedPool(connectionKey, settings, GetFetchSize(bytesPerRow));
        }

        // Fetch size is inversely proportional to the row size: wide rows (e.g. CV point data with ~100+ columns)
        // get a smaller fetch size so every fetched frame stays under the 16 MB Thrift limit; narrow rows keep QueryFetchSize.
        private static int GetFetchSize(int bytesPerRow)
        {
            if (bytesPerRow <= 0)
                return QueryFetchSize;

            // Example: 10000 bytes per row gives 12582912 / 10000 = 1258 rows; 1000 bytes per row
            // gives 12582, capped to 2000; a row wider than 12 MB gives 0, raised to 1.
            long rowSize = MaxFetchFrameBytes / bytesPerRow;
            return (int)Math.Max(1, Math.Min(QueryFetchSize, rowSize));
        }

        // The server's configured timestamp precision, when explicitly set in the settings (never queries the server).
        // Callback implementations must test this before doing anything that may touch the server or throw, since
        // ReadTimeRange / Select / Delete query the server to detect the precision when it is unset.
        public static bool TryGetTimePrecision(ApacheIotDBDataStoreSettings settings, out IoTDBTimePrecision precision)
        {
            // When Precision is unset the out value is the enum default and must not be used; only
            // the return value tells whether it is real.
            precision = settings.Precision ?? default;
            return settings.Precision.HasValue;
        }

        /// <summary>
        /// Takes the first SHOW VARIABLES row whose first column is TimestampPrecision and whose
        /// second column parses; a failing query and a missing or unparsable row both end in an
        /// InvalidOperationException.
        /// </summary>
        private static async Task<IoTDBTimePrecision> DetectTimePrecisionCore(SharedSessionPool pool)
        {
            try
            {
                await foreach (var row in pool.Select("SHOW VARIABLES"))
                {
                    // Rows with fewer than two columns cannot hold a name and a value.
                    if (row.Data == null || row.Data.Count < 2)
                        continue;

                    if (string.Equals(row.Data[0]?.ToString(), "TimestampPrecision", StringComparison.OrdinalIgnoreCase) &&
                        IoTDBTimestamp.TryParse(row.Data[1]?.ToString(), out var precision))
                    {
                        ASP_Logging.LogStorageInfo($"IoTDB ({pool.Settings.Host}:{pool.Settings.Port}) uses timestamp precision: {precision}.");
                        return precision;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Could not read timestamp precision from IoTDB ({pool.Settings.Host}:{pool.Settings.Port}): {ex.Message}", ex);
            }

            throw new InvalidOperationException(
                $"IoTDB ({pool.Settings.Host}:{pool.Settings.Port}) did not report a recognized timestamp precision.");
        }
        #endregion

        #region Connection
        /// <summary>
        /// Blocks on CheckConnection with the 30 s default timeout; any exception, including the
        /// AggregateException from Result, is logged at debug level and reported as false.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                try
                {
                    var t = CheckConnection(DefaultConnectTimeout);
                    return t.Result;
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogStorageDebug("Error on ConnectionCheck: " + ex.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// The user is set only when it has non-whitespace text, the password whenever it is
        /// non-empty, so a whitespace-only password is still passed on.
        /// </summary>
        public static SessionPool.Builder GetBuilder(ApacheIotDBDataStoreSettings settings, int fetchSize = QueryFetchSize)
        {
            var builder = new SessionPool.Builder()
                .SetPort(settings.Port)
                .SetHost(settings.Host)
                .SetPoolSize(settings.PoolSize)
                .SetFetchSize(fetchSize);

            if (!string.IsNullOrWhiteSpace(settings.User))
                builder.SetUsername(settings.User);

            if (!string.IsNullOrEmpty(settings.Password))
                builder.SetPassword(settings.Password);

            return builder;
        }

        /// <summary>
        /// Does nothing when no pool exists for the key and returns without an exception when
        /// OpenSession reports a timeout. The detected precision is stored on the shared pool, so
        /// later clients of the same key skip the SHOW VARIABLES query.
        /// </summary>
        public async Task Connect(CancellationToken ct, int timeout = DefaultConnectTimeout)
        {
            try
            {
                if (_sessionPools.TryGetValue(this.connectionKey, out var pool))
                {
                    if (!await pool.OpenSession(ct, timeout))
                        return; // time out exceeded

                    var settings = pool.Settings;
                    if (!settings.Precision.HasValue && !pool.DetectedPrecision.HasValue)
                        pool.DetectedPrecision = await DetectTimePrecisionCore(pool);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Only the message is kept in the new exception; the original is not attached as
                // inner exception.
                throw new Exception($"Error connecting to IoTDBHelperClient: " + ex.Message);
            }
        }

        // Effective timestamp precision of the shared pool: the configured value, else the one detected from the server.
        public IoTDBTimePrecision? DetectedPrecision => _sessionPools.TryGetValue(this.connectionKey, out var pool)
            ? pool.Settings.Precision ?? pool.DetectedPrecision
            : null;


        /// <summary>
        /// Returns false without contacting the server when the key has no pool.
        /// </summary>
        public async Task<bool> CheckConnection(int timeout = DefaultConnectTimeout)
        {
            return _sessionPools.TryGetValue(this.connectionKey, out var pool) && await pool.CheckConnection(timeout);
        }

        /// <summary>
        /// Subscribes this client to the pool's connection errors, blocks until the check has
        /// started, and reports the pool's running flag. Dispose removes the subscription.
        /// </summary>
        public bool StartConnectionCheck()
        {
            if (_sessionPools.TryGetValue(this.connectionKey, out var pool))
            {
                pool.ConnectionError += OnClientConnectionError;
                pool.StartConnectionCheck().Wait();
                return pool.ConnectionCheckRunning;
            }

            return false;
        }

        private static SemaphoreSlim GetPoolKeyLock(string key)
        {
            return _poolKeyLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        }

        /// <summary>
        /// GetOrAdd and AddRef run under the same key lock as ReleasePool, so a pool cannot be
        /// disposed between being found and being referenced. The pool gets a factory that builds a
        /// SessionPool with these settings and fetch size.
        /// </summary>
        private void AddSharedPool(string key, ApacheIotDBDataStoreSettings settings, int fetchSize)
        {
            var keyLock = GetPoolKeyLock(key);
            keyLock.Wait();

            try
            {
                var sharedPool = _sessionPools.GetOrAdd(key, _ => new SharedSessionPool(
                    () => GetBuilder(settings, fetchSize).Build(),
                    settings));

                sharedPool.AddRef();
            }
            finally
            {
                keyLock.Release();
            }
        }

        /// <summary>
        /// With slowShutDown the reference is given back only after a 30 s delay, taken before the
        /// key lock is acquired.
        /// </summary>
        private async Task ReleasePool(string poolKey, bool slowShutDown = true)
        {
            if (slowShutDown)
                await Task.Delay(DefaultConnectTimeout);

            var keyLock = GetPoolKeyLock(poolKey);
            await keyLock.WaitAsync();

            try
            {
                // Disposal and removal both happen inside the lock, so a concurrent AddSharedPool
                // for this key waits and then creates a new pool instead of referencing the
                // disposed one.
                if (_sessionPools.TryGetValue(poolKey, out var sharedPool) && sharedPool.Release())
                {
                    await sharedPool.DisposeAsync();
                    _sessionPools.TryRemove(poolKey, out _);
                }
            }
            finally
            {
                keyLock.Release();
            }
        }

        /// <summary>
        /// Static variant for callers without a client: a null key returns false, and the pool is
        /// disposed and removed only when it reports IsUnreferenced.
        /// </summary>
        public static async Task<bool> ReleaseSharedPoolIfUnused(string poolKey)
        {
            if (poolKey == null)
                return false;

            var keyLock = GetPoolKeyLock(poolKey);
            await keyLock.WaitAsync();

            try
            {
                if (_sessionPools.TryGetValue(poolKey, out var sharedPool) && sharedPool.IsUnreferenced)
                {
                    await sharedPool.DisposeAsync();
                    _sessionPools.TryRemove(poolKey, out _);
                    return true;
                }

                return false;
            }
            finally
            {
                keyLock.Release();
            }
        }

        /// <summary>
        /// Disposes and removes every pool without taking the key locks and whatever its
        /// references; clients still holding a key afterwards find no pool.
        /// </summary>
        public static async Task ForceRelease_AllSessionPools()
        {
            foreach (var session in _sessionPools)
            {
                await session.Value.DisposeAsync();
                _sessionPools.TryRemove(session.Key, out _);
            }
        }
        #endregion

        #region Timestamp precision
        // The pool's effective timestamp precision. Throws if there is no open session: timestamp conversion must never
        // guess a precision, callers (ReadTimeRange / Select / Delete) already require a live connection.
        private IoTDBTimePrecision RequirePrecision()
        {
            // Needs a pool for the key; pool.Precision is read only after Connect has run for it.
            if (!_sessionPools.TryGetValue(connectionKey, out var pool))
                throw new InvalidOperationException("Cannot determine the IoTDB timestamp precision: no open session pool. Connect() must succeed first.");

            return pool.Precision;
        }
        #endregion

        #region Write
        private async Task WriteRaw(string timeSeries, List<string> measures, List<IoTDBColumnDataType> datatypes, List<long> rawTimestamps, List<List<object>> values)
        {
            if (_sessionPools.TryGetValue(this.connectionKey, out var pool))
            {
                // The datatypes list is mapped in order, so it must line up with measures and with
                // each row of values.
                var typeList = datatypes.Select(d => Extensions.ToDriverDataType(d)).ToList();
                var tablet = new Tablet(timeSeries, measures, typeList, values, rawTimestamps);
                int errorCode = await pool.Write(tablet);
                // A non-zero code first goes through the read-only check, which throws its own
                // message; any other failure code throws the generic insert error below. Without a
                // pool the write is skipped silently.
                int returnCode = await CheckReturnCode(errorCode);

                if (returnCode != 0) throw new Exception("Error accessing IoTDB: Failed to insert Tablet.");
            }
        }

        public Task Write(string timeSeries, List<string> measures, List<IoTDBColumnDataType> datatypes, List<long> fileTimes, List<List<object>> values)
        {
            // fileTimes are FILETIME ticks; IoTDB expects raw timestamps in the pool's precision.
            var precision = RequirePrecision();
            // Precision is resolved once per call, and the list of converted timestamps keeps the
            // order of fileTimes.
            return WriteRaw(timeSeries, measures, datatypes,
                fileTimes.Select(ft => IoTDBTimestamp.FromFileTime(ft, precision)).ToList(), values);
        }
        #endregion

        #region Read
        // True when the timeseries currently holds at least one sample (single-row probe, used for the OPC monitoring reconnect check).
        public async Task<bool> AnyData(string timeSeries)
        {
            // False when the key has no pool, without contacting the server.
            return _sessionPools.TryGetValue(this.connectionKey, out var pool) && await pool.AnyData(timeSeries);
        }

        // Streams query rows on demand through the connection's private pool
        // (no shared Result object, no session-response-mismatch across interleaved queries).
        // The time window is taken in file time (UTC ticks) and converted with the pool's effective precision.
        public IAsyncEnumerable<IoTDBDataRow> ReadTimeRange(string timeSeries, List<string> measures, DateTime start, DateTime end)
        {
            // RequirePrecision runs here, when the method is called, not on first enumeration,
            // because ReadTimeRangeRaw is a lazy async iterator; a missing pool therefore throws
            // immediately.
            var precision = RequirePrecision();
            return ReadTimeRangeRaw(timeSeries, measures,
                IoTDBTimestamp.FromDateTimeOffset(start, precision),
                IoTDBTimestamp.FromDateTimeOffset(end, precision));
        }

        // Time range as raw timestamps (already in the server time unit)
        internal async IAsyncEnumerable<IoTDBDataRow> ReadTimeRangeRaw(string timeSeries, List<string> measures, long start, long end)
        {
            // Checked only when enumeration starts; if the pool is gone by then the sequence is
            // empty.
            if (_sessionPools.TryGetValue(this.connectionKey, out var pool))
            {
                await foreach (var row in pool.ReadTimeRange(timeSeries, measures, start, end))
                {
                    yield return row;
                }
            }
        }

        /// <summary>
        /// The query text is passed on unchanged, and an empty sequence is returned when the key
        /// has no pool.
        /// </summary>
        public async IAsyncEnumerable<IoTDBDataRow> Select(string query)
        {
            if (_sessionPools.TryGetValue(this.connectionKey, out var pool))
            {
                await foreach (var row in pool.Select(query))
                {
                    yield return row;
                }
            }
        }
        #endregion

        #region Delete
        /// <summary>
        /// -1 means no pool; otherwise the pool's result is returned without the read-only check.
        /// </summary>
        public async Task<int> Delete(List<string> timeSeriesList)
        {
            if (_sessionPools.TryGetValue(this.connectionKey, out var pool))
                return await pool.Delete(timeSeriesList);

            return -1;
        }

        /// <summary>
        /// Unlike the list overload, this throws both when no pool exists and when the code is
        /// non-zero after CheckReturnCode.
        /// </summary>
        public async Task Delete(string timeSeries)
        {
            if (_sessionPools.TryGetValue(this.connectionKey, out var pool))
            {
                int returnCode;
                int errorCode = await pool.Delete(timeSeries);
                returnCode = await CheckReturnCode(errorCode);

                if (returnCode != 0) throw new Exception($"Error accessing IoTDB: Failed to delete time series. (ResultCode: {returnCode})");
            }
            else
                throw new Exception($"Error accessing IoTDB: No session available to delete time series.");
        }

        /// <summary>
        /// The DateTime bounds go to the pool unchanged; no precision conversion happens in this
        /// class.
        /// </summary>
        public async Task<int> DeleteTimeRange(string timeSeries, DateTime start, DateTime end)
        {
            if (_sessionPools.TryGetValue(this.connectionKey, out var pool))
                return await pool.DeleteTimeRange(timeSeries, start, end);

            return -1;
        }

        /// <summary>
        /// A read-only database throws through CheckReturnCode; any other non-zero code is returned
        /// to the caller.
        /// </summary>
        public async Task<int> DeleteOlderThan(string timeSeries, DateTime olderThan)
        {
            if (_sessionPools.TryGetValue(this.connectionKey, out var pool))
            {
                int errorCode = await pool.DeleteOlderThan(timeSeries, olderThan);
                return await CheckReturnCode(errorCode);
            }

            return -1;
        }

        /// <summary>
        /// Drops the table named by timeSeries through the pool; -1 when no pool exists.
        /// </summary>
        public async Task<int> DeleteDataBase(string timeSeries)
        {
            if (_sessionPools.TryGetValue(this.connectionKey, out var pool))
                return await pool.DropTable(timeSeries);

            return -1;
        }

        /// <summary>
        /// DateTime.MinValue marks that no pool was available.
        /// </summary>
        public async Task<DateTime> GetStartTime(string timeSeries)
        {
            if (_sessionPools.TryGetValue(this.connectionKey, out var pool))
                return await pool.GetStartTime(timeSeries);

            return DateTime.MinValue;
        }
        #endregion

        #region Error Handling
        /// <summary>
        /// The system mode is queried only for non-zero codes; a mode beginning with ReadOnly
        /// throws, any other mode returns the code unchanged.
        /// </summary>
        private async Task<int> CheckReturnCode(int returnCode)
        {
            if (returnCode != 0 && _sessionPools.TryGetValue(this.connectionKey, out var pool))
            {
                var value = await pool.GetDBSystemMode();

                if (value.StartsWith("ReadOnly", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Error writing Data to IoTDB: DB is in Read-Only Mode.");
            }

            return returnCode;
        }

        /// <summary>
        /// The exchange ensures that this handler and Dispose together give the pool reference back
        /// at most once. The release runs without delay and is awaited for at most 2000 ms, the
        /// QueryFetchSize value used as a millisecond bound. The event is forwarded in either case.
        /// </summary>
        private void OnClientConnectionError(object sender, ConnectionCheckError_EventArg e)
        {
            if (Interlocked.Exchange(ref referenceReleased, 1) == 0)
                ReleasePool(this.connectionKey, false).Wait(QueryFetchSize);
            ConnectionError?.Invoke(sender, e);
        }

        /// <summary>
        /// True when the key has no pool, for example after an error release removed it, or when
        /// the pool flags a connection error; a null key gives false.
        /// </summary>
        public static bool GetErrorState(string connKey)
        {
            if (connKey == null)
                return false;

            return !_sessionPools.TryGetValue(connKey, out var session) || session.bConnectionError;
        }
        #endregion

        #region Path and Measure checks
        // From https://iotdb.apache.org/UserGuide/Master/API/Programming-Java-Native-API.html#write-data
        // Special characters need to be checked: We only allow A-Z, a-z, 0-9 and _ inside a path part.

        public static string CheckTimeseriesPath(string timeseriesPath)
        {
            // Whitespace input comes back unchanged. Colons are removed before splitting on dots,
            // a leading root part is lower-cased, and every other part goes through
            // CheckMeasureName. Example: "Root.Plant:1.Temp[0]" becomes "root.Plant1.Temp_0", and
            // "a.root" becomes "a.m_root".
            if (string.IsNullOrWhiteSpace(timeseriesPath))
                return timeseriesPath;

            timeseriesPath = timeseriesPath.Replace(":", "");

            var pathParts = timeseriesPath.Split('.');
            for (int iPart = 0; iPart < pathParts.Length; iPart++)
            {
                if (iPart == 0 && pathParts[iPart].Equals("root", StringComparison.OrdinalIgnoreCase))
                    pathParts[iPart] = "root";
                else
                    pathParts[iPart] = CheckMeasureName(pathParts[iPart]);
            }

            return string.Join(".", pathParts);
        }

        public static string CheckMeasureName(string measure)
        {
            if (string.IsNullOrWhiteSpace(measure))
            {
                ASP_Logging.LogStorageWarning("Empty Measure name. Replacing it with 'unknown_node'.");

                return "unknown_node";
            }

            // Special characters are not allowed, so replace them
            measure = measure.Replace("]", "");
            // Example: "Motor Speed (rpm)" becomes "Motor_Speed__rpm_" here and "Motor_Speed_rpm_"
            // after the runs of underscores are collapsed.
            string sanitized = InvalidCharsRegex.Replace(measure, "_");
            sanitized = MultiUnderscoreRegex.Replace(sanitized, "_");

            // Compared in upper case, so "time" becomes "m_time"; "]" is empty after removal and
            // becomes "m_defaultMeasureName"; "%%" collapses to "_" and becomes "m__".
            if (string.IsNullOrEmpty(sanitized) || ForbiddenNames.Contains(sanitized.ToUpper()) || sanitized == "_")
                // Reserved keywords cannot be used, if necessary, add an "m_" prefix to the measure name
                return "m_" + (string.IsNullOrEmpty(sanitized) ? "defaultMeasureName" : sanitized);

            return sanitized;
        }

        private static readonly Regex InvalidCharsRegex = new Regex("[^a-zA-Z0-9]");

        private static readonly Regex MultiUnderscoreRegex = new Regex("_+");

        private static readonly string[] ForbiddenNames = { "TIME", "TIMESTAMP", "ROOT" };
        #endregion

        /// <summary>
        /// Unsubscribes from the pool, then gives the reference back once. The slow path starts the
        /// delayed release without awaiting it, so its errors are not observed here. The fast path
        /// waits up to 2000 ms. disposedValue is set even when an error was only logged.
        /// </summary>
        public virtual void Dispose(bool disposing, bool slowShutDown = true)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    try
                    {
                        if (_sessionPools.TryGetValue(connectionKey, out var pool))
                            pool.ConnectionError -= OnClientConnectionError;

                        // the slowerShutDown should be avoided in the connection checks
                        // E100 - E1000 replication tests
                        if (Interlocked.Exchange(ref referenceReleased, 1) == 0)
                        {
                            if (slowShutDown)
                                _ = ReleasePool(connectionKey, slowShutDown);
                            else
                                ReleasePool(connectionKey, slowShutDown).Wait(QueryFetchSize);
                        }
                    }
                    catch (Exception ex)
                    {
                        ASP_Logging.LogStorageDebug("Error IoTDBHelperClient Dispose: " + ex.Message);
                    }
                }

                disposedValue = true;
            }
        }

        private bool disposedValue;

        /// <summary>
        /// Uses the fast path: the release runs without the 30 s delay.
        /// </summary>
        public void Dispose()
        {
#pragma warning disable CA1816 // Dispose-Methoden müssen SuppressFinalize aufrufen
            Dispose(true, false);
            GC.SuppressFinalize(this);
#pragma warning restore CA1816 // Dispose-Methoden müssen SuppressFinalize aufrufen
        }
    }
}
