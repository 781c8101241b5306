/*
 * Carries a StorageProviderLogger inside a kernel-object indication payload whose XML and JSON
 * type name is CreateStorageProviderLoggerInd.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;
namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateStorageProviderLoggerInd")]
    [JsonObject("CreateStorageProviderLoggerInd")]
    public class CreateStorageProviderLoggerIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public StorageProviderLogger StorageProviderLogger { get; set; }

        /// <summary>
        /// Default construction creates an empty StorageProviderLogger, so the member is not null.
        /// </summary>
        public CreateStorageProviderLoggerIndication()
        {
            this.StorageProviderLogger = new StorageProviderLogger();
        }
        /// <summary>
        /// Assigns the argument directly.
        /// </summary>
        public CreateStorageProviderLoggerIndication(StorageProviderLogger logger)
        {
            this.StorageProviderLogger = logger;
        }
    }
}
