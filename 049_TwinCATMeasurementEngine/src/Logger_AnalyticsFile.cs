/*
 * Logger backed by a MOC_Logger_AnalyticsFile built from this same config object, so FilePath
 * reads and writes a value that the MOC also reads when it builds its payload. Without a name, the
 * logger is named "Logger_IotFile_" plus the file path.
 */
using System;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class Logger_AnalyticsFile : Logger_Base<MOC_Logger_AnalyticsFile>, ILogger_AnalyticsFile
    {
        internal Logger_AnalyticsFile(Environment env, LoggerConfig_AnalyticsFile config) : base(env, config)
        {
            if (string.IsNullOrEmpty(Name))
            {
                Name = "Logger_IotFile_" + config.FilePath;
            }
        }

        public LoggerConfig_AnalyticsFile Config => base.Config as LoggerConfig_AnalyticsFile;

        public string FilePath
        {
            get => Config.FilePath; set => Config.FilePath = value;
        }

        private protected override MOC_Logger_AnalyticsFile CreateMOC()
        {
            return new MOC_Logger_AnalyticsFile(Config);
        }

        private protected override void RefreshSymbols(Environment env)
        {
            MOC.RefreshSymbols(env, Config.Symbols);
        }
    }
}
