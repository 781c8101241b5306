/*
 * Pairs an integer ID with a measurement engine module input pointer and an optional symbol
 * configuration.
 */
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    class NodeInput
    {
        public int ID { get;}
        public TcIoTAlySPSymbolConfiguration SymbolConfig { get; set; }
        public IModuleInputPointer Input { get; }

        /// <summary>
        /// ID and Input cannot change after this; SymbolConfig defaults to null and stays settable.
        /// </summary>
        public NodeInput(int id, IModuleInputPointer input, TcIoTAlySPSymbolConfiguration symbolConfiguration = null)
        {
            ID = id;
            Input = input;
            SymbolConfig = symbolConfiguration;
        }
    }
}
