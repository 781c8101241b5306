/*
 * Holds the minimum log level and event id filter used by the console logger. Its factories read
 * the default level from an environment variable or from configuration, and fall back to
 * Information with no event filter.
 */
namespace TwinCAT.Ads.Logging
{
    using System;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Logging;

    public class AdsLoggerConfiguration
    {
        public AdsLoggerConfiguration()
        {
        }

        public AdsLoggerConfiguration(int eventId, LogLevel level)
        {
            this.EventId = eventId;
            LogLevel = level;
        }

        public LogLevel LogLevel { get; set; } = LogLevel.Information;

        /// <summary>
        /// Zero, the default, means that no event filter is applied.
        /// </summary>
        public int EventId { get; set; }

        public static AdsLoggerConfiguration CreateDefault()
        {
            return new AdsLoggerConfiguration(0, LogLevel.Information);
        }

        public static AdsLoggerConfiguration CreateFromEnvironment()
        {
            // Double underscores are the environment form of the Logging:LogLevel:Default key read
            // below. Parsing ignores case and also accepts numeric text, so warning and 3 both
            // give Warning, while unset or unknown text falls back to the default.
            var strLevel = Environment.GetEnvironmentVariable("Logging__LogLevel__Default");
            if (Enum.TryParse<LogLevel>(strLevel, true, out var level))
            {
                return new AdsLoggerConfiguration(0, level);
            }

            return CreateDefault();
        }

        public static AdsLoggerConfiguration CreateFromConfiguration(IConfiguration configuration)
        {
            var strLevel = configuration["Logging:LogLevel:Default"];
            if (Enum.TryParse<LogLevel>(strLevel, true, out var level))
            {
                return new AdsLoggerConfiguration(0, level);
            }

            return CreateDefault();
        }
    }
}
