/*
 * Buffers log messages from registered server clients in one queue per severity and passes them to
 * an external log handler once that severity has been quiet for 500 ms. Add restarts the
 * severity's one-shot timer each time, so a burst of messages is flushed together after no new
 * message arrives for the interval. On flush, fragments marked with a leading or trailing "..."
 * are joined into whole lines before each is raised. The external handler is held weakly, so
 * output stops once it has been collected.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Timers;
using Timer = System.Timers.Timer;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Serializer;

namespace TwinCAT.Measurement.Engine
{
    internal class LogHandler : IDisposable
    {
        /// <summary>
        /// Marker for split messages: a trailing one means the text continues in the next message,
        /// and a leading one is stripped.
        /// </summary>
        private const string FileLogNoConcatSuffix = "...";

        private readonly WeakReference<ILogHandler> _LogHandler;
        /// <summary>
        /// Each queue is locked on itself because Add and the timer callbacks, which run on pool
        /// threads, touch it at the same time.
        /// </summary>
        private Dictionary<SeverityType, Queue<String>> _LogQueue;
        private Dictionary<SeverityType, Timer> _LogTimer;

        protected bool _disposed;

        public LogHandler(ILogHandler loghandler)
        {
            _LogHandler = new WeakReference<ILogHandler>(loghandler);

            _LogQueue = new Dictionary<SeverityType, Queue<string>>() {
                { SeverityType.Subtle, new Queue<string>() },
                { SeverityType.Info, new Queue<string>() },
                { SeverityType.Error, new Queue<string>() },
                { SeverityType.Not_in_use, new Queue<string>() }
            };

            _LogTimer = new Dictionary<SeverityType, Timer>() {
                { SeverityType.Subtle, new Timer(500) },
                { SeverityType.Info, new Timer(500) },
                { SeverityType.Error, new Timer(500) },
                { SeverityType.Not_in_use, new Timer(500) }
            };
            foreach (Timer tim in _LogTimer.Values)
            {
                tim.Elapsed += OnTimedEvent;
                // AutoReset false makes each timer fire once per Start, which Add relies on to
                // delay flushing until messages stop.
                tim.AutoReset = false;
            }
        }

        public void Add(string message, SeverityType severity)
        {
            // Stop then Start restarts the 500 ms interval; a severity outside the four keys
            // throws KeyNotFoundException.
            _LogTimer[severity].Stop();
            lock (_LogQueue[severity])
            {
                _LogQueue[severity].Enqueue(message);
            }
            _LogTimer[severity].Start();
        }

        /// <summary>
        /// Lazy iterator that the caller materializes while holding the queue's lock; e.g.
        /// "abc...", "...def", "x" yields "abcdef" and "x".
        /// </summary>
        private IEnumerable<string> ConcatLog(Queue<string> queue)
        {
            StringBuilder sb = new();
            while (queue.Count > 0)
            {
                var str = queue.Dequeue();
                if (str.StartsWith(FileLogNoConcatSuffix))
                {
                    str = str[FileLogNoConcatSuffix.Length..];
                }

                if (str.EndsWith(FileLogNoConcatSuffix))
                {
                    // Three is the marker's length; the text is held until a piece without the
                    // trailing marker ends the line.
                    sb.Append(str, 0, str.Length - 3);
                }
                else if (sb.Length == 0)
                {
                    yield return str;
                }
                else
                {
                    sb.Append(str);
                    yield return sb.ToString();
                    sb.Clear();
                }
            }
            // A trailing fragment with no continuation is still emitted at the end.
            if (sb.Length != 0)
            {
                yield return sb.ToString();
            }
        }

        private void RaiseLog(string message, SeverityType severity)
        {
            if (_LogHandler.TryGetTarget(out var logHandler))
            {
                logHandler.OnLog(new LogEventArgs(message, severity));
            }
        }
        private void OnTimedEvent(object? source, ElapsedEventArgs e)
        {
            var timer = source as Timer;
            if (timer != null)
            {
                var severety = GetSeverityTypeOf(timer);
                var queue = _LogQueue[severety];
                List<string> messages;
                lock (queue)
                {
                    // Messages are collected inside the lock and raised outside it, so a slow
                    // handler does not block Add.
                    messages = new List<string>(ConcatLog(queue));
                }
                if (messages.Count > 0)
                {
                    foreach (var message in messages)
                    {
                        RaiseLog(message, severety);
                    }
                }
            }
        }

        private SeverityType GetSeverityTypeOf(Timer timer)
        {
            foreach (var item in _LogTimer)
            {
                // Reverse lookup by reference; an unknown timer falls back to Subtle.
                if (item.Value.Equals(timer))
                {
                    return item.Key;
                }
            }
            return SeverityType.Subtle;
        }

        public void RegisterClient(BaseClient client)
        {
            // The same client must be passed to UnregisterClient to stop forwarding.
            client.LogEvent += Client_LogEvent;
        }

        public void UnregisterClient(BaseClient client)
        {
            client.LogEvent -= Client_LogEvent;
        }

        private void Client_LogEvent(object? sender, LogEventArgs e)
        {
            Add(e.Message, e.Type);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // Timers are detached and disposed only on explicit Dispose; messages still queued are
            // not flushed.
            if (disposing)
            {
                foreach (var item in _LogTimer.Values)
                {
                    item.Elapsed -= OnTimedEvent;
                    item.Dispose();
                }
            }

            _disposed = true;
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~LogHandler()
        {
            Dispose(false);
        }
    }
}
