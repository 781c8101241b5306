/*
 * Packages one StorageProviderHandler as a kernel-object indication payload, serialized under the
 * name CreateStorageProviderHandlerInd in XML and JSON.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateStorageProviderHandlerInd")]
    [JsonObject("CreateStorageProviderHandlerInd")]
    public class CreateStorageProviderHandlerIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public StorageProviderHandler StorageProviderHandler { get; set; }

        /// <summary>
        /// Without an argument, a freshly built StorageProviderHandler fills the property.
        /// </summary>
        public CreateStorageProviderHandlerIndication()
        {
            this.StorageProviderHandler = new StorageProviderHandler();
        }
        /// <summary>
        /// Stores the passed handler as given; a null argument passes straight through.
        /// </summary>
        public CreateStorageProviderHandlerIndication(StorageProviderHandler handler)
        {
            this.StorageProviderHandler = handler;
        }
    }
}
