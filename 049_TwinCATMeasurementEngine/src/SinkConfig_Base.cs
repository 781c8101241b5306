using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Base class for all Sinks like log files, data visualization, etc.
    /// </summary>
    public abstract class SinkConfig_Base
    {
        /// <summary>
        /// The symbols are copied into a new list; a null sequence stays null.
        /// </summary>
        internal SinkConfig_Base(string title, IEnumerable<Symbol> symbols) : this(title)
        {
            Symbols = symbols != null ? symbols.ToList() : null;
        }

        internal SinkConfig_Base(string title)
        {
            Title = title;
        }

        /// <summary>
        /// The Title of the sink, used on server side 
        /// </summary>
        public string Title { get; private protected set; }
        /// <summary>
        /// Filled during SafeOp and cleared again on reset to PreOp.
        /// </summary>
        public List<Symbol> Symbols { get; internal set; }
    }
}
