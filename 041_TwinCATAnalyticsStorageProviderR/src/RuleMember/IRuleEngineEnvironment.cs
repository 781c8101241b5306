using System;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

/// <summary>
/// What the rules and their members share of the engine: the engine, the module manager, the
/// settings, the main job pool and the version of the measurement core.
/// </summary>
internal interface IRuleEngineEnvironment : IDisposable
{
    Engine Engine { get; }
    ModuleManagerHelper ModuleManager { get; }
    RuleEngineSettings RuleEngineSettings { get; }
    IJobPool MainJobPool { get; set; }
    Version MeasurementCoreVersion { get; set; }

    void UpdateEnv(Engine engine, ModuleManagerHelper moduleManager, RuleEngineSettings ruleEngineSettings);
}
