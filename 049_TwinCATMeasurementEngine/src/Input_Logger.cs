/*
 * Sink member bound to a data pointer source; when Name is still null after the base constructor,
 * the source's symbol name is used.
 */
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class Input_Logger : SinkMember
    {
        internal Input_Logger(IDataPointerSource_Internal source, string customSymbolName) : base(customSymbolName)
        {
            Source = source;

            if (Name == null)
            {
                Name = Source.SymbolName;
            }
        }
    }
}
