/*
 * Event arguments that pair a trigger's symbol ID and GUID name with an input source
 * configuration, which stays null until it is assigned.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    class GetEventbasedTriggerInputConfiguration : EventArgs
    {
        public int TriggerSymbolID { get; set; }
        public Guid TriggerName { get; set; }
        // MQTT provider source or local one
        public TcIoTAlySPRuleStorageProviderInputSource InputSourceConfig { get; set; }
    }
}
