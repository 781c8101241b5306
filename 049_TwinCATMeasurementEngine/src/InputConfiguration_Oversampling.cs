/*
 * Derives a configuration for oversampled data from an existing one. For example, a source named
 * "Temp" with ovs 4 becomes "Temp[x4]". The given data type becomes the type name, and the
 * source's type name moves to ArrayTypeName.
 */
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Helper;
namespace TwinCAT.Measurement.Engine
{
    public class InputConfiguration_Oversampling : InputConfiguration_Base
    {
        public InputConfiguration_Oversampling(InputConfiguration_Base srcConfiguration, uint ovs, string dataType) : 
            base(srcConfiguration.Name + "[x" + ovs + "]", dataType, srcConfiguration.DataTypeDescription)
        {
            this.ArrayTypeName = srcConfiguration.TypeName;
        }

        internal string ArrayTypeName { get; private set; }
        internal uint Oversampling { get; private set; }
    }
}
