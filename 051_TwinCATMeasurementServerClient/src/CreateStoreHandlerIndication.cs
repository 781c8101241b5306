/*
 * Holds a StoreHandler as the payload of a kernel-object indication named CreateStoreHandlerInd
 * for XML and JSON.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;
namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateStoreHandlerInd")]
    [JsonObject("CreateStoreHandlerInd")]
    public class CreateStoreHandlerIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public StoreHandler StoreHandler { get; set; }

        /// <summary>
        /// Starts with a new StoreHandler, so a default instance has the member set.
        /// </summary>
        public CreateStoreHandlerIndication()
        {
            this.StoreHandler = new StoreHandler();
        }
        /// <summary>
        /// Stores the given handler, null included.
        /// </summary>
        public CreateStoreHandlerIndication(StoreHandler handler)
        {
            this.StoreHandler = handler;
        }
    }
}
