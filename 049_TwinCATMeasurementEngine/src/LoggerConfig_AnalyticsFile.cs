using System;
using System.Collections.Generic;
using System.Text;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Configuration object for <see cref="Logger_AnalyticsFile"/> <see cref="Module"/> objects.
    /// </summary>
    public class LoggerConfig_AnalyticsFile : LoggerConfig_Base
    {
        /// <summary>
        /// Contructor of <see cref="LoggerConfig_AnalyticsFile"/> object.
        /// </summary>
        /// <param name="loggerName">Ascii based name of the <see cref="Logger_Base{T}"/></param>
        /// <param name="taskId">TaskId of the <see cref="Logger_Base{T}"/></param>
        /// <param name="flags">see <see cref="LoggerFlags"/></param>
        /// <param name="timeout">The timeout for connection establishment in milliseconds</param>
        /// <param name="type">0 = Continous. 1 = Online Change.</param>
        /// <param name="symbols">Symbols that are configured at the <see cref="Logger_Base{T}"/></param>
        /// <param name="properties">Properties that are configured at the <see cref="Logger_Base{T}"/></param>
        /// <param name="loggerNumber">Index of the logger</param>
        public LoggerConfig_AnalyticsFile(string loggerName, uint taskId, uint flags, uint timeout, uint type, IEnumerable<Symbol> symbols, PayloadCollection<Property> properties, int loggerNumber = 0)
           : base(loggerName, taskId, flags, timeout, type, symbols, properties, loggerNumber)
        {
            // Defaults to format version 1.1. Only Major and Minor are sent, each cast to a byte.
            FormatVersion = new Version(1, 1);
        }

        /// <summary>
        /// see <see cref="AnalyticsFileFlags"/>
        /// </summary>
        public uint IotFileFlags { get; set; }
        /// <summary>
        /// see <see cref="Level"/>
        /// </summary>
        public uint Level { get; set; }
        /// <summary>
        /// see <see cref="BlockSize"/>
        /// </summary>
        public uint BlockSize { get; set; }
        /// <summary>
        /// see <see cref="BuffersPerFile"/>
        /// </summary>
        public uint BuffersPerFile { get; set; }
        /// <summary>
        /// <see cref="SamplesPerBuffer"/>
        /// </summary>
        public uint SamplesPerBuffer { get; set; }
        /// <summary>
        /// see <see cref="CompressionWidth"/>
        /// </summary>
        public uint CompressionWidth { get; set; }
        /// <summary>
        /// see <see cref="ExternalTimeType"/>
        /// </summary>
        public uint ExternalTimeType { get; set; }
        /// <summary>
        /// see <see cref="FilesInRingBuffer"/>
        /// </summary>
        public uint FilesInRingBuffer { get; set; }
        /// <summary>
        /// see <see cref="FormatVersion"/>
        /// </summary>
        public Version FormatVersion { get; set; }
        /// <summary>
        /// see <see cref="FilePath"/>
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// IsConfigEqual
        /// </summary>
        protected override bool _EqualTarget(LoggerConfig_Base config)
        {
            // Compares the analytics file specific settings of both configurations.
            LoggerConfig_AnalyticsFile other = config as LoggerConfig_AnalyticsFile;
            if (ReferenceEquals(other, null))
                return false;
            return IotFileFlags == other.IotFileFlags
                && Level == other.Level
                && BlockSize == other.BlockSize
                && BuffersPerFile == other.BuffersPerFile
                && SamplesPerBuffer == other.SamplesPerBuffer
                && CompressionWidth == other.CompressionWidth
                && ExternalTimeType == other.ExternalTimeType
                && FilesInRingBuffer == other.FilesInRingBuffer
                && Equals(FormatVersion, other.FormatVersion)
                && string.Equals(FilePath, other.FilePath);
        }
    }
}
