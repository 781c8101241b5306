using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine;
using TwinCAT.Analytics.StorageProvider.Storage.Mongo;
using TwinCAT.IoT.Converter;
using TwinCAT.IoT.Definition;
using TwinCAT.Measurement.Engine;
using TwinCAT.TypeSystem;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    /// <summary>
    /// Holds rule output information.
    /// </summary>
    internal class RuleOutput
    {
        /// <summary>
        /// Name reads VarName from this field, so a RuleOutput built with a null symbol
        /// configuration throws when Name is read.
        /// </summary>
        private TcIoTAlySPSymbolConfiguration _SymbolConfig;
        private IEngineVariable _Output;
        /// <summary>
        /// Gets output name.
        /// </summary>
        public string Name => SymbolConfig.VarName;

        /// <summary>
        /// Gets symbol configuration
        /// </summary>
        public TcIoTAlySPSymbolConfiguration SymbolConfig
        {
            get { return _SymbolConfig; }
            set
            {
                if (_SymbolConfig != value)
                {
                    _SymbolConfig = value;
                }
            }
        }

        /// <summary>
        /// Gets output.
        /// </summary>
        public IEngineVariable Output
        {
            get { return _Output; }
            set
            {
                if (_Output != value)
                {
                    _Output = value;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RuleOutput"/> class.
        /// </summary>
        /// <param name="symbolConfig">Rule symbol configuration.</param>
        /// <param name="output"> Output.</param>
        public RuleOutput(TcIoTAlySPSymbolConfiguration symbolConfig, IEngineVariable output)
        {
            // Both values go through the setters. No validation is done and null is accepted for
            // either argument.
            SymbolConfig = symbolConfig;
            Output = output;
        }
    }
}
