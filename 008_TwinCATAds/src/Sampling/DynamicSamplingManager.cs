using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using TwinCAT.Ads.Reactive;

namespace TwinCAT.Ads.Sampling
{
    /// <summary>
    /// Concrete sampling manager using Dynamic mode.
    /// Subscribes to symbol value notifications and stores
    /// <see cref="DynamicSampleInfo"/> instances in a ring buffer.
    /// </summary>
    /// <example>
    /// <code language="cs">
    /// var manager = new DynamicSamplingManager();
    /// manager.StartSampling(
    ///     connection, "MAIN.counter",
    ///     bufferCapacity: 1000,
    ///     NotificationSettings.Default,
    ///     captureFilter: sample => (int)sample.Value > 0);
    ///
    /// // retrieve buffered samples in chunks of up to 100
    /// var info = manager.GetSamples(chunkSize: 100);
    /// foreach (var sample in info.Samples)
    /// {
    ///     Console.WriteLine($"{sample.Timestamp}: {sample.Value}");
    /// }
    /// </code>
    /// </example>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class DynamicSamplingManager : SymbolSamplingManagerBase
    {
        /// <summary>
        /// Created anew on every start. Until then, GetSamples throws and the count overrides
        /// report 0.
        /// </summary>
        private RingBuffer<DynamicSampleInfo>? _buffer;
        private Func<DynamicSampleInfo, bool>? _startCondition;
        private Func<DynamicSampleInfo, bool>? _stopCondition;
        private Func<DynamicSampleInfo, bool>? _captureFilter;

        public override SamplingMode Mode => SamplingMode.Dynamic;

        /// <summary>
        /// Starts sampling the specified symbol by its instance path.
        /// The symbol type is not required at configuration time.
        /// </summary>
        /// <param name="connection">The ADS connection to use.</param>
        /// <param name="instancePath">The symbol instance path (for example, <c>MAIN.counter</c>).</param>
        /// <param name="bufferCapacity">The maximum number of samples to retain in the buffer.</param>
        /// <param name="settings">The ADS notification settings.</param>
        /// <param name="startCondition">An optional condition that triggers the start of sampling. If provided, sampling begins only after a sample satisfies this condition.</param>
        /// <param name="stopCondition">An optional condition that stops sampling. When a sample satisfies this condition, sampling ceases and <see cref="StoppedByCondition"/> is set to true.</param>
        /// <param name="captureFilter">An optional condition evaluated before a sample is stored in the buffer. Samples that do not satisfy this condition are discarded.</param>
        /// <exception cref="ArgumentNullException"><paramref name="connection"/> is null.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="instancePath"/> is null.</exception>
        public void StartSampling(
            IAdsConnection connection,
            string instancePath,
            int bufferCapacity,
            NotificationSettings settings,
            Func<DynamicSampleInfo, bool>? startCondition = null,
            Func<DynamicSampleInfo, bool>? stopCondition = null,
            Func<DynamicSampleInfo, bool>? captureFilter = null)
        {
            if (connection is null)
                throw new ArgumentNullException(nameof(connection));
            if (instancePath is null)
                throw new ArgumentNullException(nameof(instancePath));

            // Rejects a second start on a manager that is already running, before any field is
            // overwritten.
            EnsureNotStarted();

            _connection = connection;
            _instancePath = instancePath;
            _startCondition = startCondition;
            _stopCondition = stopCondition;
            _captureFilter = captureFilter;
            // Without a start condition every notification counts as triggered. With one, nothing
            // is stored until a sample satisfies it.
            _isTriggered = startCondition is null;  // if no start condition, be active immediately

            // RingBuffer rejects a capacity below 1 here, before any subscription exists.
            _buffer = new RingBuffer<DynamicSampleInfo>(bufferCapacity);

            // The symbol must be resolved before subscribing, because the subscription uses
            // _symbol.
            ResolveSymbolMetadata(connection, instancePath);
            SubscribeNotifications(connection, _symbol!, settings, OnDynamicNotification);

            // The start time is set and the manager is marked active only after the subscription
            // succeeded, so a failure in the steps above leaves the manager inactive.
            _startedAt = DateTimeOffset.UtcNow;
            _isActive = true;
        }

        /// <summary>
        /// Retrieves a chunk of buffered samples. Up to <paramref name="chunkSize"/>
        /// samples are returned and removed from the internal buffer.
        /// </summary>
        /// <param name="chunkSize">The maximum number of samples to retrieve.</param>
        /// <param name="filter">An optional condition evaluated before a sample is included in the result.</param>
        public DynamicSamplingChunkInfo GetSamples(
            int chunkSize = 100,
            Func<DynamicSampleInfo, bool>? filter = null)
        {
            if (_buffer is null)
                throw new InvalidOperationException("Sampling has not been started.");

            // Draining removes the samples from the buffer before the filter runs. Samples the
            // filter rejects are gone for good and are only reported through FilteredOutCount.
            var drained = _buffer.Drain(chunkSize);

            IList<DynamicSampleInfo> samples;
            int filteredOut = 0;
            // When there is no filter or nothing was drained, the drained list is returned as is
            // and FilteredOutCount stays 0.
            if (filter is not null && drained.Count > 0)
            {
                samples = drained.Where(filter).ToList();
                filteredOut = drained.Count - samples.Count;
            }
            else
            {
                samples = drained;
            }

            // SamplesRemaining and DroppedSamples are read after the drain, so they describe the
            // buffer as it stands after this call.
            return new DynamicSamplingChunkInfo
            {
                Samples = samples,
                SamplesInChunk = samples.Count,
                SamplesRemaining = _buffer.Count,
                IsActive = _isActive,
                IsTriggered = _isTriggered,
                StoppedByCondition = _stoppedByCondition,
                TotalSamplesCollected = Interlocked.Read(ref _totalSamplesCollected),
                DroppedSamples = _buffer.DroppedCount,
                FilteredOutCount = filteredOut,
                LastError = _lastError,
            };
        }

        protected override int GetBufferedCount() => _buffer?.Count ?? 0;

        protected override long GetDroppedCount() => _buffer?.DroppedCount ?? 0;

        /// <summary>
        /// Dynamic mode receives values through OnDynamicNotification, so the raw notification
        /// event is ignored here.
        /// </summary>
        protected override void OnAdsNotification(object? sender, AdsNotificationEventArgs e) { }

        /// <summary>
        /// The received total counts every notification, including ones skipped before the trigger,
        /// rejected by the capture filter, or failing with an error.
        /// </summary>
        private void OnDynamicNotification(SymbolValueNotification notification)
        {
            Interlocked.Increment(ref _totalSamplesReceived);
            try
            {
                var sample = new DynamicSampleInfo(notification.Value, notification.TimeStamp);

                // The sample that fires the start condition is itself stored, provided it also
                // passes the capture filter.
                if (!_isTriggered)
                {
                    if (_startCondition?.Invoke(sample) == true)
                        _isTriggered = true;
                    else
                        return;
                }

                // Samples rejected by the capture filter are never stored and never counted as
                // collected.
                if (_captureFilter is not null && !_captureFilter(sample))
                    return;

                _buffer!.Add(sample);
                Interlocked.Increment(ref _totalSamplesCollected);
                // A successful store clears the last error, so LastError only reflects a failure
                // that happened after the most recent stored sample.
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
                // Any exception from a callback or from the buffer is kept only as a message, so
                // one bad notification does not end sampling.
                _lastError = ex.Message;
            }
        }
    }
}
