using System.ComponentModel;
using TwinCAT.Ads.Reactive;

namespace TwinCAT.Ads.Sampling
{
    /// <summary>
    /// Abstract base class for all sampling managers.
    /// Provides common lifecycle, notification registration, symbol resolution and disposal logic.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public abstract class SamplingManagerBase : ISamplingManager
    {
        /// <summary>
        /// Object used for synchronization of lifecycle state transitions.
        /// </summary>
        protected readonly object _lock = new();
        /// <summary>
        /// Indicates whether this instance has been disposed.
        /// </summary>
        protected bool _disposed;
        /// <summary>
        /// Indicates whether the sampling session is currently active.
        /// </summary>
        protected bool _isActive;
        /// <summary>
        /// The ADS connection used for this sampling session.
        /// </summary>
        protected IAdsConnection? _connection;
        /// <summary>
        /// Timestamp when the sampling session was started.
        /// </summary>
        protected DateTimeOffset _startedAt;
        /// <summary>
        /// Indicates whether the start condition has been met.
        /// </summary>
        protected bool _isTriggered;
        /// <summary>
        /// Indicates whether sampling was stopped by the stop condition.
        /// </summary>
        protected bool _stoppedByCondition;
        /// <summary>
        /// Total number of samples received (including pre-trigger).
        /// </summary>
        protected long _totalSamplesReceived;
        /// <summary>
        /// Total number of samples collected into the ring buffer.
        /// </summary>
        protected long _totalSamplesCollected;
        /// <summary>
        /// Last error message, if any.
        /// </summary>
        protected string? _lastError;

        /// <summary>
        /// Handle for the ADS notification, used for proper unregistration.
        /// </summary>
        protected uint _notificationHandle;

        /// <summary>
        /// The event handler for the ADS notification.
        /// </summary>
        protected EventHandler<AdsNotificationEventArgs>? _notificationHandler;

        /// <inheritdoc/>
        public abstract SamplingMode Mode { get; }

        /// <inheritdoc/>
        public bool IsActive
        {
            get { lock (_lock) { return _isActive; } }
        }

        /// <inheritdoc/>
        public bool IsTriggered
        {
            get { lock (_lock) { return _isTriggered; } }
        }

        /// <inheritdoc/>
        public bool StoppedByCondition
        {
            get { lock (_lock) { return _stoppedByCondition; } }
        }

        /// <summary>
        /// Returns the number of samples currently in the buffer.
        /// Used for <see cref="SamplingStopInfo"/>.
        /// </summary>
        protected abstract int GetBufferedCount();

        /// <summary>
        /// Returns the number of dropped samples.
        /// Used for <see cref="SamplingStopInfo"/>.
        /// </summary>
        protected abstract long GetDroppedCount();

        /// <inheritdoc/>
        public SamplingStopInfo StopSampling()
        {
            lock (_lock)
            {
                // Checking _startedAt as well as _isActive lets a session that stopped on its own,
                // by stop condition or stream error, still be stopped to get its summary. Only an
                // instance that never completed StartSampling throws here.
                if (!_isActive && _startedAt == default)
                    throw new InvalidOperationException("Sampling has not been started.");
                // The flag is cleared under the lock before unregistering, so IsActive reads false
                // at once even while the device notification is still being deleted.
                _isActive = false;
            }

            // Unregistering runs outside the lock, so a notification callback that is still
            // running cannot deadlock against this method. A second StopSampling call finds
            // nothing to unregister.
            UnregisterNotifications();

            // The stop time is taken after unregistering. DurationMs therefore includes the
            // unregister time, for example 12:00:00.000 to 12:00:05.250 gives 5250.
            var stoppedAt = DateTimeOffset.UtcNow;
            // The buffered count is read after unregistering, so no direct notification can add to
            // it afterwards.
            int buffered = GetBufferedCount();

            return new SamplingStopInfo
            {
                StartedAt = _startedAt,
                StoppedAt = stoppedAt,
                DurationMs = (stoppedAt - _startedAt).TotalMilliseconds,
                TotalSamplesCollected = Interlocked.Read(ref _totalSamplesCollected),
                DroppedSamples = GetDroppedCount(),
                BufferedSamplesAtStop = buffered,
                StoppedByCondition = _stoppedByCondition,
                Mode = Mode
            };
        }

        // ── Shared notification callback ─────────────────────

        /// <summary>
        /// Called for each ADS notification. Subclasses decide how to parse the data.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The notification event args.</param>
        protected abstract void OnAdsNotification(object? sender, AdsNotificationEventArgs e);

        // ── Shared setup helpers ─────────────────────────────

        /// <summary>
        /// Ensures the component has not already been started.
        /// </summary>
        protected void EnsureNotStarted()
        {
            // _isActive is read here without taking _lock. A stopped instance has _isActive false,
            // so it passes this check and StartSampling can run on it again.
            if (_isActive)
                throw new InvalidOperationException(
                    $"This {GetType().Name} instance already has an active sampling session. " +
                    "Create a new instance for each session.");
            // This check comes after the active check, so a disposed instance still reports
            // ObjectDisposedException, because Dispose clears _isActive.
            if (_disposed)
                throw new ObjectDisposedException(GetType().Name);
        }

        /// <summary>
        /// Gets the symbol server provider from the connection.
        /// </summary>
        protected TwinCAT.ISymbolServerProvider GetSymbolServerProvider(IAdsConnection connection)
        {
            // Direct cast
            if (connection is TwinCAT.ISymbolServerProvider direct)
                return direct;

            // Via Session property
            if (connection is IConnection conn &&
                conn.Session is TwinCAT.ISymbolServerProvider viaSession)
                return viaSession;

            // Neither the connection itself nor its Session exposes a symbol server, so symbol
            // lookup cannot continue.
            throw new InvalidOperationException("The connection does not support symbol server access (ISymbolServerProvider).");
        }

        /// <summary>
        /// Resolves the byte size of a symbol.
        /// </summary>
        protected int ResolveByteSize(IAdsConnection connection, string instancePath)
        {
            var provider = GetSymbolServerProvider(connection);
            // This loads the full symbol set on every call. Resolving a path is therefore one
            // round trip per session start, not per sample.
            var symbolsResult = provider.SymbolServer.GetSymbols();
            if (symbolsResult.Failed)
                throw new InvalidOperationException($"Failed to retrieve symbols: {symbolsResult.ErrorCode}");

            var symbols = symbolsResult.Value!;
            if (!symbols.TryGetInstance(instancePath, out var symbol))
                throw new ArgumentException($"Symbol '{instancePath}' not found.", nameof(instancePath));

            // The null-forgiving operator relies on TryGetInstance returning a symbol whenever it
            // returns true.
            return symbol!.ByteSize;
        }

        /// <summary>
        /// Registers a direct ADS notification.
        /// Centralized here so both subclasses use the same error handling.
        /// </summary>
        /// <param name="symbolPath">The ADS symbol path.</param>
        /// <param name="dataSize">The data size in bytes.</param>
        /// <param name="settings">The notification settings.</param>
        protected void RegisterDirectNotification(string symbolPath, int dataSize, NotificationSettings settings)
        {
            var connection = _connection ?? throw new InvalidOperationException("Sampling connection is not initialized.");

            // Register event handler BEFORE the device notification to avoid race condition
            _notificationHandler = OnAdsNotification;
            // The handler is attached before the device notification exists, so the first
            // notification the device sends cannot arrive with no handler to receive it.
            connection.AdsNotification += _notificationHandler;

            var addResult = connection.TryAddDeviceNotification(
                symbolPath, dataSize, settings, null, out uint handle);

            if (addResult != AdsErrorCode.NoError)
            {
                // The handler is detached on failure, so a failed registration leaves no
                // subscription on the shared connection.
                connection.AdsNotification -= _notificationHandler;
                _notificationHandler = null;

                throw new AdsException(
                    $"Failed to register notification for '{symbolPath}': {addResult}");
            }

            // The handle is stored only after registration succeeds. Until then it stays 0, and
            // OnAdsNotification compares incoming handles against it.
            _notificationHandle = handle;
        }

        /// <summary>
        /// Registers a direct ADS notification by IndexGroup and IndexOffset.
        /// </summary>
        /// <param name="indexGroup">The ADS index group.</param>
        /// <param name="indexOffset">The ADS index offset.</param>
        /// <param name="dataSize">The data size in bytes.</param>
        /// <param name="settings">The notification settings.</param>
        protected void RegisterDirectNotification(uint indexGroup, uint indexOffset, int dataSize, NotificationSettings settings)
        {
            var connection = _connection ?? throw new InvalidOperationException("Sampling connection is not initialized.");

            _notificationHandler = OnAdsNotification;
            // As in the symbol-path overload, the handler is attached before the device
            // notification is added.
            connection.AdsNotification += _notificationHandler;

            var addResult = connection.TryAddDeviceNotification(
                indexGroup, indexOffset, dataSize, settings, null, out uint handle);

            if (addResult != AdsErrorCode.NoError)
            {
                // The handler is detached again so the connection keeps no handler for a
                // registration that failed.
                connection.AdsNotification -= _notificationHandler;
                _notificationHandler = null;

                throw new AdsException(
                    $"Failed to register notification on IG 0x{indexGroup:X}, IO {indexOffset}: {addResult}");
            }

            _notificationHandle = handle;
        }

        /// <summary>
        /// Unregisters the active ADS notification and event handler.
        /// </summary>
        protected virtual void UnregisterNotifications()
        {
            // This requires both a handler and a connection, so a manager that was never started,
            // or was already unregistered, does nothing here.
            if (_notificationHandler is not null && _connection is not null)
            {
                // Capture and null FIRST to prevent use-after-free and double-delete
                uint handle = _notificationHandle;
                _notificationHandle = 0;

                // A handle of 0 means no device notification is registered, so deletion is skipped
                // and only the event handler is removed.
                if (handle != 0)
                {
                    // The result of the delete call is ignored, so a connection that is already
                    // closed does not stop the handler from being detached next.
                    _connection.TryDeleteDeviceNotification(handle);
                }

                _connection.AdsNotification -= _notificationHandler;
                _notificationHandler = null;
            }
        }

        // ── IDisposable ──────────────────────────────────────

        /// <inheritdoc/>
        public virtual void Dispose()
        {
            if (_disposed)
                return;
            // The flag is set before unregistering, so a reentrant or repeated Dispose returns at
            // the guard above.
            _disposed = true;
            _isActive = false;
            UnregisterNotifications();
        }
    }

