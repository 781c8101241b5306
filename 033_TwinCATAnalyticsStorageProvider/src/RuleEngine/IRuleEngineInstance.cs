using System;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine
{
    /// <summary>
    /// The rule engine of the service as the service sees it (041 RuleEngineInstance implements it):
    /// the members the service and its description and statistics providers call.
    /// </summary>
    public partial interface IRuleEngineInstance
    {
        /// <summary>Started, Stopped, ...; changes are raised through RuleEngineInfoChanged.</summary>
        TcIoTAlySPRuleEngineInfo RuleEngineInfo { get; }

        event EventHandler RuleEngineInfoChanged;

        /// <summary>Starts the engine; false when it could not be started.</summary>
        bool Init();

        void ShutDown();

        RuleEngineStatisticInfo GetRuleEngineInfo();
    }
}
