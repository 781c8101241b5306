using System.Collections.Concurrent;
using Apache.IoTDB;
using Apache.IoTDB.DataStructure;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Storage.ApacheIoTDB;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Storages.ApacheIoTDB;

/// <summary>
/// Wrapper for Apache IoTDB SessionPool
/// </summary>
internal class SharedSessionPool : IAsyncDisposable {
  public SharedSessionPool(Func<SessionPool> sessionPoolFunc, ApacheIotDBDataStoreSettings settings) {
    _lazyPool = new(sessionPoolFunc, LazyThreadSafetyMode.ExecutionAndPublication);
    Settings = settings;
  }

  public ApacheIotDBDataStoreSettings Settings { get; }

  /// <summary>
  /// The timestamp precision detected from the IoTDB server.
  /// Returns <c>null</c> while it is unknown.
  /// </summary>
  internal IoTDBTimePrecision? DetectedPrecision {
    get => _detectedPrecision == _UnknownPrecision ? null : (IoTDBTimePrecision)_detectedPrecision;
    set => _detectedPrecision = value.HasValue ? (int)value.Value : _UnknownPrecision;
  }

  /// <summary>
  /// The effective timestamp precision: the value configured in the
  /// ApacheIotDB datastore settings if present, otherwise the precision
  /// actually detected from the server. Throws rather than silently defaulting
  /// to milliseconds - on a microsecond/nanosecond database a wrong ms guess
  /// silently corrupts every written and read timestamp.
  /// </summary>
  internal IoTDBTimePrecision Precision {
    get {
      if (Settings.Precision != null)
        return Settings.Precision.Value;
      if (DetectedPrecision != null)
        return DetectedPrecision.Value;
      throw new InvalidOperationException(
        $"The timestamp precision of IoTDB ({Settings.Host}:{Settings.Port}) is unknown - it could not be " +
        "read from the server. Refusing to fall back to milliseconds, which would corrupt timestamps on a " +
        "microsecond/nanosecond database.");
    }
  }

  private Lazy<SessionPool> _lazyPool { get; }
  private volatile int _detectedPrecision = _UnknownPrecision;
  private const int _UnknownPrecision = -1;

  /// <summary>True after a connection error occurred, reset when the pool is opened</summary>
  public bool bConnectionError;

  /// <summary>lock for avoiding concurrent opening of the SessionPool</summary>
  private readonly SemaphoreSlim openSessionLock = new(1, 1);

  private SessionPool? Pool {
    get {
      return _lazyPool?.Value;
    }
  }

  /// <summary>
  /// Tracks how many logical users reference this connection.
  /// </summary>
  private int _refCount;

  public void AddRef() => Interlocked.Increment(ref _refCount);

  /// <summary>Returns true if the last reference is gone — the caller is
  /// then responsible for tearing down the underlying client.</summary>
  public bool Release() => Interlocked.Decrement(ref _refCount) == 0;

  /// <summary>True if no reference to this connection is registered.</summary>
  public bool IsUnreferenced => Volatile.Read(ref _refCount) <= 0;

  ///<summary>Opens SessionPool</summary>
  public async Task<bool> OpenSession(CancellationToken ct, int timeout = _DefaultConnTimeoutMs) {
    // The wait allows one second more than the open timeout, so a caller queued behind a slow open
    // still gets its own full timeout; if the lock is not acquired the call returns false without
    // raising a connection error.
    if (await openSessionLock.WaitAsync(timeout + 1000, ct)) {
      try {
        if (!Pool!.IsOpen()) {
          Task connectTask = Pool.Open(false, ct);
          Task timeoutTask = Task.Delay(timeout, ct);
          // The open task is not cancelled when the delay wins; it keeps running in the pool, and
          // the next call sees IsOpen() and succeeds without opening again.
          if (await Task.WhenAny(connectTask, timeoutTask) == timeoutTask) {
            // Task.Delay with a cancelled token completes as cancelled, so it can win WhenAny
            // before the timeout; the token state tells the two cases apart in the message.
            string reason = ct.IsCancellationRequested ? "Task Cancelled" : "Timeout exceeded";
            this.OnStorageConnectionError(this, $"Error opening SessionPool ({Settings.Host}:{Settings.Port}): {reason}");
            return false;
          }
          // A failed open (refused connection, wrong user or password) throws here.
          await connectTask;
        }
        // Reached both after a fresh open and when the pool was already open, so an open pool
        // always clears the error flag.
        this.bConnectionError = false;
        return true;
      }
      catch (Exception e) {
        this.OnStorageConnectionError(this, $"Error opening SessionPool ({Settings.Host}:{Settings.Port}):{e.Message}");
        return false;
      }
      finally {
        openSessionLock.Release();
      }
    }
    return false;
  }

