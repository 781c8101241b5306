/*
 * Builds and creates an ADS logger on the runtime from a LoggerConfig_ADS; the title is
 * "AdsLogger_" plus the address text. BuildCreationPayload copies the config's fields into an
 * AdsLogger payload, copying the symbols into a fresh collection and tagging them with target
 * names. Instanciate sends the base's CreationPayload with the config's task id and the title.
 * RefreshSymbols swaps the config's symbol list and asks the base to update the configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class MOC_Logger_ADS : MeasurementObjectContent<Server.Client.AdsLogger>
    {
        internal LoggerConfig_ADS Config { get; private set; }

        internal MOC_Logger_ADS(LoggerConfig_ADS config) : base(0u)
        {
            Config = config;
            Title = "AdsLogger_" + config.Addr.ToString();
        }

        internal void RefreshSymbols(Environment env, List<Symbol> symbols)
        {
            Config.Symbols = symbols;
            UpdateConfig(env);
        }

        private protected override Server.Client.AdsLogger BuildCreationPayload(Environment env)
        {
            // A null symbol list in the config yields an empty collection rather than a null one.
            var symbols = new PayloadCollection<Symbol>();

            if (Config.Symbols != null)
            {
                foreach (Symbol symbol in Config.Symbols)
                {
                    symbols.Add(symbol);
                }
            }

            // Names are attached only when the counts match exactly: 3 symbols with 3 names give
            // symbol i the name at position i, while 3 symbols with 2 names attach none.
            if (Config.TargetVariableNames.Count == symbols.Count)
            {
                for (int i = 0; i < symbols.Count; i++)
                {
                    // The Symbol objects are the config's own, so an entry left by an earlier
                    // build is replaced, not repeated.
                    symbols[i].Properties.RemoveAll(p => p.Name == "TargetSymbolName");
                    symbols[i].Properties.Add(new Property("TargetSymbolName", Config.TargetVariableNames.ElementAt(i)));
                }
            }

            return new Server.Client.AdsLogger()
            {
                Addr = Config.Addr,
                AdsFlags = Config.AdsFlags,
                ExternalTimeType = Config.ExternalTimeType,
                Flags = Config.Flags,
                MaxPendingCycles = Config.MaxPendingCycles,
                Properties = Config.Properties,
                PubDeviceDescName = Config.PubDeviceDescName,
                PubStreamDescName = Config.PubStreamDescName,
                PubSymbolsName = Config.PubSymbolsName,
                StatusInterval = Config.StatusInterval,
                Symbols = symbols,
                Timeout = Config.Timeout,
                Type = Config.Type
            };
        }

        /// <summary>
        /// initialState is not used here; the indication is given only the task id and the title.
        /// </summary>
        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            var lgi = new CreateAdsLoggerIndication(CreationPayload)
            {
                TaskId = Config.TaskId,
                Name = Title
            };

            return env.RuntimeClient.CreateAdsLogger(lgi);
        }
    }
}
