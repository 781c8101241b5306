namespace TwinCAT.Core
{
    using System;
    using System.Linq;
    using System.Diagnostics;
    using System.Reflection;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Logging;
    using TwinCAT.Tracing;

    /// <summary>
    /// Represents the AdsCore module. This module is used to initialize all 
    /// singletons and thereby the whole object system.
    /// </summary>
    public static class CoreModule
    {
        /// <summary>
        /// Public mutable fields, set once by the static constructor and used by the method trace
        /// classes.
        /// </summary>
        public static TcTraceSource2    Trace;
        public static TcTraceSource2    TraceCommand;
        public static TcTraceSource2    TracePlugIn;

        /// <summary>Configuration object holding the logging levels</summary>
        static IConfiguration       s_configuration;

        /// <summary>
        /// Stays null unless NetApi logging is on or a caller sets it.
        /// </summary>
        static ILoggerFactory       s_loggerFactory = null;

        /// <summary>Default logging level if no configuration has been found</summary>
        public static LogLevel    LogLevelDefault = LogLevel.None;
        /// <summary>Default logging level, applies to all TcNetApi components, if no individual component logging level has been defined</summary>
        public static LogLevel    LogLevelNetApi  = LogLevel.None;
        /// <summary>
        /// Component levels fall back to LogLevelNetApi, which in turn falls back to
        /// LogLevelDefault.
        /// </summary>
        public static LogLevel    LogLevelCore    = LogLevel.None;
        public static LogLevel    LogLevelCommand = LogLevel.None;
        public static LogLevel    LogLevelPlugIn  = LogLevel.None;

        /// <summary>Configuration interface from NetApi logging config</summary>
        public static IConfiguration Configuration
        {
            set
            {
                s_configuration = value;
            }
            get
            {
                return s_configuration;
            }
        }

        /// <summary>Logging interface, used for all NetApi components</summary>
        public static ILoggerFactory LoggerFactory
        {
            set
            {
                s_loggerFactory = value;
            }
            get
            {
                return s_loggerFactory;
            }
        }

        public static string DllDirectoryPath
        {
            get
            {
                return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>
        /// Initializes all singletons in their correct order.
        /// </summary>
        static CoreModule()
        {
            // Runs once, on first access to CoreModule, so environment variables set later are not
            // read.
            Configuration = new ConfigurationBuilder().AddEnvironmentVariables().Build();

            // Load the logging configuration
            if (Configuration != null)
            {
                var loggingSection = Configuration.GetSection("Logging");
                // Environment variable keys use "__" for ':', e.g.
                // Logging__LogLevel__NetApi__Core=Debug.
                LogLevelDefault = loggingSection.GetValue("LogLevel:Default", LogLevel.None);
                // Each level falls back to the one above it, so setting only Default covers every
                // component.
                LogLevelNetApi  = loggingSection.GetValue("LogLevel:NetApi",  LogLevelDefault);
                LogLevelCore    = loggingSection.GetValue("LogLevel:NetApi:Core",    LogLevelNetApi);
                LogLevelCommand = loggingSection.GetValue("LogLevel:NetApi:Command", LogLevelNetApi);
                LogLevelPlugIn  = loggingSection.GetValue("LogLevel:NetApi:PlugIn",  LogLevelNetApi);
            }

            // Create a logger instance, which logs into the Console
            if (LogLevelNetApi != LogLevel.None)
            {
                // Only LogLevelNetApi decides whether a factory is made; a Core level set alone
                // still gets a null factory.
                LoggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder =>
                {
                    builder.AddConsole();                       // write into Console
                    // This global minimum filters out any more detailed component level.
                    builder.SetMinimumLevel(LogLevelNetApi);    // set global filter of this logger
                });
            }

            // The sources are built after the factory so they pick it up; LoggerFactory may be
            // null here.
            Trace           = new TcTraceSource2("CoreTraceSource",     TraceSourceIds.Core,    LogLevelCore,    LoggerFactory, false, false);
            TraceCommand    = new TcTraceSource2("CommandTraceSource",  TraceSourceIds.Command, LogLevelCommand, LoggerFactory, false, false);
            TracePlugIn     = new TcTraceSource2("PlugInTraceSource",   TraceSourceIds.PlugIns, LogLevelPlugIn,  LoggerFactory, false, false);
        }
    }
}
