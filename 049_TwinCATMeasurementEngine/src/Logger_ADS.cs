/*
 * Logger backed by a MOC_Logger_ADS: CreateMOC builds it from Config, and RefreshSymbols passes
 * Config.Symbols to it. Without a name, the logger is named "Logger_Ads_" plus config.ToString().
 */
using System;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class Logger_ADS : Logger_Base<MOC_Logger_ADS>, ILogger_ADS
    {
        public Logger_ADS(Environment env, LoggerConfig_Base config) : base(env, config)
        {
            if (string.IsNullOrEmpty(Name))
            {
                Name = $"Logger_Ads_{config.ToString()}";
            }
        }

        /// <summary>
        /// Yields null when the base config is not a LoggerConfig_ADS.
        /// </summary>
        public LoggerConfig_ADS Config => base.Config as LoggerConfig_ADS;

        private protected override MOC_Logger_ADS CreateMOC()
        {
            return new MOC_Logger_ADS(Config);
        }

        private protected override void RefreshSymbols(Environment env)
        {
            MOC.RefreshSymbols(env, Config.Symbols);
        }
    }
}
