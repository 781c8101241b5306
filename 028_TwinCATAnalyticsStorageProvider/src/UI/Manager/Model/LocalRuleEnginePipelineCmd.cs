/*
 * Wraps a rule engine pipeline command and exposes its pipeline Guid as GUID. Reading GUID while
 * Cmd is null throws NullReferenceException.
 */
using System;

using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.UI.Manager.Model
{
    public class LocalRuleEnginePipelineCmd
    {
        public LocalRuleEnginePipelineCmd(TcIoTAlySPRuleEnginePipeline_Cmd cmd)
        {
            Cmd = cmd;
        }

        public TcIoTAlySPRuleEnginePipeline_Cmd Cmd { get; set; }

        public Guid GUID { get => Cmd.RuleEnginePipeline; }
    }
}
