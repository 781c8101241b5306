using System;
using System.ComponentModel;
using System.Linq;

namespace TwinCAT.Ads.Sampling
{
    /// <summary>
    /// Concrete sampling manager using <see cref="SamplingMode.RawFixedBuffer"/>.
    /// Uses a pre-allocated <see cref="FixedSizeRingBuffer"/> for storing samples
    /// without per-sample heap allocations. The slot size is the byte size of the
    /// variable, resolved when sampling starts.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class RawFixedBufferSamplingManager : RawSamplingManagerBase
    {
        /// <summary>
        /// The slot size is fixed to the byte size of the variable when sampling starts, and every
        /// notification must deliver exactly that many bytes.
        /// </summary>
        private FixedSizeRingBuffer? _buffer;

        public override SamplingMode Mode => SamplingMode.RawFixedBuffer;

        /// <summary>
        /// Starts sampling the specified symbol using a fixed-size ring buffer.
        /// Each notification is copied into the next slot with a timestamp.
        /// When the buffer is full the oldest slot is overwritten and the dropped count is incremented.
        /// </summary>
        /// <param name="connection">The ADS connection to use.</param>
        /// <param name="instancePath">The symbol instance path.</param>
        /// <param name="bufferCapacity">The fixed number of sample slots in the buffer.</param>
        /// <param name="settings">The ADS notification settings.</param>
        /// <param name="startCondition">An optional condition that triggers the start of sampling.</param>
        /// <param name="stopCondition">An optional condition that stops sampling.</param>
        /// <param name="captureFilter">An optional condition evaluated before storing a sample.</param>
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

            // The resolved size sets both the buffer slot size and the notification length, so the
            // two always agree.
            int dataSize = ResolveByteSize(connection, instancePath);

            // A size or capacity below 1 throws here, before any handle or notification is
            // registered.
            _buffer = new FixedSizeRingBuffer(bufferCapacity, dataSize);

            // Registration failures propagate as exceptions, and in that case the manager is never
            // marked active.
            RegisterHandleNotification(instancePath, dataSize, settings);

            _startedAt = DateTimeOffset.UtcNow;
            _isActive = true;
        }

        /// <summary>
        /// Retrieves a chunk of buffered samples. Up to <paramref name="chunkSize"/>
        /// samples are returned and removed from the internal ring buffer.
        /// </summary>
        /// <param name="chunkSize">The maximum number of samples to retrieve.</param>
        /// <param name="filter">An optional condition evaluated before a sample is included in the result.</param>
        public RawSamplingChunkInfo GetSamples(
            int chunkSize = 100,
            Func<RawSampleInfo, bool>? filter = null)
        {
            if (_buffer is null)
                throw new InvalidOperationException("Sampling has not been started.");

            // Each drained sample owns a copied array, so the consumer may keep it while the ring
            // keeps writing.
            var drained = _buffer.Drain(chunkSize);

            System.Collections.Generic.IList<RawSampleInfo> samples;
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
                // Copy span without allocation; FixedSizeRingBuffer.Add takes ReadOnlySpan<byte>.
                ReadOnlySpan<byte> data = e.Data.Span;

                // Build a lightweight heap object for condition callbacks.
                // This allocation happens only when conditions or filters are in use;
                // otherwise the span is used directly.
                RawSampleInfo? info = null;

                // An array copy is made only when a start condition is still pending, a stop
                // condition is set, or a capture filter is set. Without these, the span goes
                // straight into the slot.
                if (!_isTriggered || _stopCondition is not null || _captureFilter is not null)
                    info = new RawSampleInfo(data.ToArray(), e.TimeStamp);

                // The sample that fires the start condition is itself stored, provided it also
                // passes the capture filter.
                if (!_isTriggered)
                {
                    if (_startCondition?.Invoke(info!) == true)
                        _isTriggered = true;
                    else
                        return;
                }

                // Samples rejected by the capture filter are never stored and never counted as
                // collected.
                if (_captureFilter is not null && !_captureFilter(info!))
                    return;

                // Copy into the ring buffer slot.
                _buffer!.Add(data, e.TimeStamp);
                // A Data length that differs from the slot size makes Add throw, so such a
                // notification ends up in LastError instead of the buffer.
                System.Threading.Interlocked.Increment(ref _totalSamplesCollected);
                _lastError = null;

                // info is not null here whenever _stopCondition is set, because of the allocation
                // check above.
                if (_stopCondition?.Invoke(info!) == true)
                {
                    _stoppedByCondition = true;
                    _isActive = false;
                    UnregisterNotifications();
                }
            }
            catch (Exception ex)
            {
                // Any exception from a callback or from the buffer is kept only as a message, so
                // sampling continues.
                _lastError = ex.Message;
            }
        }
    }
}
