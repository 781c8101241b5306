/*
 * Wraps one StorageProviderSlaveHandler as the content of a kernel-object indication, serialized
 * as CreateStorageProviderSlaveHandlerInd in both XML and JSON.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;
namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateStorageProviderSlaveHandlerInd")]
    [JsonObject("CreateStorageProviderSlaveHandlerInd")]
    public class CreateStorageProviderSlaveHandlerIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public StorageProviderSlaveHandler StorageProviderSlaveHandler { get; set; }

        /// <summary>
        /// Parameterless construction gives a new StorageProviderSlaveHandler instead of null.
        /// </summary>
        public CreateStorageProviderSlaveHandlerIndication()
        {
            this.StorageProviderSlaveHandler = new StorageProviderSlaveHandler();
        }
        /// <summary>
        /// Keeps the caller's handler reference unchanged.
        /// </summary>
        public CreateStorageProviderSlaveHandlerIndication(StorageProviderSlaveHandler handler)
        {
            this.StorageProviderSlaveHandler = handler;
        }
    }
}
