using System;
using System.Collections.Generic;
using System.Linq;

using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Generic model for logger configuration
    /// </summary>
    /// <remarks>
    /// A logger is a target, hence <see cref="LoggerConfig_Base"/> derives from <see cref="SinkConfig_Base"/>.
    /// </remarks>
    public abstract class LoggerConfig_Base : SinkConfig_Base
    {
        /// <summary>
        /// Internal Ctor
        /// </summary>
        internal LoggerConfig_Base(string loggerName, uint taskId, uint flags, uint timeout, uint type, IEnumerable<Symbol> symbols, PayloadCollection<Property> properties, int loggerNumber = 0) : base($"Logger_{loggerName}_{taskId}_#{loggerNumber}", symbols)
        {
            // The base name is built as Logger_{loggerName}_{taskId}_#{loggerNumber}, so "Main", 3
            // and the default 0 give "Logger_Main_3_#0".
            TaskId = taskId;
            Flags = flags;
            Timeout = timeout;
            Type = type;
            Properties = properties;
        }


        /// <summary>
        /// Internal Ctor
        /// </summary>
        internal LoggerConfig_Base(string loggerName, uint taskId) : base(loggerName)
        {
            // This form passes loggerName unchanged, leaves Flags, Timeout and Type at zero and
            // leaves Properties unset.
            TaskId = taskId;
        }

        /// <summary>
        /// Abstract Logger configuration
        /// </summary>
        internal uint TaskId { get; private set; }

        /// <summary>
        /// Abstract Logger configuration
        /// </summary>
        internal uint Flags { get; set; }

        /// <summary>
        /// Abstract Logger configuration
        /// </summary>
        internal uint Timeout { get; set; }

        /// <summary>
        /// Abstract Logger configuration
        /// </summary>
        internal uint Type { get; set; }

        /// <summary>
        /// Abstract Logger configuration
        /// </summary>
        internal PayloadCollection<Property> Properties { get; private set; }

        /// <summary>
        /// ==
        /// </summary>
        public static bool operator ==(LoggerConfig_Base first, LoggerConfig_Base second)
        {
            // Two nulls compare equal, and one null never equals a non-null config.
            if (first is null || second is null)
            {
                return first is null && second is null;
            }

            return first.EqualTarget(second);
        }

        /// <summary>
        /// !=
        /// </summary>
        public static bool operator !=(LoggerConfig_Base first, LoggerConfig_Base second)
        {
            return !(first == second);
        }

        /// <summary>
        /// Object.Equals
        /// </summary>
        public override bool Equals(object obj)
        {
            var loggerConfig = obj as LoggerConfig_Base;

            // Null and objects of other types are never equal.
            return loggerConfig is not null && (this == loggerConfig);
        }

        /// <summary>
        /// Equality detection
        /// </summary>
        protected virtual bool EqualTarget(LoggerConfig_Base config)
        {
            // TaskId and the name are not compared; the derived _EqualTarget check runs only when
            // the shared fields match.
            return (Flags == config.Flags &&
                    Timeout == config.Timeout &&
                    Type == config.Type &&
                    Symbols == config.Symbols &&
                    Properties == config.Properties &&
                    _EqualTarget(config));
        }

        /// <summary>
        /// Logger specific propert comparisons
        /// </summary>
        protected abstract bool _EqualTarget(LoggerConfig_Base config);

        /// <summary>
        /// Object.GetHashCode
        /// </summary>
        public override int GetHashCode()
        {
            // Every instance returns the same hash, so equal configs always hash equal whatever
            // fields they hold.
            return 0;
        }

    }

}
