/*
 * Wraps an MqttLogger as the content of a kernel-object indication serialized under
 * CreateMqttLoggerInd.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateMqttLoggerInd")]
    [JsonObject("CreateMqttLoggerInd")]
    public class CreateMqttLoggerIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public MqttLogger MqttLogger { get; set; }

        /// <summary>
        /// Creates an empty MqttLogger so the default instance can be used as-is.
        /// </summary>
        public CreateMqttLoggerIndication()
        {
            this.MqttLogger = new MqttLogger();
        }
        /// <summary>
        /// Takes the logger by reference and does not reject null.
        /// </summary>
        public CreateMqttLoggerIndication(MqttLogger logger)
        {
            this.MqttLogger = logger;
        }
    }
}