  /// <summary>Checks connection with query</summary>
  public async Task<bool> CheckConnection(int timeout = _DefaultConnTimeoutMs) {
    // While an operation on the same database key is running, the connection counts as alive, and
    // a probe query would only compete with it for a pooled session.
    if (DB_CurrentlyAccessed) {
      return true;
    }
    if (Pool != null && Pool.IsOpen()) {
      using CancellationTokenSource cts = new();
      CancellationToken interactionCT = cts.Token;
      // The query runs inside Task.Run and is marked as a DB access, so a concurrent connection
      // check sees the database as busy and does not start a second probe.
      var queryTask = Task.Run(async () => {
        Start_DBAccess();
        try {
          return await Pool.ExecuteQueryStatementAsync("show version", timeout);
        }
        catch {
          // SessionPool throws if unable to get connection from pool for timeout duration. if nothing in queue for timeout duration
          return null;
        }
        finally {
          End_DBAccess();
        }
      }, interactionCT);
      // The pool's own timeout may not end the query on time, so a separate delay bounds the wait;
      // a late query is abandoned and its result is never disposed here.
      Task timeoutTask = Task.Delay(timeout, interactionCT);
      if (await Task.WhenAny(queryTask, timeoutTask) == queryTask) {
        using (SessionDataSet? resultSet = await queryTask) {
          if (resultSet != null) {
            // A reply with no columns counts as a failed check, even though the query itself
            // succeeded.
            if (resultSet.ColumnNames?.Count > 0) {
              this.reset_LatestSuccessfullDBInteraction();
              return true;
            }
            else {
              this.OnStorageConnectionError(this, "Error while checking connection: Empty return received");
            }
          }
          else {
            this.OnStorageConnectionError(this, "Error while checking connection: No return received");
          }
        }
      }
      else {
        this.OnStorageConnectionError(this, "Error while checking connection: Timeout Exception");
        cts.Cancel();
      }
    }
    return false;
  }

  public async Task<string> GetDBSystemMode() {
    SessionDataSet systemModes = await Pool.ExecuteQueryStatementAsync("SHOW CLUSTER");
    if (systemModes.HasNext()) {
      var row = systemModes.Next();
      // Scans SHOW CLUSTER rows until one whose second column is "DataNode"; if none matches, the
      // mode of the last row read is returned.
      while (row.Values[1]?.ToString() != "DataNode") {
        if (!systemModes.HasNext()) {
          break;
        }
        row = systemModes.GetRow();
      }
      return row.Values[2]?.ToString();
    }

    // An empty string means the cluster query returned no rows.
    return string.Empty;
  }

