using System;
using System.ComponentModel;
using System.Linq;

namespace TwinCAT.Ads.Sampling
{
    /// <summary>
    /// Concrete sampling manager using Raw mode.
    /// Creates a variable handle and registers an ADS
    /// device notification for the raw bytes of the variable
    /// at the given instance path. Raw data is stored without
    /// type conversion.
    /// </summary>
    /// <example>
    /// <code language="cs">
    /// var manager = new RawSamplingManager();
    /// manager.StartSampling(
    ///     connection, "MAIN.counter",
    ///     bufferCapacity: 1000,
    ///     NotificationSettings.Default,
    ///     captureFilter: sample => sample.Data.Length > 0);
    ///
    /// // retrieve the next 50 samples, keeping only those longer than two bytes
    /// var info = manager.GetSamples(
    ///     chunkSize: 50,
    ///     filter: sample => sample.Data.Length > 2);
    /// foreach (var sample in info.Samples)
    /// {
    ///     Console.WriteLine($"{sample.Timestamp}: {BitConverter.ToInt16(sample.Data)}");
    /// }
    /// </code>
    /// </example>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class RawSamplingManager : RawSamplingManagerBase
    {
        /// <summary>
        /// Each stored sample holds its own array copied from the notification.
        /// </summary>
        private RingBuffer<RawSampleInfo>? _buffer;

        public override SamplingMode Mode => SamplingMode.Raw;

        /// <summary>
        /// Starts sampling the specified variable by its instance path.
        /// Each notification delivers raw bytes of the variable's native byte-size
        /// (no type conversion performed).
        /// </summary>
        /// <param name="connection">The ADS connection to use.</param>
        /// <param name="instancePath">The symbol instance path.</param>
        /// <param name="bufferCapacity">The maximum number of samples to retain in the buffer.</param>
        /// <param name="settings">The ADS notification settings.</param>
        /// <param name="startCondition">An optional condition that triggers the start of sampling.</param>
        /// <param name="stopCondition">An optional condition that stops sampling.</param>
        /// <param name="captureFilter">An optional condition evaluated before a sample is stored in the buffer.</param>
        /// <exception cref="ArgumentNullException"><paramref name="connection"/> is null.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="instancePath"/> is null.</exception>
        public void StartSampling(
            IAdsConnection connection,
            string instancePath,
            int bufferCapacity,
            NotificationSettings settings,
            Func<RawSampleInfo, bool>? startCondition = null,
            Func<RawSampleInfo, bool>? stopCondition = null,
            Func<RawSampleInfo, bool>? captureFilter = null)
        {
            if (connection is null)
                throw new ArgumentNullException(nameof(connection));
            if (instancePath is null)
                throw new ArgumentNullException(nameof(instancePath));

            // Rejects a second start on a manager that is already running, before any field is
            // overwritten.
            EnsureNotStarted();

            _connection = connection;
            _startCondition = startCondition;
            _stopCondition = stopCondition;
            _captureFilter = captureFilter;
            // Without a start condition every notification counts as triggered. With one, nothing
            // is stored until a sample satisfies it.
            _isTriggered = startCondition is null;

            // A capacity below 1 throws here, before the handle and notification are registered.
            _buffer = new RingBuffer<RawSampleInfo>(bufferCapacity);

            // Query the native byte size of the variable.
            int dataSize = ResolveByteSize(connection, instancePath);

            RegisterHandleNotification(instancePath, dataSize, settings);

            _startedAt = DateTimeOffset.UtcNow;
            _isActive = true;
        }

        /// <summary>
        /// Retrieves a chunk of buffered samples. Up to <paramref name="chunkSize"/>
        /// samples are returned and removed from the internal buffer.
        /// </summary>
        /// <param name="chunkSize">The maximum number of samples to retrieve.</param>
        /// <param name="filter">An optional condition evaluated before a sample is included in the result.</param>
        public RawSamplingChunkInfo GetSamples(
            int chunkSize = 100,
            Func<RawSampleInfo, bool>? filter = null)
        {
            if (_buffer is null)
                throw new InvalidOperationException("Sampling has not been started.");

            // Draining removes the samples from the buffer before the filter runs. Rejected
            // samples cannot be fetched again.
            var drained = _buffer.Drain(chunkSize);

            System.Collections.Generic.IList<RawSampleInfo> samples;
            int filteredOut = 0;
            if (filter is not null && drained.Count > 0)
            {
                samples = drained.Where(filter).ToList();
                filteredOut = drained.Count - samples.Count;
            }
            else
            {
                samples = drained;
            }

            return new RawSamplingChunkInfo
            {
                Samples = samples,
                SamplesInChunk = samples.Count,
                SamplesRemaining = _buffer.Count,
                IsActive = _isActive,
                IsTriggered = _isTriggered,
                StoppedByCondition = _stoppedByCondition,
                TotalSamplesCollected = System.Threading.Interlocked.Read(ref _totalSamplesCollected),
                DroppedSamples = _buffer.DroppedCount,
                FilteredOutCount = filteredOut,
                LastError = _lastError,
            };
        }

        protected override int GetBufferedCount() => _buffer?.Count ?? 0;

        protected override long GetDroppedCount() => _buffer?.DroppedCount ?? 0;

        protected override void OnAdsNotification(object? sender, AdsNotificationEventArgs e)
        {
            // Ignore notifications that don't belong to this manager's handle.
            if (e.Handle != _notificationHandle)
                return;

            // Counted only after the handle check, so notifications meant for other handles do not
            // raise the received total.
            System.Threading.Interlocked.Increment(ref _totalSamplesReceived);
            try
            {
                // ToArray copies the bytes, so the sample stays valid after the notification data
                // is released.
                var sample = new RawSampleInfo(e.Data.ToArray(), e.TimeStamp);

                // The sample that fires the start condition is itself stored, provided it also
                // passes the capture filter.
                if (!_isTriggered)
                {
                    if (_startCondition?.Invoke(sample) == true)
                        _isTriggered = true;
                    else
                        return;
                }

                if (_captureFilter is not null && !_captureFilter(sample))
                    return;

                // When the buffer is full, the oldest sample is overwritten and counted as
                // dropped.
                _buffer!.Add(sample);
                System.Threading.Interlocked.Increment(ref _totalSamplesCollected);
                _lastError = null;

                // The stop condition is checked after storing, so the sample that stops sampling
                // is still kept in the buffer.
                if (_stopCondition?.Invoke(sample) == true)
                {
                    _stoppedByCondition = true;
                    _isActive = false;
                    UnregisterNotifications();
                }
            }
            catch (Exception ex)
            {
                // Any exception is kept only as a message, so sampling continues.
                _lastError = ex.Message;
            }
        }
    }
}
