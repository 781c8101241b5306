using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TwinCAT.Ads.Sampling
{
    /// <summary>
    /// Typed sample passed to callbacks in <see cref="TypedSamplingManager{T}"/>.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public readonly struct TypedSampleInfo<T> : ISampleInfo where T : unmanaged
    {
        private readonly T _value;
        private readonly DateTimeOffset _timestamp;

        /// <inheritdoc/>
        public DateTimeOffset Timestamp => _timestamp;

        /// <summary>
        /// Gets the typed variable value.
        /// </summary>
        public T Value => _value;

        /// <summary>
        /// Initializes a new instance of the <see cref="TypedSampleInfo{T}"/> struct.
        /// </summary>
        /// <param name="value">The typed value.</param>
        /// <param name="timestamp">The notification timestamp.</param>
        public TypedSampleInfo(T value, DateTimeOffset timestamp)
        {
            // An immutable value pair. The struct is readonly, so the ring buffer stores it
            // without boxing.
            _value = value;
            _timestamp = timestamp;
        }
    }

    /// <summary>
    /// Typed chunk info for <see cref="TypedSamplingManager{T}"/>.
    /// Like <see cref="SamplingChunkInfo"/> but exposes typed samples instead of boxed objects.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class TypedSamplingChunkInfo<T> : ISamplingChunkInfo<TypedSampleInfo<T>> where T : unmanaged
    {
        private IList<TypedSampleInfo<T>> _samples;
        private int _samplesInChunk;
        private int _samplesRemaining;
        private bool _isActive;
        private bool _isTriggered;
        private bool _stoppedByCondition;
        private long _totalSamplesCollected;
        private long _droppedSamples;
        private int _filteredOutCount;
        private string? _lastError;

        /// <summary>
        /// Gets the collection of typed samples.
        /// </summary>
        public IList<TypedSampleInfo<T>> Samples
        {
            get => _samples;
            set => _samples = value;
        }

        /// <inheritdoc/>
        public int SamplesInChunk
        {
            get => _samplesInChunk;
            set => _samplesInChunk = value;
        }

        /// <inheritdoc/>
        public int SamplesRemaining
        {
            get => _samplesRemaining;
            set => _samplesRemaining = value;
        }

        /// <inheritdoc/>
        public bool IsActive
        {
            get => _isActive;
            set => _isActive = value;
        }

        /// <inheritdoc/>
        public bool IsTriggered
        {
            get => _isTriggered;
            set => _isTriggered = value;
        }

        /// <inheritdoc/>
        public bool StoppedByCondition
        {
            get => _stoppedByCondition;
            set => _stoppedByCondition = value;
        }

        /// <inheritdoc/>
        public long TotalSamplesCollected
        {
            get => _totalSamplesCollected;
            set => _totalSamplesCollected = value;
        }

        /// <inheritdoc/>
        public long DroppedSamples
        {
            get => _droppedSamples;
            set => _droppedSamples = value;
        }

        /// <inheritdoc/>
        public int FilteredOutCount
        {
            get => _filteredOutCount;
            set => _filteredOutCount = value;
        }

        /// <inheritdoc/>
        public string? LastError
        {
            get => _lastError;
            set => _lastError = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TypedSamplingChunkInfo{T}"/> class.
        /// </summary>
        public TypedSamplingChunkInfo()
        {
            // The list starts empty so Samples is never null, even for a chunk built without
            // setting it.
            _samples = new List<TypedSampleInfo<T>>();
        }
    }

    /// <summary>
    /// Manager for oscilloscope-style sampling of primitive/unmanaged ADS variables.
    /// Reads typed values directly from notification payloads using <see cref="MemoryMarshal"/>.
    /// No boxing needed — you specify the CLR type and the symbol's byte size must match.
    ///
    /// <example>
    /// <code>
    /// using var mgr = new TypedSamplingManager&lt;float&gt;();
    /// mgr.StartSampling(
    ///     client,
    ///     "PLC1.MAIN.rLastSample",
    ///     bufferCapacity: 10000,
    ///     new NotificationSettings(AdsTransMode.ServerOnChange, 20, 0));
    ///
    /// var chunk = mgr.GetSamples(chunkSize: 1000);
    /// foreach (var sample in chunk.Samples)
    ///     Console.WriteLine($"{sample.Timestamp}: {sample.Value}");
    /// </code>
    /// </example>
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class TypedSamplingManager<T> : SymbolSamplingManagerBase where T : unmanaged
    {
        private RingBuffer<TypedSampleInfo<T>>? _buffer;
        private Func<TypedSampleInfo<T>, bool>? _startCondition;
        private Func<TypedSampleInfo<T>, bool>? _stopCondition;
        private Func<TypedSampleInfo<T>, bool>? _captureFilter;

        /// <inheritdoc/>
        public override SamplingMode Mode => SamplingMode.Typed;

        /// <summary>
        /// Starts typed sampling for the specified symbol.
        /// </summary>
        /// <param name="connection">ADS connection.</param>
        /// <param name="instancePath">ADS symbol path (e.g., "PLC1.MAIN.rLastSample").</param>
        /// <param name="bufferCapacity">Max samples in ring buffer.</param>
        /// <param name="settings">Notification settings.</param>
        /// <param name="startCondition">Optional start condition.</param>
        /// <param name="stopCondition">Optional stop condition.</param>
        /// <param name="captureFilter">Optional capture filter predicate.</param>
        /// <exception cref="InvalidOperationException">
        /// Thrown if sampling already active, or if symbol type doesn't match T.
        /// </exception>
        public void StartSampling(
            IAdsConnection connection,
            string instancePath,
            int bufferCapacity,
            NotificationSettings settings,
            Func<TypedSampleInfo<T>, bool>? startCondition = null,
            Func<TypedSampleInfo<T>, bool>? stopCondition = null,
            Func<TypedSampleInfo<T>, bool>? captureFilter = null)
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
            // With no start condition, every sample counts as triggered from the first
            // notification onward.
            _isTriggered = startCondition is null;

            // The buffer is created before the symbol is resolved. If resolving or the size check
            // throws, GetSamples on this instance still returns empty chunks instead of throwing.
            _buffer = new RingBuffer<TypedSampleInfo<T>>(bufferCapacity);

            // Resolve metadata
            ResolveSymbolMetadata(connection, instancePath);

            // Validate byte size matches T
            int symbolByteSize = _dataType?.ByteSize ?? throw new InvalidOperationException(
                $"Cannot determine byte size for symbol '{instancePath}'.");
            // The payload is reinterpreted as raw bytes, so the sizes must match exactly. For
            // example, a REAL symbol of 4 bytes matches float but not double.
            int expectedByteSize = Unsafe.SizeOf<T>();

            if (symbolByteSize != expectedByteSize)
            {
                throw new InvalidOperationException(
                    $"Symbol '{instancePath}' has byte size {symbolByteSize}, " +
                    $"which does not match the size of {typeof(T).Name} ({expectedByteSize}). " +
                    $"Use a matching unmanaged type, or use SamplingManager for non-primitive symbols.");
            }

            // Register notification via direct ADS
            RegisterDirectNotification(instancePath, symbolByteSize, settings);

            // _startedAt is set only after registration succeeds. A failed start keeps it at its
            // default, so StopSampling then throws.
            _startedAt = DateTimeOffset.UtcNow;
            _isActive = true;
        }

        /// <summary>
        /// Retrieves a chunk of typed samples, optionally filtered.
        /// </summary>
        public TypedSamplingChunkInfo<T> GetSamples(int chunkSize = 100, Func<TypedSampleInfo<T>, bool>? filter = null)
        {
            var buffer = _buffer ?? throw new InvalidOperationException("Sampling has not been started.");

            // Draining removes up to chunkSize samples, oldest first. Samples the filter rejects
            // are lost as well, not put back.
            var drained = buffer.Drain(chunkSize);

            // Apply filter if provided
            IList<TypedSampleInfo<T>> filtered;
            int filteredOutCount = 0;
            // An empty drain skips the filter, so no list is allocated and filteredOutCount stays
            // 0.
            if (filter is not null && drained.Count > 0)
            {
                filtered = drained.Where(filter).ToList();
                // For example, 100 drained samples with 70 passing gives a filteredOutCount of 30.
                filteredOutCount = drained.Count - filtered.Count;
            }
            else
            {
                filtered = drained;
            }

            return new TypedSamplingChunkInfo<T>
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

        /// <inheritdoc/>
        protected override int GetBufferedCount() => _buffer?.Count ?? 0;

        /// <inheritdoc/>
        protected override long GetDroppedCount() => _buffer?.DroppedCount ?? 0;

        // ── Direct notification callback ─────────────────────

        /// <inheritdoc/>
        protected override void OnAdsNotification(object? sender, AdsNotificationEventArgs e)
        {
            // Filter on our notification handle only
            if (e.Handle != _notificationHandle)
                return;

            // Every notification on this handle counts as received, including pre-trigger samples
            // and ones the filter rejects.
            Interlocked.Increment(ref _totalSamplesReceived);

            try
            {
                // This reads the first sizeof(T) bytes in native byte order. A payload shorter
                // than T throws, and the catch below records that as LastError.
                var value = MemoryMarshal.Read<T>(e.Data.Span);
                var sample = new TypedSampleInfo<T>(value, e.TimeStamp);

                // Start condition gate
                if (!_isTriggered)
                {
                    if (_startCondition is not null && _startCondition(sample))
                    {
                        // The sample that fires the trigger is kept, so the capture starts with
                        // the triggering value.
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
                    // Rejected samples still count as received but not as collected.
                    return;
                }

                // When the buffer is full, the ring buffer reports the extra samples through
                // DroppedCount.
                _buffer!.Add(sample);
                Interlocked.Increment(ref _totalSamplesCollected);
                // A successful sample clears the previous error, so LastError shows only a problem
                // that is still happening.
                _lastError = null;

                // Stop condition check
                if (_stopCondition is not null && _stopCondition(sample))
                {
                    // The sample that matches the stop condition is already buffered.
                    // Unregistering here means no later notification is delivered.
                    _stoppedByCondition = true;
                    _isActive = false;
                    UnregisterNotifications();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are kept as text and not rethrown, so a faulty predicate or payload
                // does not take down the notification thread.
                _lastError = ex.Message;
            }
        }
    }
}
