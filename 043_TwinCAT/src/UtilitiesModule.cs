using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TwinCAT.Core;
using TwinCAT.Tracing;

namespace TwinCAT.Utilities
{
    /// <summary>
    /// Trace sources of the utilities library (plug-in services, sessions, routes), set up like the
    /// other modules from the NetApi logging configuration.
    /// </summary>
    public static class UtilitiesModule
    {
        public static TcTraceSource2 Trace;
        public static TcTraceSource2 TraceCommunication;

        public static LogLevel LogLevelUtilities = LogLevel.None;
        public static LogLevel LogLevelCommunication = LogLevel.None;

        /// <summary>Folder of this library, where the session providers are composed from.</summary>
        public static string DllDirectoryPath => System.IO.Path.GetDirectoryName(typeof(UtilitiesModule).Assembly.Location);

        static UtilitiesModule()
        {
            IConfiguration? configuration = CoreModule.Configuration;
            if (configuration != null)
            {
                var logging = configuration.GetSection("Logging");
                LogLevelUtilities = logging.GetValue<LogLevel>("LogLevel:NetApi:Utilities", CoreModule.LogLevelNetApi);
                LogLevelCommunication = logging.GetValue<LogLevel>("LogLevel:NetApi:Communication", CoreModule.LogLevelNetApi);
            }
            Trace = new TcTraceSource2("UtilitiesTraceSource", TraceSourceIds.NetApiUtilities, LogLevelUtilities, CoreModule.LoggerFactory);
            TraceCommunication = new TcTraceSource2("CommunicationTraceSource", TraceSourceIds.NetApiCommunication, LogLevelCommunication, CoreModule.LoggerFactory);
        }
    }
}
