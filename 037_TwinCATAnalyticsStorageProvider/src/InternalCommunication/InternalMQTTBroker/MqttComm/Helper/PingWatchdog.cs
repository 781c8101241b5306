/*
 * Watches for missing pings. A stopwatch measures the time since the last Reset, and a background
 * loop compares it to a timeout every five seconds. When the elapsed time exceeds the timeout, the
 * loop raises TimedOut once and ends. Start launches the loop, Reset is called whenever a ping
 * arrives, and Pause and Resume freeze and continue the clock. Stop cancels the loop, so a new
 * Start is needed after a stop or a timeout.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Helper
{
    internal sealed class PingWatchdog : IDisposable
    {
        /// <summary>
        /// Detection can lag by up to one interval. For example, with a 10000 ms timeout and a
        /// Reset at 0 s, the check at 10 s sees 10000, which is not greater, and the event fires at
        /// the 15 s check.
        /// </summary>
        private const int CheckIntervalMs = 5000;

        /// <summary>
        /// Read on every check, so a changed timeout takes effect without restarting.
        /// </summary>
        private readonly Func<long> _timeoutMsProvider;
        private CancellationTokenSource _cts;
        private Task _monitorTask;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private readonly object _lock = new object();

        public PingWatchdog(Func<long> timeoutMsProvider)
        {
            _timeoutMsProvider = timeoutMsProvider ?? throw new ArgumentNullException(nameof(timeoutMsProvider));
        }

        public event EventHandler TimedOut;

        public void Start()
        {
            lock (_lock)
            {
                _stopwatch.Restart();
                // A new loop is started only if none is running or the last one was cancelled. A
                // repeated Start while running just restarts the clock.
                if (_monitorTask == null || _monitorTask.IsCompleted || _cts == null || _cts.IsCancellationRequested)
                {
                    _cts?.Dispose();
                    _cts = new CancellationTokenSource();
                    var token = _cts.Token;
                    _monitorTask = Task.Run(() => MonitorAsync(token));
                }
            }
        }

        /// <summary>
        /// Restarts the clock from zero without taking the lock; the running loop picks it up at
        /// its next check.
        /// </summary>
        public void Reset()
        {
            _stopwatch.Restart();
        }

        /// <summary>
        /// While stopped, the elapsed time does not grow, so the loop keeps polling but cannot time
        /// out.
        /// </summary>
        public void Pause()
        {
            _stopwatch.Stop();
        }

        public void Resume()
        {
            _stopwatch.Start();
        }

        public void Stop()
        {
            lock (_lock)
            {
                try
                {
                    // Cancelling a source already disposed throws ObjectDisposedException, which
                    // is ignored so Stop can be called again.
                    _cts?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
                _stopwatch.Stop();
            }
        }

        private async Task MonitorAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (_stopwatch.ElapsedMilliseconds > _timeoutMsProvider())
                    {
                        // Raised on the thread-pool thread running the loop; the break then ends
                        // monitoring for good.
                        TimedOut?.Invoke(this, EventArgs.Empty);
                        break;
                    }

                    // Cancellation ends this delay with an OperationCanceledException, which the
                    // catch below treats as a normal end.
                    await Task.Delay(CheckIntervalMs, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Gewolltes Beenden
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageDebug("Error on Ping Timeout monitoring: " + ex.Message);
            }
        }

        /// <summary>
        /// Cancels first, then disposes the token source; a later Start would create a new one.
        /// </summary>
        public void Dispose()
        {
            Stop();
            lock (_lock)
            {
                _cts?.Dispose();
                _cts = null;
            }
        }
    }
}
