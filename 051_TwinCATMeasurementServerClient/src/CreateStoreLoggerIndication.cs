/*
 * Carries one StoreLogger inside a kernel-object indication payload, serialized under
 * CreateStoreLoggerInd.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateStoreLoggerInd")]
    [JsonObject("CreateStoreLoggerInd")]
    public class CreateStoreLoggerIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public StoreLogger StoreLogger { get; set; }

        /// <summary>
        /// Defaults to an empty StoreLogger rather than null.
        /// </summary>
        public CreateStoreLoggerIndication()
        {
            this.StoreLogger = new StoreLogger();
        }
        /// <summary>
        /// Assigns the argument as-is.
        /// </summary>
        public CreateStoreLoggerIndication(StoreLogger logger)
        {
            this.StoreLogger = logger;
        }
    }
}
