/*
 * Data pool sink member that keeps the source pointer it was created for, under a custom symbol
 * name.
 */
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Helper;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Represents an input for a datapool
    /// </summary>
    internal class Input_DataPool : SinkMember, IDataPoolInput
    {
        internal Input_DataPool(IDataPointerSource_Internal sourceInput, string customSymbolName) : base(customSymbolName)
        {
            Source = sourceInput;
        }
    }
}
