/*
 * Holds the settings for one result handler and defines when two handlers count as the same.
 * Flags, samples per buffer and timeout are compared by value, while the symbol and property
 * collections must be the very same instances. Title, task id, time capacity and time shift play
 * no part.
 */
using System.Collections.Generic;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    public class ResultHandlerConfig
    {
        public ResultHandlerConfig(uint taskId, string dependencyObject, uint samplesPerBuffer, IEnumerable<Symbol> symbols, PayloadCollection<TwinCAT.Measurement.Server.Client.Property> properties, int resultHandlerNumber = 0, uint timeout = 1000, uint flags = 31)
        {
            // The task id is printed as eight uppercase hex digits, e.g. task 26, object "Obj" and
            // number 2 give "ResultHandler_Obj_x0000001A_#2".
            Title = $"ResultHandler_{dependencyObject}_x{taskId:X8}_#{resultHandlerNumber}";
            TaskId = taskId;
            Flags = flags;
            SamplesPerBuffer = samplesPerBuffer;
            Timeout = timeout;
            Symbols = symbols;
            Properties = properties;
        }

        public string Title { get; private protected set; }

        internal uint TaskId { get; private set; }

        internal uint Flags { get; private set; }

        internal uint Timeout { get; private set; }

        internal uint SamplesPerBuffer { get; private set; }

        internal IEnumerable<Symbol> Symbols { get; set; }

        internal PayloadCollection<TwinCAT.Measurement.Server.Client.Property> Properties { get; private set; }

        internal uint TimeCapacity { get; set; }

        internal long TimeShift { get; set; }

        public static bool operator ==(ResultHandlerConfig first, ResultHandlerConfig second)
        {
            // Two nulls compare equal, and a null never equals a config.
            if (first is null || second is null) return first is null && second is null;
            return first.EqualTarget(second);
        }
        public static bool operator !=(ResultHandlerConfig first, ResultHandlerConfig second)
        {
            return !(first == second);
        }

        public override bool Equals(object? obj)
        {
            return obj is ResultHandlerConfig config && this.EqualTarget(config);
        }

        /// <summary>
        /// Virtual so derived configs can add their own fields to the comparison.
        /// </summary>
        protected virtual bool EqualTarget(ResultHandlerConfig config)
        {
            return Flags == config.Flags && SamplesPerBuffer == config.SamplesPerBuffer && ReferenceEquals(Symbols, config.Symbols) && ReferenceEquals(Properties, config.Properties) && Timeout == config.Timeout;
        }

        public override int GetHashCode()
        {
            // Every instance hashes to zero, so configs that compare equal always share a hash.
            return default;
        }
    }
}
