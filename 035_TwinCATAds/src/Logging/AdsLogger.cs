/*
 * Keeps the older logger type name as an obsolete subclass that only forwards its arguments to
 * AdsConsoleLogger.
 */
namespace TwinCAT.Ads.Logging
{
    using Microsoft.Extensions.Logging;
    using System;

    [Obsolete("Use TwinCAT.Ads.Logging.AdsConsoleLogger instead!")]
    public class AdsLogger(string name, Func<AdsLoggerConfiguration> getCurrentConfig)
          : AdsConsoleLogger(name, getCurrentConfig)
    {
    }
}
