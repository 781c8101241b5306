/*
 * Packages a VirtualSourceHandler inside a kernel-object indication whose XML and JSON type name
 * is CreateVirtualSourceHandlerInd.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateVirtualSourceHandlerInd")]
    [JsonObject("CreateVirtualSourceHandlerInd")]
    public class CreateVirtualSourceHandlerIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public VirtualSourceHandler VirtualSourceHandler { get; set; }

        /// <summary>
        /// Without an argument a new VirtualSourceHandler is created.
        /// </summary>
        public CreateVirtualSourceHandlerIndication()
        {
            this.VirtualSourceHandler = new VirtualSourceHandler();
        }
        /// <summary>
        /// Assigns the passed handler directly; a null argument leaves the property null.
        /// </summary>
        public CreateVirtualSourceHandlerIndication(VirtualSourceHandler VirtualSource)
        {
            this.VirtualSourceHandler = VirtualSource;
        }
    }
}
