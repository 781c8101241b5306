using System.ComponentModel;

namespace TwinCAT.Ads.Sampling
{
    /// <summary>
    /// Common interface for a single sample retrieved by a notification.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface ISampleInfo
    {
        /// <summary>
        /// Gets the timestamp of the sample.
        /// </summary>
        DateTimeOffset Timestamp { get; }
    }

    /// <summary>
    /// Manager for oscilloscope-style sampling of ADS variables.
    /// Subscribes to symbol value notifications and stores the values in a ring buffer.
    /// All-in-one API — no separate session object needed.
    ///
    /// <example>
    /// <code>
    /// var mgr = new ValueSamplingManager();
    /// mgr.StartSampling(
    ///     client,
    ///     "PLC1.MAIN.Settings",
    ///     bufferCapacity: 10000,
    ///     new NotificationSettings(AdsTransMode.ServerCycle, 10, 0));
    /// </code>
    /// </example>
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class ValueSamplingManager : SymbolSamplingManagerBase
    {
        private RingBuffer<SampleInfo>? _buffer;
        private Func<SampleInfo, bool>? _startCondition;
        private Func<SampleInfo, bool>? _stopCondition;
        private Func<SampleInfo, bool>? _captureFilter;

        /// <inheritdoc/>
        public override SamplingMode Mode => SamplingMode.Typed;

        /// <summary>
        /// Starts sampling for the specified symbol with oscilloscope-style trigger and buffer control.
        /// </summary>
        /// <param name="connection">ADS connection.</param>
        /// <param name="instancePath">ADS symbol path (e.g., "PLC1.MAIN.Settings").</param>
        /// <param name="bufferCapacity">Max samples in ring buffer.</param>
        /// <param name="settings">Notification settings.</param>
        /// <param name="startCondition">Optional start condition — when this returns true, sampling begins collecting.</param>
        /// <param name="stopCondition">Optional stop condition — evaluated on each sample to auto-stop.</param>
        /// <param name="captureFilter">Optional capture filter — only matching samples are stored.</param>
        public void StartSampling(
            IAdsConnection connection,
            string instancePath,
            int bufferCapacity,
            NotificationSettings settings,
            Func<SampleInfo, bool>? startCondition = null,
            Func<SampleInfo, bool>? stopCondition = null,
            Func<SampleInfo, bool>? captureFilter = null)
        {
            if (connection is null)
                throw new ArgumentNullException(nameof(connection));
            if (instancePath is null)
                throw new ArgumentNullException(nameof(instancePath));

            EnsureNotStarted();

            _connection = connection;
            _instancePath = instancePath;
            _startCondition = startCondition;
            _stopCondition = stopCondition;
            _captureFilter = captureFilter;
            _isTriggered = startCondition is null;

            _buffer = new RingBuffer<SampleInfo>(bufferCapacity);

            // Resolve metadata
            ResolveSymbolMetadata(connection, instancePath);

            // Register notification
            SubscribeNotifications(connection, _symbol!, settings, OnTypedNotification);

            _startedAt = DateTimeOffset.UtcNow;
            _isActive = true;
        }

        /// <summary>
        /// Retrieves a chunk of sampling data, optionally filtered.
        /// </summary>
        /// <param name="chunkSize">Maximum number of samples to return.</param>
        /// <param name="filter">Optional predicate to filter individual samples.
        /// Samples that do not match are removed from the buffer but not returned.</param>
        /// <returns>A <see cref="SamplingChunkInfo"/> containing the drained samples.</returns>
        /// <exception cref="InvalidOperationException">Thrown if sampling has not been started.</exception>
        public SamplingChunkInfo GetSamples(int chunkSize = 100, Func<SampleInfo, bool>? filter = null)
        {
            var buffer = _buffer ?? throw new InvalidOperationException("Sampling has not been started.");

            var drained = buffer.Drain(chunkSize);

            // Apply filter if provided
            IList<SampleInfo> filtered;
            int filteredOutCount = 0;
            if (filter is not null && drained.Count > 0)
            {
                // The list is pre-sized to the drained count, which is the most samples the filter
                // can pass.
                var temp = new List<SampleInfo>(drained.Count);
                foreach (var s in drained)
                {
                    if (filter(s))
                        temp.Add(s);
                    else
                        filteredOutCount++;
                }
                filtered = temp;
            }
            else
            {
                filtered = drained;
            }

            return new SamplingChunkInfo
            {
                Samples = filtered,
                SamplesInChunk = filtered.Count,
                SamplesRemaining = buffer.Count,
                IsActive = _isActive,
                IsTriggered = _isTriggered,
                StoppedByCondition = _stoppedByCondition,
                TotalSamplesCollected = Interlocked.Read(ref _totalSamplesCollected),
                DroppedSamples = buffer.DroppedCount,
                FilteredOutCount = filteredOutCount,
                LastError = _lastError
            };
        }

        /// <summary>
        /// Clears the internal sample buffer and resets all counters.
        /// </summary>
        /// <exception cref="InvalidOperationException">Thrown if sampling has not been started.</exception>
        public void ClearBuffer()
        {
            if (_buffer is null)
                throw new InvalidOperationException("Sampling has not been started.");
            _buffer.Clear();
            // Dropped samples are kept by the buffer itself, so only this class's counters are
            // reset here.
            Interlocked.Exchange(ref _totalSamplesCollected, 0);
            Interlocked.Exchange(ref _totalSamplesReceived, 0);
            _lastError = null;
        }

        /// <inheritdoc/>
        protected override int GetBufferedCount() => _buffer?.Count ?? 0;

        /// <inheritdoc/>
        protected override long GetDroppedCount() => _buffer?.DroppedCount ?? 0;

        // ── Shared callback — not used by this manager ────

        /// <inheritdoc/>
        protected override void OnAdsNotification(object? sender, AdsNotificationEventArgs e)
        {
            // This manager uses the reactive subscription, not direct ADS notifications
        }

        // ── Reactive notification callback ──────────────────

        private void OnTypedNotification(Reactive.SymbolValueNotification notification)
        {
            Interlocked.Increment(ref _totalSamplesReceived);

            try
            {
                // notification.Value is boxed and stored as is, so a reference-type value can
                // still change after it is captured.
                var sample = new SampleInfo(notification.Value!, notification.TimeStamp);

                // Start condition gate
                if (!_isTriggered)
                {
                    if (_startCondition is not null && _startCondition(sample))
                    {
                        // As in the typed manager, the sample that fires the trigger is also
                        // captured.
                        _isTriggered = true;
                    }
                    else
                    {
                        return; // Still in pre-trigger phase — discard
                    }
                }

                // Capture filter gate
                if (_captureFilter is not null && !_captureFilter(sample))
                {
                    return; // Filtered out
                }

                // Add to buffer
                _buffer!.Add(sample);
                // The collected count goes up only for samples that pass both gates, so it can be
                // lower than the received count.
                Interlocked.Increment(ref _totalSamplesCollected);
                _lastError = null;

                // Stop condition gate
                if (_stopCondition is not null && _stopCondition(sample))
                {
                    _stoppedByCondition = true;
                    _isActive = false;
                    // This runs inside the reactive callback, so disposing the subscription
                    // happens during its own OnNext. The field is cleared first in
                    // UnregisterNotifications.
                    UnregisterNotifications();
                }
            }
            catch (Exception ex)
            {
                // Errors are reported only through LastError on the next chunk.
                _lastError = ex.Message;
            }
        }
    }
}
