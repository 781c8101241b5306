/*
 * Pairs an integer ID with a measurement engine variable and an optional symbol configuration,
 * which stays null unless given here or set later.
 */
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    class NodeOutput
    {
        public int ID { get; }
        public TcIoTAlySPSymbolConfiguration SymbolConfig { get; set; }
        public IEngineVariable Output { get; private set; }

        public NodeOutput(int id, IEngineVariable output, TcIoTAlySPSymbolConfiguration symbolConfiguration = null)
        {
            ID = id;
            Output = output;
            SymbolConfig = symbolConfiguration;
        }

        /// <summary>
        /// This is the only way to change Output after construction; ID and SymbolConfig are left
        /// as they are.
        /// </summary>
        public void ReplaceOutput(IEngineVariable output)
        {
            Output = output;
        }
    }
}
