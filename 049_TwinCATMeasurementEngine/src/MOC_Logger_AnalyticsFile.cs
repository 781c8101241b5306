/*
 * Builds and creates an analytics file logger on the runtime from a LoggerConfig_AnalyticsFile;
 * the title is "IotFileLogger_" plus the file path, fixed when the object is built.
 * BuildCreationPayload maps the config and ParentId into an AnalyticsFileLogger payload.
 * Instanciate sends the base's CreationPayload with the task id, the title and the converted
 * initial state. RefreshSymbols replaces the config's symbols and asks the base to update the
 * configuration.
 */
using System;
using System.Collections.Generic;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class MOC_Logger_AnalyticsFile : MeasurementObjectContent<Server.Client.AnalyticsFileLogger>
    {
        internal LoggerConfig_AnalyticsFile Config { get; private set; }
        /// <summary>
        /// Stays 0 unless set; Logger_DataPool_AnalyticsFile sets it to its parent's Id, and it is
        /// sent as ParentDatapoolOid.
        /// </summary>
        internal uint ParentId { get; set; }

        internal MOC_Logger_AnalyticsFile(LoggerConfig_AnalyticsFile config) : base(0u)
        {
            Config = config;
            Title = "IotFileLogger_" + Config.FilePath;
        }

        internal void RefreshSymbols(Environment env, List<Symbol> symbols)
        {
            Config.Symbols = symbols;
            UpdateConfig(env);
        }

        private protected override Server.Client.AnalyticsFileLogger BuildCreationPayload(Environment env)
        {
            var symbols = new PayloadCollection<Symbol>();
            // A null symbol list yields an empty collection.
            if (Config.Symbols != null)
            {
                foreach (Symbol symbol in Config.Symbols)
                {
                    symbols.Add(symbol);
                }
            }

            // FormatVersion must be non-null here; its major and minor parts are cast to byte and
            // given build 0, so the constructor's default 1.1 is sent as 1.1.0.
            return new Server.Client.AnalyticsFileLogger()
            {
                Level = Config.Level,
                BlockSize = Config.BlockSize,
                BuffersPerFile = Config.BuffersPerFile,
                SamplesPerBuffer = Config.SamplesPerBuffer,
                CompressionWidth = Config.CompressionWidth,
                FilePath = Config.FilePath,
                ParentDatapoolOid = ParentId,
                Flags = Config.Flags,
                Timeout = Config.Timeout,
                Type = Config.Type,
                Symbols = symbols,
                Properties = Config.Properties,
                AlyFileFlags = Config.IotFileFlags,
                ExternalTimeType = Config.ExternalTimeType,
                FilesInRingBuffer = Config.FilesInRingBuffer,
                FormatVersion = new AdsVersion((byte)(Config.FormatVersion.Major), (byte)(Config.FormatVersion.Minor), 0),
            };
        }

        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            var lgi = new CreateAnalyticsFileLoggerIndication(CreationPayload)
            {
                TaskId = Config.TaskId,
                Name = Title,
                ObjectState = ObjectStateConverter.ToClientState(initialState)
            };

            return env.RuntimeClient.CreateAnalyticsFileLogger(lgi);
        }
    }
}