    /// <summary>
    /// Base class for sampling managers that subscribe to symbol value
    /// notifications via the reactive notification mechanism.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public abstract class SymbolSamplingManagerBase : SamplingManagerBase
    {
        /// <summary>
        /// The resolved symbol, or null until the session has been started.
        /// </summary>
        protected TwinCAT.TypeSystem.ISymbol? _symbol;
        /// <summary>
        /// The resolved data type of the symbol.
        /// </summary>
        protected TwinCAT.TypeSystem.IDataType? _dataType;

        /// <summary>
        /// The reactive subscription handle, or null if not subscribed.
        /// </summary>
        protected IDisposable? _rxSubscription;

        /// <summary>
        /// The resolved ADS instance path of the sampled symbol.
        /// </summary>
        protected string? _instancePath;

        /// <summary>
        /// Returns the data type of the sampled symbol, or null until the session has been started.
        /// </summary>
        public TwinCAT.TypeSystem.IDataType? DataType => _dataType;

        /// <summary>
        /// Returns the ADS instance path of the sampled symbol, or null until the session has been started.
        /// </summary>
        public string? InstancePath => _instancePath;

        /// <summary>
        /// Resolves symbol metadata (ISymbol and IDataType) from the ADS connection.
        /// </summary>
        protected void ResolveSymbolMetadata(IAdsConnection connection, string instancePath)
        {
            var provider = GetSymbolServerProvider(connection);
            var symbolsResult = provider.SymbolServer.GetSymbols();
            if (symbolsResult.Failed)
                throw new InvalidOperationException($"Failed to retrieve symbols: {symbolsResult.ErrorCode}");

            var symbols = symbolsResult.Value!;
            if (!symbols.TryGetInstance(instancePath, out var symbol))
                throw new ArgumentException($"Symbol '{instancePath}' not found.", nameof(instancePath));

            _symbol = symbol;
            _dataType = symbol!.DataType;
        }

        /// <summary>
        /// Subscribes to symbol value notifications and wires up error handling.
        /// </summary>
        protected void SubscribeNotifications(
            IAdsConnection connection,
            TwinCAT.TypeSystem.ISymbol symbol,
            NotificationSettings settings,
            Action<Reactive.SymbolValueNotification> onNext)
        {
            // This path uses the reactive symbol notification, which delivers decoded values,
            // instead of a direct ADS handle.
            var observable = connection.WhenNotification(symbol, settings);

            _rxSubscription = observable.Subscribe(
                onNext,
                error =>
                {
                    // A stream error ends the session, with no automatic resubscription. The
                    // message stays visible in the LastError of the next chunk.
                    _lastError = error.Message;
                    // This is written without _lock, from the notification thread.
                    _isActive = false;
                });
        }

        /// <inheritdoc/>
        protected override void UnregisterNotifications()
        {
            // Null _rxSubscription before Dispose to prevent re-entrant double-dispose
            var subscription = _rxSubscription;
            // The field is cleared before Dispose, so if Dispose reenters this method the second
            // pass finds null and does not dispose twice.
            _rxSubscription = null;

            subscription?.Dispose();

            // The base call also removes any direct handler, which this class leaves null when it
            // uses the reactive path.
            base.UnregisterNotifications();
        }
    }
}
