/*
 * Writes log entries to the console, filtered by the minimum level and event id of an
 * AdsLoggerConfiguration. The configuration is fetched through a callback on every call, so a
 * changed configuration takes effect without creating new loggers. Each line carries a local
 * timestamp with milliseconds, the thread id, the level, the category name and the formatted
 * message.
 */
namespace TwinCAT.Ads.Logging
{
    using System;
    using System.Threading;

    using Microsoft.Extensions.Logging;

    public class AdsConsoleLogger : ILogger
    {
        private readonly string _name;
        private readonly Func<AdsLoggerConfiguration> _getCurrentConfig;

        public AdsConsoleLogger(string name, Func<AdsLoggerConfiguration> getCurrentConfig)
        {
            this._name = name;
            this._getCurrentConfig = getCurrentConfig;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // Enabled when the level is at or above the configured minimum. With Information
            // configured, Debug is dropped and Warning passes.
            return this._getCurrentConfig().
                LogLevel <= logLevel;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!this.IsEnabled(logLevel))
            {
                return;
            }

            AdsLoggerConfiguration config = this._getCurrentConfig();
            // An EventId of 0 passes every event; any other value passes only events with that id,
            // so with EventId 5 an event with id 0 is dropped.
            if (config.EventId == 0 || config.EventId == eventId.Id)
            {
                string timestamp = DateTime.Now.ToString(@"yyyy-MM-dd HH:mm:ss.fff");
                int threadId = Thread.CurrentThread.ManagedThreadId;
                if (exception != null)
                {
                    // Appends the exception message after the formatted text.
                    Console.WriteLine($"[{timestamp}] [Thread:{threadId}] {logLevel}: {this._name} {formatter(state, exception)} ({exception?.Message})");
                }
                else
                {
                    Console.WriteLine($"[{timestamp}] [Thread:{threadId}] {logLevel}: {this._name} {formatter(state, exception)}");
                }
            }
        }
    }
}
