using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TwinCAT.Core;
using TwinCAT.Tracing;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// Provides the visible surface‑area and trace‑source for this module.
    /// </summary>
    public static class SystemServiceModule
    {
        /// <summary>
        /// Emits tracing messages from tasks and other open threads in this module.
        /// </summary>
        public static TcTraceSource2 Trace;

        public static LogLevel LogLevelSystemService = LogLevel.None;

        /// <summary>
        /// Runs once on first use of the module, so the configured log level is read only at that
        /// time.
        /// </summary>
        static SystemServiceModule()
        {

            IConfiguration? configuration = TwinCAT.Core.CoreModule.Configuration;
            if (configuration != null)
            {

                // Reads "Logging:LogLevel:NetApi:SystemService" and falls back to the core NetApi
                // level when the key is missing.
                LogLevelSystemService = configuration.GetSection("Logging").GetValue<LogLevel>("LogLevel:NetApi:SystemService", TwinCAT.Core.CoreModule.LogLevelNetApi);
            }
            // Trace is created even without configuration, then with LogLevel.None unless set
            // otherwise.
            Trace = new TcTraceSource2("SystemServiceTraceSource", TraceSourceIds.NetApiSystemService, LogLevelSystemService, TwinCAT.Core.CoreModule.LoggerFactory);
            Trace.TraceApplicationStart();
        }
    }
}
