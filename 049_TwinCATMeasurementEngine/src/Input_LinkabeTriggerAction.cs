/*
 * Abstract sink input for linkable trigger actions; it prefixes the base-built Name with
 * "TriggerAction_.".
 */
namespace TwinCAT.Measurement.Engine
{
    internal abstract class Input_LinkabeTriggerAction : SinkMember, ILinkableTriggerActionInput
    {
        internal Input_LinkabeTriggerAction()
            : base("")
        {
            this.Name = "TriggerAction_." + this.Name;
        }

    }
}
