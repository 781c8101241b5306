/*
 * Carries one InputMapping as the body of a kernel-object indication, serialized under the name
 * CreateInputMappingInd in both XML and JSON.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;
namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateInputMappingInd")]
    [JsonObject("CreateInputMappingInd")]
    public class CreateInputMappingIndication : KernelObjectIndicationPayload
    {
        [Attributes.PropertyOrder(11)]
        public InputMapping InputMapping { get; set; }

        /// <summary>
        /// Parameterless construction supplies an empty InputMapping, so the property is set rather
        /// than null.
        /// </summary>
        public CreateInputMappingIndication()
        {
            this.InputMapping = new InputMapping();
        }
        public CreateInputMappingIndication(InputMapping mapping)
        {
            this.InputMapping = mapping;
        }

    }
}
