/*
 * Packages an MqttHandler inside a kernel-object indication payload whose XML and JSON name is
 * CreateMqttHandlerInd.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateMqttHandlerInd")]
    [JsonObject("CreateMqttHandlerInd")]
    public class CreateMqttHandlerIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public MqttHandler MqttHandler
        {
            get;
            set;
        }

        /// <summary>
        /// Without an argument a new MqttHandler is created, so a default instance has a non-null
        /// object to serialize.
        /// </summary>
        public CreateMqttHandlerIndication()
        {
            this.MqttHandler = new MqttHandler();
        }

        public CreateMqttHandlerIndication(MqttHandler handler)
        {
            this.MqttHandler = handler;
        }
    }
}
