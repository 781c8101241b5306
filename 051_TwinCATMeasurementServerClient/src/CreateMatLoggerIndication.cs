/*
 * Holds a single MatLogger as the payload of a kernel-object indication, serialized as
 * CreateMatLoggerInd.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateMatLoggerInd")]
    [JsonObject("CreateMatLoggerInd")]
    public class CreateMatLoggerIndication : KernelObjectIndicationPayload
    {

        [PropertyOrder(11)]
        public MatLogger MatLogger
        {
            get;
            set;
        }

        /// <summary>
        /// Creates a new MatLogger by default, so the member is set even when no logger is passed.
        /// </summary>
        public CreateMatLoggerIndication()
        {
            this.MatLogger = new MatLogger();
        }
        /// <summary>
        /// Stores the passed logger reference unchanged.
        /// </summary>
        public CreateMatLoggerIndication(MatLogger logger)
        {
            this.MatLogger = logger;
        }
    }
}
