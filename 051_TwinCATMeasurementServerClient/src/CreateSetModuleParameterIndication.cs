/*
 * Carries a SetModuleParameter object inside a kernel-object indication whose XML and JSON name is
 * CreateSetModuleParameterInd.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateSetModuleParameterInd")]
    [JsonObject("CreateSetModuleParameterInd")]
    public class CreateSetModuleParameterIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public SetModuleParameter SetModuleParameter
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to a new SetModuleParameter, so the property is populated after parameterless
        /// construction.
        /// </summary>
        public CreateSetModuleParameterIndication()
        {
            this.SetModuleParameter = new SetModuleParameter();
        }
        /// <summary>
        /// Stores the given parameter object unchanged.
        /// </summary>
        public CreateSetModuleParameterIndication(SetModuleParameter config)
        {
            this.SetModuleParameter = config;
        }
    }
}
