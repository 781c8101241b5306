/*
 * Event-based trigger node that keeps its condition properties on top of NodeConditionEventbased
 * and passes false to that base constructor.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Communication;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.TypeSystem;

#nullable enable
namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    internal class TriggerEventbased : NodeConditionEventbased
    {
        #region Properties

        /// <summary>
        /// Holds the properties given to the constructor as timebasedTriggerConfig; the setter is
        /// public, so callers can replace them later.
        /// </summary>
        public TcIoTAlySPConditionEventbasedProperties EventbasedTriggerConfig { get; set; }

        /// <summary>
        /// Starts as an empty list; only this class can replace the list, but callers can still add
        /// to it.
        /// </summary>
        public List<IEngineMember> InputSources { get; private set; } = new List<IEngineMember>();

        #endregion

        #region Constructors

        public TriggerEventbased(IRuleEngineEnvironment env, IStage stage, TcIoTAlySPRuleNodeConfiguration nodeConfig, TcIoTAlySPConditionEventbasedProperties timebasedTriggerConfig)
         : base(env, stage, nodeConfig, false)
        {
            // Stored after the base constructor has run.
            EventbasedTriggerConfig = timebasedTriggerConfig;
        }

        #endregion
    }
}
