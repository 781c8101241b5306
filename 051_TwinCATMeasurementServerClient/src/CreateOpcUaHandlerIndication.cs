/*
 * Puts one OpcUaHandler into a kernel-object indication payload, with CreateOpcUaHandlerInd as its
 * XML and JSON type name.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;
namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateOpcUaHandlerInd")]
    [JsonObject("CreateOpcUaHandlerInd")]
    public class CreateOpcUaHandlerIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public OpcUaHandler OpcUaHandler { get; set; }

        /// <summary>
        /// A parameterless build fills OpcUaHandler with a new instance instead of leaving it null.
        /// </summary>
        public CreateOpcUaHandlerIndication()
        {
            this.OpcUaHandler = new OpcUaHandler();
        }
        public CreateOpcUaHandlerIndication(OpcUaHandler handler)
        {
            this.OpcUaHandler = handler;
        }
    }
}