  /// <summary>
  /// Writes a tablet to database
  /// </summary>
  /// <param name="tablet"></param>
  /// <returns></returns>
  /// <exception cref="Exception"></exception>
  public async Task<int> Write(Tablet tablet) {
    if (Pool.IsOpen()) {
      Start_DBAccess();
      try {
        int status = await Pool.InsertTabletAsync(tablet);
        if (status == 0) {
          this.reset_LatestSuccessfullDBInteraction();
        }
        return status;

      } catch (Exception ex) {
        this.OnStorageConnectionError(this, "Error IoTDBHelperClient Write: " + ex.Message);
        // Only the inner exception is kept as cause, so the type and stack of the caught exception
        // itself are lost; FormatDbError-based methods keep the full exception instead.
        throw new Exception("Error IoTDBHelperClient Write: " + ex.Message, ex.InnerException);
      } finally {
        End_DBAccess();
      }
    }

    // -1 means the pool was not open; 0 is success as reported by InsertTabletAsync.
    return -1;
  }
  public async Task<bool> AnyData(string timeSeries) {
    Start_DBAccess();
    try {
      if (Pool.IsOpen()) {
        using SessionDataSet dataSet = await Pool.ExecuteQueryStatementAsync("SELECT * FROM " + timeSeries + " LIMIT 1;", 15000);
        this.reset_LatestSuccessfullDBInteraction();

        return dataSet.HasNext();
      }
    } catch (Exception ex) {
      this.OnStorageConnectionError(this, "Error IoTDBHelperClient AnyData: " + ex.Message);
      throw new Exception("Error IoTDBHelperClient AnyData: " + ex.Message, ex.InnerException);
    } finally {
      End_DBAccess();
    }

    return false;
  }

  /// <summary>
  /// IoTDB surfaces "query on a missing table" as an exception rather than
  /// an empty result (vs. SQL's 'ERROR: relation "..." does not exist').
  /// Including the inner exception message in every log line is essential
  /// for diagnosing what's going on at the database level.
  /// </summary>
  private static string FormatDbError(string operation, Exception ex) {
    // Example: ex.Message "query failed" with inner "path not exist" gives "Error
    // IoTDBHelperClient Select: query failed (path not exist)".
    string inner = ex.InnerException != null ? " (" + ex.InnerException.Message + ")" : string.Empty;
    return $"Error IoTDBHelperClient {operation}: {ex.Message}{inner}";
  }

  // --- DB-specific

