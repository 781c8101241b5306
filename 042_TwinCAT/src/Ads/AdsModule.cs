using System;
using System.Diagnostics;
using System.IO;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Module wide settings of the ADS library: the application folder and the trace sources.
    /// </summary>
    public static class AdsModule
    {
        /// <summary>The folder of the running application.</summary>
        public static string ApplicationPath => AppContext.BaseDirectory ?? Path.GetDirectoryName(Environment.ProcessPath) ?? Environment.CurrentDirectory;

        /// <summary>Trace source of the ADS client methods.</summary>
        public static TraceSource Trace { get; } = new TraceSource("TwinCAT.Ads");

        /// <summary>Trace source of the ADS sessions.</summary>
        public static TraceSource TraceSession { get; } = new TraceSource("TwinCAT.Ads.Session");
    }
}
