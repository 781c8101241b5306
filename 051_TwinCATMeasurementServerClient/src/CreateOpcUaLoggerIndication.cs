/*
 * Carries an OpcUaLogger as the body of a kernel-object indication, serialized as
 * CreateOpcUaLoggerInd.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateOpcUaLoggerInd")]
    [JsonObject("CreateOpcUaLoggerInd")]
    public class CreateOpcUaLoggerIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public OpcUaLogger OpcUaLogger { get; set; }

        /// <summary>
        /// Supplies a fresh OpcUaLogger when none is given.
        /// </summary>
        public CreateOpcUaLoggerIndication()
        {
            this.OpcUaLogger = new OpcUaLogger();
        }
        /// <summary>
        /// Assigns the argument directly, including null.
        /// </summary>
        public CreateOpcUaLoggerIndication(OpcUaLogger logger)
        {
            this.OpcUaLogger = logger;
        }
    }
}
