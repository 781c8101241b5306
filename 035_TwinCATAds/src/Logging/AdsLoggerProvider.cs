/*
 * Creates console loggers for the logging framework, giving each logger its category name and the
 * same configuration callback, so one configuration source governs all of them; Dispose has
 * nothing to release.
 */
namespace TwinCAT.Ads.Logging
{
    using System;

    using Microsoft.Extensions.Logging;

    public class AdsLoggerProvider : ILoggerProvider
    {
        private readonly Func<AdsLoggerConfiguration> _getCurrentConfig;

        public AdsLoggerProvider(Func<AdsLoggerConfiguration> getCurrentConfig)
        {
            this._getCurrentConfig = getCurrentConfig;
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new AdsConsoleLogger(categoryName, this._getCurrentConfig);
        }

        public void Dispose()
        {
        }
    }
}
