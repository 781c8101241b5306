using Newtonsoft.Json.Linq;
using TwinCAT.TypeSystem;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Input configuration for the usage with virtual source input configuration
    /// </summary>
    public class InputConfiguration_VirtualSource : InputConfiguration_Base
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public InputConfiguration_VirtualSource(InputConfiguration_Base srcConfiguration, GeneratorConfig_Base generatorConfig) : base(srcConfiguration.Name, srcConfiguration.TypeName, srcConfiguration.DataTypeDescription)
        {
            // Name, type name and data type description are taken from the source configuration;
            // the generator configuration is stored as given.
            this.GeneratorConfig = generatorConfig; 
        }
        /// <summary>
        /// The generator configuration the virtual source creates
        /// </summary>
        public GeneratorConfig_Base GeneratorConfig { get; private set; }    
    }
}
