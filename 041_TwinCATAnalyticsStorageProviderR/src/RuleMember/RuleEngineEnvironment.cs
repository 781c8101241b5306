/*
 * Holds the engine, module manager and settings that rule members reach through
 * IRuleEngineEnvironment. UpdateEnv swaps the three together, while the job pool and core version
 * are set on their own.
 */
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

internal class RuleEngineEnvironment : IRuleEngineEnvironment, IDisposable
{
    #region public

    public Engine Engine { get; private set; }
    public ModuleManagerHelper ModuleManager { get; private set; }
    public RuleEngineSettings RuleEngineSettings { get; private set; }
    public IJobPool MainJobPool { get; set; }
    public Version MeasurementCoreVersion { get; set; } = new Version();

    #endregion

    public RuleEngineEnvironment()
    {
    }

    public void UpdateEnv(Engine engine, ModuleManagerHelper moduleManager, RuleEngineSettings ruleEngineSettings)
    {
        Engine = engine;
        ModuleManager = moduleManager;
        RuleEngineSettings = ruleEngineSettings;
    }

    /// <summary>
    /// Any exception from disposing the engine is swallowed, including one from a missing engine,
    /// so a second call returns normally. The settings reference is left in place.
    /// </summary>
    public void Dispose()
    {
        try
        {
            Engine.Dispose();
        }
        catch (Exception _ex)
        {
        }
        Engine = null;
        ModuleManager = null;
    }
}
