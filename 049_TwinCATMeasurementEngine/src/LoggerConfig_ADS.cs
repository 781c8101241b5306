using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Configuration object for <see cref="Logger_ADS"/> <see cref="Module"/> objects.
    /// </summary>
    public class LoggerConfig_ADS : LoggerConfig_Base
    {
        /// <summary>
        /// Contructor of <see cref="LoggerConfig_ADS"/> object.
        /// </summary>
        /// <param name="loggerName">Ascii based name of the <see cref="Logger_Base{T}"/></param>
        /// <param name="taskId">TaskId of the <see cref="Logger_Base{T}"/></param>
        /// <param name="flags">see <see cref="LoggerFlags"/></param>
        /// <param name="timeout">The timeout for connection establishment in milliseconds</param>
        /// <param name="type">0 = Continous. 1 = Online Change.</param>
        /// <param name="symbols">Symbols that are configured at the <see cref="Logger_Base{T}"/></param>
        /// <param name="properties">Properties that are configured at the <see cref="Logger_Base{T}"/></param>
        /// <param name="loggerNumber">Index of the logger</param>
        public LoggerConfig_ADS(string loggerName, uint taskId, uint flags, uint timeout, uint type, IEnumerable<Symbol> symbols, PayloadCollection<Property> properties, int loggerNumber = 0)
           : base(loggerName, taskId, flags, timeout, type, symbols, properties, loggerNumber)
        {
            // Starts empty so that the payload builder can read its Count without a null check.
            TargetVariableNames = new List<string>();
        }

        /// <summary>
        /// see <see cref="AmsPortBasedFilter"/> and <see cref="PublisherFilter"/>
        /// </summary>
        public uint AdsFlags { get; set; }
        /// <summary>
        /// see <see cref="Client.AdsAmsAddr"/>
        /// </summary>
        public AdsAmsAddr Addr { get; set; }
        /// <summary>
        /// see <see cref="PubSymbolsName"/>
        /// </summary>
        public string PubSymbolsName { get; set; }
        /// <summary>
        /// see <see cref="PubStreamDescName"/>
        /// </summary>
        public string PubStreamDescName { get; set; }
        /// <summary>
        /// see <see cref="PubDeviceDescName"/>
        /// </summary>
        public string PubDeviceDescName { get; set; }
        /// <summary>
        /// see <see cref="ExternalTime"/>
        /// </summary>
        public uint ExternalTimeType { get; set; }
        /// <summary>
        /// Interval in ms for the status commands at the subscriber.
        /// In case of 0 no status commands are sent at all.
        /// In case of &lt; 0 there is no automatic retry.
        /// In case of &gt; 0 the subscriber establishment will try again for ever with the given interval.
        /// </summary>
        public uint StatusInterval { get; set; }
        /// <summary>
        /// see <see cref="FlowControl.maxPendingCycles"/>
        /// </summary>
        public uint MaxPendingCycles { get; set; }
        /// <summary>
        /// TargetVariableNames
        /// </summary>
        public List<string> TargetVariableNames { get; set; }

        /// <summary>
        /// IsConfigEqual
        /// </summary>
        protected override bool _EqualTarget(LoggerConfig_Base config)
        {
            // Always reports unequal, so ADS logger configs are never treated as matching targets.
            return false;
        }
    }
}
