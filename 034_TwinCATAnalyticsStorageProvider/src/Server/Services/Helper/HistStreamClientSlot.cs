/*
 * Groups several historical streams onto one MQTT provider client, admitting streams up to a
 * capacity and retiring the slot for good once its last stream leaves, which raises BecameEmpty.
 * Connect makes the first connection. If that throws or leaves the client disconnected, or the
 * connection later closes, a single background loop retries with jittered exponential backoff
 * until connected or disposed. The loop state (_reconnecting, _reconnectSucceeded,
 * _reconnectCompletion) changes under _reconnectStateLock, so callers can await
 * ReconnectCompletionTask and then read LastReconnectSucceeded. Dispose cancels the lifetime
 * token, detaches the event handlers, disposes the client and releases any waiter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.Server.Services.Helper
{
	/// <summary>
	/// Shares one MQTT connection among multiple <see cref="HistStreamInfo"/> instances, limiting the number
	/// of streams per connection while not requiring one connection per stream.
	/// </summary>
	public class HistStreamClientSlot : IDisposable
	{
		/// <summary>
		/// Only triggers a one-time warning when attempt 5 finishes without throwing and is still
		/// disconnected; the loop keeps retrying afterwards.
		/// </summary>
		private const int MaxReconnectAttempts = 5;
		private const int ReconnectBaseDelayMs = 2000;
		private const int ReconnectMinDelayMs = 250;
		private const int MaxReconnectDelayMs = 30000;
		/// <summary>
		/// Static and shared by every slot; Interlocked.Increment gives each constructed slot a
		/// distinct id.
		/// </summary>
		private static long _slotIdCounter;

		/// <summary>
		/// Holds 0 or 1; it is an int so Volatile.Read/Write can be used, and it is written under
		/// _reconnectStateLock.
		/// </summary>
		private int _reconnecting;
		private volatile bool _reconnectSucceeded;
		private volatile bool _disposed;
		/// <summary>
		/// Set once under _registrationLock when the last stream unregisters and never reset, so a
		/// slot that has emptied refuses all later registrations.
		/// </summary>
		private bool _removed;

		private readonly TcIoTBinaryStreamProviderClientBase Client;
		private readonly ConcurrentDictionary<long, HistStreamInfo> _registeredStreams = new ConcurrentDictionary<long, HistStreamInfo>();
		private readonly object _registrationLock = new object();
		private readonly object _reconnectStateLock = new object();
		private readonly CancellationTokenSource _lifeCts = new CancellationTokenSource();
		/// <summary>
		/// Starts already completed, so awaiting ReconnectCompletionTask before any reconnect
		/// returns at once.
		/// </summary>
		private volatile TaskCompletionSource _reconnectCompletion = CreateCompletedSignal();

		/// <summary>
		/// Leaves Client null, so Connect returns early and Connected reports false.
		/// </summary>
		protected HistStreamClientSlot()
		{
			Capacity = 1;
			SlotId = Interlocked.Increment(ref _slotIdCounter);
		}

		public HistStreamClientSlot(ITcAlyStorageProviderInstanceClient instanceClient, TcIoTCommunication_MQTT providerComm, int capacity)
		{
			// A zero or negative capacity becomes 1.
			Capacity = Math.Max(1, capacity);
			SlotId = Interlocked.Increment(ref _slotIdCounter);

			// With no instance client nothing is created or subscribed, and Connect later returns
			// immediately.
			if (instanceClient == null)
				return;

			Client = new TcIoTBinaryStreamProviderClientBase(instanceClient.ClientFactory)
			{
				MainTopic = instanceClient.MainTopic,
				ProviderGuid = instanceClient.ProviderGuid
			};
			// The name carries the slot id, e.g. slot 3 becomes "HistStreamClientSlot_3".
			this.Client.Init(providerComm, $"HistStreamClientSlot_{SlotId}");
			this.Client.Communication.ConnectionClosed += Client_ConnectionClosed;
			this.Client.Communication.ConnectionEstablished += Client_ConnectionEstablished;
		}

		public void Connect()
		{
			if (_disposed || Client == null)
				return;

			try
			{
				Client.Connect();
			}
			catch (Exception e)
			{
				ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Client slot {SlotId} initial connect failed: {e.Message}. Starting shared reconnect loop...");
				StartReconnectLoop();
				return;
			}
			// Connect can return without throwing yet leave the client disconnected; both failure
			// paths hand off to the same loop, which StartReconnectLoop keeps from running twice.
			if (!Client.Connected)
			{
				ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Client slot {SlotId} initial connect did not establish a connection. Starting shared reconnect loop...");
				StartReconnectLoop();
			}
		}

		/// <summary>Unique identifier of this slot instance. Increments for each new slot.</summary>
		public long SlotId { get; }

		/// <summary>Maximum number of hist streams allowed on this slot's MQTT connection.</summary>
		public int Capacity { get; }

		public virtual bool Connected =>
			this.Client?.Connected ?? false;

		/// <summary>True when the slot has reached its configured capacity.</summary>
		public bool IsFull =>
			_registeredStreams.Count >= Capacity;

		/// <summary>True when no stream is currently registered.</summary>
		public bool IsEmpty =>
			_registeredStreams.Count == 0;

		/// <summary>Number of currently registered streams.</summary>
		public int Count =>
			_registeredStreams.Count;

		/// <summary>True while the background reconnect loop is running.</summary>
		public virtual bool IsReconnecting =>
			Volatile.Read(ref _reconnecting) == 1;

		/// <summary>True if the slot has been disposed or has become empty and accepts no further streams.</summary>
		public virtual bool IsRetired
		{
			get
			{
				if (_disposed)
					return true;

				lock (_registrationLock)
				{
					return _removed;
				}
			}
		}

		/// <summary>True if the most recent reconnect attempt succeeded.</summary>
		public virtual bool LastReconnectSucceeded =>
			_reconnectSucceeded;

		/// <summary>Completes when the in-flight reconnect loop exits (success, cancellation, or terminal failure).</summary>
		public virtual Task ReconnectCompletionTask =>
			_reconnectCompletion.Task;

		public bool TryRegister(HistStreamInfo info)
		{
			if (info == null)
				throw new ArgumentNullException(nameof(info));

			lock (_registrationLock)
			{
				// IsFull is checked inside the lock, so with capacity 2 and one stream registered,
				// two concurrent callers cannot both get in.
				if (_removed || _disposed || IsFull)
					return false;

				// A duplicate HistStreamID returns false and keeps the existing entry.
				if (!_registeredStreams.TryAdd(info.HistStreamID, info))
					return false;
			}

			return true;
		}

		public event EventHandler BecameEmpty;

		/// <summary>
		/// An unknown id is a no-op. BecameEmpty is raised after the lock is released, so handlers
		/// run without the registration lock held.
		/// </summary>
		public void Unregister(long histStreamID)
		{
			bool becameEmpty;

			lock (_registrationLock)
			{
				if (!_registeredStreams.TryRemove(histStreamID, out _))
					return;

				becameEmpty = IsEmpty;
				if (becameEmpty)
					_removed = true;
			}

			if (becameEmpty)
				BecameEmpty?.Invoke(this, EventArgs.Empty);
		}

		public virtual async Task<int> SendHistStreamDescriptionAsync(long histStreamId, byte[] payload)
		{
			return await Client.SendStreamDescriptionAsync(histStreamId, payload);
		}

		public virtual async Task<int> SendDeviceDescriptionAsync(long histStreamId, byte[] payload)
		{
			return await Client.SendDeviceDescriptionAsync(histStreamId, payload);

		}
		public virtual async Task<int> SendStreamSymbolInfoAsync(long histStreamId, byte[] payload)
		{
			return await Client.SendStreamSymbolInfoAsync(histStreamId, payload);
		}

		private void Client_ConnectionClosed(object sender, EventArgs e)
		{
			ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Client slot {SlotId} ({Count} stream(s)) lost connection. Starting shared reconnect loop... {ASP_Logging.GetThreadPoolStatus()}");
			// The loop is started before the streams are notified, so IsReconnecting is already
			// true while OnConnectionLost runs (unless the slot is disposed).
			StartReconnectLoop();
			foreach (HistStreamInfo info in _registeredStreams.Values)
			{
				info.OnConnectionLost();
			}
		}

		private void Client_ConnectionEstablished(object sender, EventArgs e)
		{
			ASP_Logging.LogServerDebug($"Provide HistoricalStreams: Client slot {SlotId} connected.");
		}

		private static TaskCompletionSource CreateCompletedSignal()
		{
			// Continuations run asynchronously, so awaiters of ReconnectCompletionTask do not
			// execute inline on the loop's finally block or on Dispose.
			var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			signal.SetResult();
			return signal;
		}

		private void StartReconnectLoop()
		{
			CancellationToken token;
			TaskCompletionSource completion;

			lock (_reconnectStateLock)
			{
				// Checked and set under the lock, so concurrent ConnectionClosed and Connect
				// failures start only one loop; each new loop replaces the completion signal and
				// clears the success flag.
				if (_disposed || _reconnecting == 1)
					return;

				completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
				_reconnectCompletion = completion;
				_reconnectSucceeded = false;
				Volatile.Write(ref _reconnecting, 1);
				token = _lifeCts.Token;
			}

			_ = Task.Run(async () =>
			{
				bool success = false;
				int attempt = 0;
				try
				{
					while (!_disposed && !token.IsCancellationRequested)
					{
						attempt++;
						// Each attempt, including the first, waits first; cancellation during the
						// delay throws and is handled below as normal shutdown.
						await Task.Delay(GetReconnectDelayMs(attempt), token);

						if (_disposed || token.IsCancellationRequested)
							break;

						// The connection may already be back without this loop's help, and that
						// counts as success without calling ReConnectAsync.
						if (Client.Connected)
						{
							success = true;
							break;
						}

						try
						{
							await Client.Communication.ReConnectAsync(token);
						}
						catch (OperationCanceledException)
						{
							// Rethrown so cancellation ends the loop through the outer handler
							// instead of being logged and retried as a failed attempt.
							throw;
						}
						catch (Exception e)
						{
							ASP_Logging.LogServerDebug($"Provide HistoricalStreams: Client slot {SlotId} reconnect attempt {attempt} threw: {e.Message}");
							continue;
						}

						if (Client.Connected)
						{
							success = true;
							break;
						}

						ASP_Logging.LogServerDebug($"Provide HistoricalStreams: Client slot {SlotId} reconnect attempt {attempt} failed.");

						if (attempt == MaxReconnectAttempts)
						{
							ASP_Logging.LogServerWarning($"Provide HistoricalStreams: Client slot {SlotId}: {attempt} reconnect attempts failed. Keeping {Count} stream(s) alive and retrying every {MaxReconnectDelayMs} ms.");
						}
					}
				}
				catch (OperationCanceledException)
				{
					// Normal shutdown path.
				}
				catch (Exception e)
				{
					ASP_Logging.LogServerError($"Provide HistoricalStreams: Client slot {SlotId} reconnect loop aborted unexpectedly: {e.Message}");
				}
				finally
				{
					// Cleared under the same lock StartReconnectLoop uses, so a later
					// ConnectionClosed can start a fresh loop. The signal completes afterwards, so
					// waiters see the final success value.
					lock (_reconnectStateLock)
					{
						_reconnectSucceeded = success;
						Volatile.Write(ref _reconnecting, 0);
					}

					completion.TrySetResult();

					if (success)
					{
						ASP_Logging.LogServerDebug($"Provide HistoricalStreams: Client slot {SlotId} reconnected after {attempt} attempt(s).");
					}
				}
			}, token);
		}

		private static int GetReconnectDelayMs(int attempt)
		{
			// The base halves, then doubles per attempt, capped at 30000: attempt 1 gives 500, 2
			// gives 1000, 5 gives 8000, and 7 gives 32000, which is capped to 30000. Limiting the
			// exponent to attempt 10 keeps the power bounded.
			int delayMs = (int)Math.Min(ReconnectBaseDelayMs * Math.Pow(2, Math.Min(attempt, 10) - 1) / 4.0, MaxReconnectDelayMs);
			// Jitter picks from half the delay up to the full delay, e.g. 500 gives 250..500 and
			// 30000 gives 15000..30000, never below 250.
			return Math.Max(ReconnectMinDelayMs, delayMs / 2 + Random.Shared.Next((delayMs / 2) + 1));
		}

		public void Dispose()
		{
			TaskCompletionSource completion;
			lock (_reconnectStateLock)
			{
				if (_disposed)
					return;

				_disposed = true;
				// Because StartReconnectLoop checks _disposed under this lock, no newer signal can
				// replace the one captured here.
				completion = _reconnectCompletion;
			}

			// Cancels the loop's delay and ReConnectAsync through the shared token.
			_lifeCts.Cancel();
			if (this.Client != null)
			{
				this.Client.Communication.ConnectionClosed -= Client_ConnectionClosed;
				this.Client.Communication.ConnectionEstablished -= Client_ConnectionEstablished;
				this.Client.Dispose();
			}
			// Completes the captured signal directly, so waiters are released even if the loop has
			// not yet reached its finally block.
			completion.TrySetResult();
		}
	}
}