  /// <summary>
  /// Select query statement
  /// </summary>
  /// <param name="query"></param>
  /// <returns></returns>
  public async IAsyncEnumerable<IoTDBDataRow> Select(string query) {
    // This is an iterator, so nothing runs until enumeration starts; a closed pool yields an empty
    // sequence rather than an error.
    if (Pool.IsOpen()) {
      SessionDataSet? dataSet = null;
      Start_DBAccess();
      try {
        dataSet = await Pool.ExecuteQueryStatementAsync(query);
        this.reset_LatestSuccessfullDBInteraction();
      } catch (Exception ex) {
        string msg = FormatDbError("Select", ex);
        this.OnStorageConnectionError(this, msg);
        throw new Exception(msg, ex);
      } finally {
        End_DBAccess();
      }

      if (dataSet != null) {
        using (dataSet) {
          while (dataSet?.HasNext() ?? false) {
            IoTDBDataRow? row = null;
            try {
              var record = dataSet.Next();
              // Precision is resolved per row; the configured value wins, then the detected one.
              // While neither is known (the SHOW VARIABLES query that detects it) the rows carry the
              // default, and their time is not read.
              IoTDBTimePrecision effectivePrecision = IoTDBHelperClient.TryGetTimePrecision(Settings, out IoTDBTimePrecision configured) ? configured : (DetectedPrecision ?? default);
              row = new IoTDBDataRow(record.Timestamps, effectivePrecision, record.Values);
            } catch (Exception ex) {
              string msg = FormatDbError("Select", ex);
              this.OnStorageConnectionError(this, msg);
              throw new Exception(msg, ex);
            }
            if (row != null) {
              yield return row.Value;
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Reads the raw data of the given measurements within a time range.
  /// Uses IoTDB's native ExecuteRawDataQuery, which pushes the time filter
  /// down to the storage engine instead of scanning the whole series like a
  /// "SELECT *" would.
  /// </summary>
  /// <param name="timeSeries">the base time series (without measurement)</param>
  /// <param name="measures">the measurement names to load (without prefix)</param>
  /// <param name="start">start timestamp</param>
  /// <param name="end">end timestamp</param>
  public async IAsyncEnumerable<IoTDBDataRow> ReadTimeRange(string timeSeries, List<string> measures, long start, long end) {
    if (Pool.IsOpen()) {
      // ExecuteRawDataQuery takes full paths, like the query-string case does
      List<string> paths = new();
      foreach (string measure in measures) {
        paths.Add($"{timeSeries}.{measure}");
      }
      SessionDataSet? dataSet = null;
      Start_DBAccess();
      try {
        dataSet = await Pool.ExecuteRawDataQuery(paths, start, end);
        this.reset_LatestSuccessfullDBInteraction();
      } catch (Exception ex) {
        string msg = FormatDbError("ReadTimeRange", ex);
        this.OnStorageConnectionError(this, msg);
        throw new Exception(msg, ex);
      } finally {
        End_DBAccess();
      }

      if (dataSet != null) {
        using (dataSet) {
          while (dataSet.HasNext()) {
            IoTDBDataRow? row = null;
            try {
              var record = dataSet.Next();
              // Precision throws when neither configured nor detected, which aborts the
              // enumeration with a logged connection error.
              row = new IoTDBDataRow(record.Timestamps, Precision, record.Values);
            } catch (Exception ex) {
              string msg = FormatDbError("ReadTimeRange", ex);
              this.OnStorageConnectionError(this, msg);
              throw new Exception(msg, ex);
            }
            if (row != null) {
              yield return row.Value;
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Delete timestamps
  /// </summary>
  /// <param name="timeSeriesList"></param>
  /// <returns></returns>
  public async Task<int> Delete(List<string> timeSeriesList) {
    if (Pool.IsOpen()) {
      Start_DBAccess();
      try {
        int status = await Pool.DeleteTimeSeriesAsync(timeSeriesList);
        if (status == 0) {
          this.reset_LatestSuccessfullDBInteraction();
        }
        return status;
      } catch (Exception ex) {
        this.OnStorageConnectionError(this, "Error IoTDBHelperClient Delete List: " + ex.Message);
        throw new Exception("Error IoTDBHelperClient Delete List: " + ex.Message, ex.InnerException);
      } finally {
        End_DBAccess();
      }
    }
    return -1;
  }

  public async Task<int> Delete(string timeSeries) {
    if (Pool.IsOpen()) {
      Start_DBAccess();
      try {
        int status = await Pool.DeleteTimeSeriesAsync(timeSeries);
        if (status == 0) {
          this.reset_LatestSuccessfullDBInteraction();
        }
        return status;
      } catch (Exception ex) {
        this.OnStorageConnectionError(this, "Error IoTDBHelperClient Delete: " + ex.Message);
        throw new Exception("Error IoTDBHelperClient Delete: " + ex.Message, ex.InnerException);
      } finally {
        End_DBAccess();
      }
    }
    // Unlike the other delete methods, a closed pool throws here instead of returning -1.
    throw new Exception("Error IoTDBHelperClient Delete: SessionPool is not open.");
  }

  /// <summary>
  /// Deletes all data within a time range from table
  /// </summary>
  /// <param name="timeSeries"></param>
  /// <param name="start">inclusive</param>
  /// <param name="end">inclusive</param>
  /// <returns></returns>
  public async Task<int> DeleteTimeRange(string timeSeries, DateTime start, DateTime end) {
    if (Pool.IsOpen()) {
      Start_DBAccess();
      try {
        // Both bounds are converted with the same precision as stored timestamps; on an unknown
        // precision this throws before anything is deleted.
        long startStamp = IoTDBTimestamp.FromDateTimeOffset(start, Precision);
        long endStamp = IoTDBTimestamp.FromDateTimeOffset(end, Precision);
        int status = await Pool.DeleteDataAsync(new List<string> { timeSeries }, startStamp, endStamp);
        if (status == 0) {
          this.reset_LatestSuccessfullDBInteraction();
        }
        return status;
      } catch (Exception ex) {
        this.OnStorageConnectionError(this, "Error IoTDBHelperClient DeleteTimeRange: " + ex.Message);
        throw new Exception("Error IoTDBHelperClient DeleteTimeRange: " + ex.Message, ex.InnerException);
      } finally {
        End_DBAccess();
      }
    }
    return -1;
  }

  public async Task<int> DeleteOlderThan(string timeSeries, DateTime olderThan) {
    if (Pool.IsOpen()) {
      Start_DBAccess();
      try {
        // Use the DB's actual precision so the cutoff aligns with stored
        // timestamps regardless of unit.
        long toTimestamp = IoTDBTimestamp.FromDateTimeOffset(olderThan, Precision);

        // The range starts at 0, so data with negative timestamps is not deleted.
        int status = await Pool.DeleteDataAsync(new List<string> { timeSeries }, 0, toTimestamp);
        if (status == 0) {
          this.reset_LatestSuccessfullDBInteraction();
        }
        return status;
      } catch (Exception ex) {
        this.OnStorageConnectionError(this, "Error IoTDBHelperClient DeleteOlderThan: " + ex.Message);
        throw new Exception("Error IoTDBHelperClient DeleteOlderThan: " + ex.Message, ex.InnerException);
      } finally {
        End_DBAccess();
      }
    }
    return -1;
  }

  /// <summary>
  /// Drops table from database
  /// </summary>
  /// <param name="tableName"></param>
  /// <returns></returns>
  public async Task<int> DropTable(string tableName) {
    try {
      if (!Pool.IsOpen()) {
        // 1 signals a closed pool here; errors are only logged at debug level and return -1, and
        // no connection error is raised.
        return 1;
      }
      return await Pool.DeleteDatabaseAsync(tableName);
    } catch (Exception ex) {
      ASP_Logging.LogStorageDebug("Error IoTDBHelperClient DropTable: " + ex.Message);
      return -1;
    }
  }

  /// <summary>
  /// Gets first item by query "SELECT * FROM " + timeSeries + " ORDER BY Time LIMIT 1;"
  /// </summary>
  /// <param name="timeSeries"></param>
  /// <returns></returns>
  public async Task<DateTime> GetStartTime(string timeSeries) {
    if (Pool.IsOpen()) {
      Start_DBAccess();
      try {
        using SessionDataSet dataSet = await Pool.ExecuteQueryStatementAsync("SELECT * FROM " + timeSeries + " ORDER BY Time LIMIT 1;");
        this.reset_LatestSuccessfullDBInteraction();
        // Returns DateTime.MinValue when the series has no rows, the same value as for a closed
        // pool.
        if (dataSet.HasNext()) {
          return IoTDBTimestamp
            .ToDateTimeOffset(dataSet.Next().Timestamps, Precision)
            .UtcDateTime;
        }
      }
      catch (Exception ex) {
        this.OnStorageConnectionError(this, "Error IoTDBHelperClient GetStartTime: " + ex.Message);

        throw new Exception("Error IoTDBHelperClient GetStartTime: " + ex.Message, ex.InnerException);
      } finally {
        End_DBAccess();
      }
    }
    return DateTime.MinValue;
  }

  /// <summary>
  /// Receives a query and executes it with ExecuteStatementAsync()
  /// </summary>
  /// <param name="query"></param>
  /// <returns></returns>
  public async Task<int> DeleteDataViaQuery(string query) {
    try {
      if (Pool.IsOpen()) {
        Start_DBAccess();
        try {
          using SessionDataSet dataset = await Pool.ExecuteStatementAsync(query, 10000);
          // 0 only when the statement returns no rows; rows left in the result, or other
          // exceptions swallowed by the inner catch, fall through to -1.
          if (!dataset.HasNext()) {
            return 0;
          }
        } catch (Exception ex) {
          // IoTDB reports a missing device as an exception, not an empty result;
          // the data is gone already, so treat it as a successful delete
          if (ex.Message.Contains("does not exist or is represented by device template",
                  StringComparison.OrdinalIgnoreCase)) {
            return 0;
          }
        }
      }
    } catch (Exception ex) {
      this.OnStorageConnectionError(this, "Error IoTDBHelperClient Delete Query Execution: " + ex.Message);
      throw new Exception("Error IoTDBHelperClient Delete Query Execution: " + ex.Message, ex.InnerException);
    } finally {
      // This finally also runs when the pool was closed and Start_DBAccess was never called;
      // End_DBAccess clamps the count at 0 but can still take away a count held by another caller.
      End_DBAccess();
    }
    return -1;
  }

  /// <summary>
  /// Key of the database of this connection, taken from
  /// <see cref="ApacheIotDBDataStoreSettings.IdentificationString"/>;
  /// "_" is the fallback when no identification string is set.
  /// </summary>
  private string DbKey => Settings.IdentificationString ?? "_";

  /// <summary>
  /// Static and keyed by DbKey, so all pool instances with the same identification string share one
  /// access count and one last-success time.
  /// </summary>
  private static readonly ConcurrentDictionary<string, long> _dbAccessCounts = new();

  private static readonly ConcurrentDictionary<string, long> _dbLastSuccessTicks = new();

  /// <summary>Returns true if the database is currently accessed</summary>
  private bool DB_CurrentlyAccessed =>
      _dbAccessCounts.TryGetValue(DbKey, out var c) && c > 0;

  /// <summary>Signals start of db access</summary>
  private void Start_DBAccess() {
    _dbAccessCounts.AddOrUpdate(DbKey, 1, (_, old) => old + 1);
  }

  /// <summary>Signals end of db access</summary>
  private void End_DBAccess() {
    // Clamped at zero so an unmatched end never makes the count negative; a missing key is created
    // with 0.
    _dbAccessCounts.AddOrUpdate(DbKey, 0, (_, old) => Math.Max(0, old - 1));
  }

  /// <summary>TimeStamp of latest successfull db interaction, if none, then min-date</summary>
  private DateTime LatestSuccess {
    get {
      if (_dbLastSuccessTicks.TryGetValue(DbKey, out var ticks) && ticks > 0)
        return new DateTime(ticks);
      return DateTime.MinValue;
    }
    set {
      long newTicks = value.Ticks;
      // Only moves forward, so a slow call that finishes late never sets the last success back in
      // time.
      _dbLastSuccessTicks.AddOrUpdate(DbKey, newTicks, (_, current) => newTicks > current ? newTicks : current);
    }
  }

  /// <summary>
  /// Sets the timestamp of the latest successfull db interaction to now.
  /// </summary>
  private void reset_LatestSuccessfullDBInteraction() => LatestSuccess = DateTime.Now;

  #region ConnectionCheckTask

  /// <summary>
  /// Running ConnectionCheckTask
  /// </summary>
  public bool ConnectionCheckRunning => ConnectionCheckTask != null && !ConnectionCheckTask.IsCompleted;
  /// <summary>
  /// Accessed without the start lock in StopConnectionCheck and ConnectionCheckRunning.
  /// </summary>
  private Task? ConnectionCheckTask = null;

  /// <summary>CancellationTokenSource for killing ConnectionCheckTask</summary>
  private CancellationTokenSource? connCheckCancelTokenSource = null;
  /// <summary>CancellationToken for killing ConnectionCheckTask</summary>
  private CancellationToken connCheckCancelToken;

  /// <summary>lock for avoiding race conditions when starting ConnectionCheck</summary>
  private readonly SemaphoreSlim startConnectionCheckLock = new(1, 1);

  /// <summary>
  /// Interval in which to check the database connection in case no data is written
  /// to it.
  /// </summary>
  /// <remarks>in seconds</remarks>
  private double connectionCheckInterval = 60 * 1;

  /// <summary>
  /// Starts ConnectionCheckTask
  /// </summary>
  public async Task StartConnectionCheck() {
    // The token source is created on the first start and renewed after StopConnectionCheck
    // cancelled it, so a restart resumes checking.
    if (connCheckCancelTokenSource == null || connCheckCancelTokenSource.IsCancellationRequested) {
      connCheckCancelTokenSource = new();
      connCheckCancelToken = connCheckCancelTokenSource.Token;
    }
    if (await startConnectionCheckLock.WaitAsync(10_000, connCheckCancelToken)) {
      try {
        if (!this.ConnectionCheckRunning) {
          ConnectionCheckTask = Task.Run(async () => {
            try {
              while (!connCheckCancelToken.IsCancellationRequested) {
                // Probes only after 60 seconds without any successful interaction and while no
                // access is running, so a pool in active use is never probed.
                if (!DB_CurrentlyAccessed && DateTime.Now - LatestSuccess > TimeSpan.FromSeconds(connectionCheckInterval)) {
                  if (!(await this.CheckConnection(_DefaultConnTimeoutMs))) {
                    this.OnStorageConnectionError(this, "Connection lost while connectionCheck.");
                    // The loop ends after the first failed check; it must be started again to
                    // resume checking.
                    break;
                  }
                }
                // Sleeps until the last success is 60 seconds old. Example: last success 45 s ago
                // gives 15000 ms; if it is already older, the loop runs again at once.
                int interval = (int)(TimeSpan.FromSeconds(connectionCheckInterval) - (DateTime.Now - LatestSuccess)).TotalMilliseconds;
                if (interval > 0) {
                  await Task.Delay(interval, connCheckCancelToken);
                }
              }
            }
            catch (TaskCanceledException) { }
            catch (Exception e) {
              this.OnStorageConnectionError(this, "Error while ConnectionCheck: " + e.Message);
            }
          }, connCheckCancelToken);

        }
      }
      finally {
        this.startConnectionCheckLock.Release();
      }
    }
  }

  /// <summary>Default timeout for query based connection check.</summary>
  private const int _DefaultConnTimeoutMs = 30_000;



  /// <summary>Stops connection check</summary>
  public async Task StopConnectionCheck() {
    if (ConnectionCheckRunning) {
      // Without this cancel the task keeps spinning its check-loop until the
      // pool is disposed; when callers follow up with a
      // Dispose, the loop can fail mid-check and trigger a spurious ConnectionError.
      connCheckCancelTokenSource?.Cancel();
      try {
        // Waiting for the task ensures no check is running when Dispose closes the pool.
        await ConnectionCheckTask!;
      }
      catch (Exception e) {
        ASP_Logging.LogStorageDebug($"Error stopping ConnectionCheck to IoTDB {Settings.Host}; {Settings.Port}; {Settings.User}: {e.Message}");
      }
      ConnectionCheckTask = null;
    }
  }

  #endregion


  public event EventHandler<ConnectionCheckError_EventArg>? ConnectionError;
  /// <summary>Sets bConnectionError and raises error</summary>
  private void OnStorageConnectionError(object sender, string message) {
    this.bConnectionError = true;
    ConnectionError?.Invoke(sender, new(message));
  }

  private readonly SemaphoreSlim disposeSessionLock = new(1, 1);
  /// <summary>Disposes the actual IoTDB SessionPool.</summary>
  public async ValueTask DisposeAsync() {
    // If the lock is not taken within one second, disposal is skipped silently.
    if (await disposeSessionLock.WaitAsync(1000)) {
      try {
        // Stop the connection check first - otherwise its loop can fire a
        // spurious ConnectionError mid-teardown, and its (still-running) check
        // task would outlive this pool and keep a reference into it.
        if (ConnectionCheckRunning) {
          await StopConnectionCheck();
        }
        // Checking IsValueCreated first keeps disposal from running the factory and creating a
        // pool just to close it.
        if (_lazyPool.IsValueCreated) {
          if (Pool.IsOpen()) {
            // Close is bounded to 3 seconds; a timeout throws, and then Dispose below is skipped.
            await Pool.Close().WaitAsync(TimeSpan.FromSeconds(3));
          }
          Pool.Dispose();
        }
      }
      finally {
        disposeSessionLock.Release();
      }
    }
  }
}
