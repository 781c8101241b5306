/*
 * Holds a rule's trigger settings as two lists, time-based and event-based, where each entry adds
 * a name and a numeric ID to the condition properties it inherits.
 */
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;

namespace TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources
{
    public class TcIoTAlySPTriggerConfiguration
    {
        /// <summary>
        /// Both lists start out empty rather than null, so a new configuration can take entries
        /// without a null check.
        /// </summary>
        public List<TriggerTimebasedConfiguration> Timebased { get; set; } = new List<TriggerTimebasedConfiguration>();
        public List<TriggerEventbasedConfiguration> Eventbased { get; set; } = new List<TriggerEventbasedConfiguration>();
    }

    public abstract class TriggerConfigurationBase
    {
    }

    public class TriggerEventbasedConfiguration : TcIoTAlySPConditionEventbasedProperties
    {
        public string TriggerName { get; set; }
        public int TriggerID { get; set; }
    }

    public class TriggerTimebasedConfiguration : TcIoTAlySPConditionTimebasedProperties
    {
        public string TriggerName { get; set; }
        public int TriggerID { get; set; }
    }
}
