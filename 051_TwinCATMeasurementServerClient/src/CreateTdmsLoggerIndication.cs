/*
 * Holds one TdmsLogger as a kernel-object indication payload named CreateTdmsLoggerInd.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;
namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateTdmsLoggerInd")]
    [JsonObject("CreateTdmsLoggerInd")]
    public class CreateTdmsLoggerIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public TdmsLogger TdmsLogger { get; set; }

        /// <summary>
        /// Starts with a fresh TdmsLogger so the property is populated.
        /// </summary>
        public CreateTdmsLoggerIndication()
        {
            this.TdmsLogger = new TdmsLogger();
        }
        /// <summary>
        /// Keeps the passed logger reference.
        /// </summary>
        public CreateTdmsLoggerIndication(TdmsLogger logger)
        {
            this.TdmsLogger = logger;
        }
    }
}
