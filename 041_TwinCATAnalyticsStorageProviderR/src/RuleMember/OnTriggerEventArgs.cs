/*
 * Event arguments for a fired trigger: the trigger time is fixed at construction, while the
 * triggering node can still be reassigned.
 */
using System;
using TwinCAT.Measurement.Engine;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    class OnTriggerEventArgs : EventArgs
    {
        public OnTriggerEventArgs(DateTimeOffset triggerTime, RuleNodeBase trigger)
        {
            TriggerTime = triggerTime;
            Trigger = trigger;
        }
        public DateTimeOffset TriggerTime { get; private set; }
        public RuleNodeBase Trigger { get; set; }
    }
}
