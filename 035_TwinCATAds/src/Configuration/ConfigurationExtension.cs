/*
 * Writes every key/value pair of a configuration to a logger at a chosen level, one line per entry
 * after a header line, and does nothing when the logger is null or that level is disabled.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TwinCAT.Ads.Configuration
{
    public static class ConfigurationExtension
    {
        public static void Dump(this IConfiguration configuration, ILogger logger, LogLevel level = LogLevel.Debug, string parentKey = "")
        {
            if (CanLog(logger, level))
            {
                logger.Log(level, "Configuration Dump:");

                foreach (var kvp in configuration.AsEnumerable())
                {
                    // parentKey only prefixes the already full paths from AsEnumerable, so key
                    // AmsRouter:Name with parentKey Root logs as Root:AmsRouter:Name.
                    var path = string.IsNullOrEmpty(parentKey) ? kvp.Key : $"{parentKey}:{kvp.Key}";

                    logger.Log(level, $"{path}: {kvp.Value}");
                }
            }
        }

        static bool CanLog(ILogger logger, LogLevel level)
        {
            if (logger == null)
            {
                return false;
            }
            return logger.IsEnabled(level);
        }
    }
}
