using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    /// <summary>
    /// A module a node created in its stage, with the name the node gave it.
    /// </summary>
    internal class RuleEngineModule
    {
        public RuleEngineModule(IModule moduleInstance, string name)
        {
            ModuleInstance = moduleInstance;
            Name = name ?? string.Empty;
        }

        public IModule ModuleInstance { get; }

        public string Name { get; }
    }
}
