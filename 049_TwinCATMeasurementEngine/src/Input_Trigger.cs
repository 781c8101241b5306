/*
 * Sink input for a trigger that stores the given data pointer source as its Source and prefixes
 * the base-built Name with "Trigger_.".
 */
namespace TwinCAT.Measurement.Engine
{
    internal class Input_Trigger : SinkMember, ITriggerInput
    {
        internal Input_Trigger(IDataPointerSource_Internal sourceInput, string customSymbolName)
            : base(customSymbolName)
        {
            this.Source = sourceInput;
            this.Name = "Trigger_." + this.Name;
        }
    }

}
