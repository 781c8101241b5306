/*
 * Wraps an SvdHandler as the body of a kernel-object indication whose XML and JSON name is
 * CreateSvdHandlerInd.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;
namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateSvdHandlerInd")]
    [JsonObject("CreateSvdHandlerInd")]
    public class CreateSvdHandlerIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public SvdHandler SvdHandler { get; set; }

        /// <summary>
        /// Creates a new SvdHandler when no handler is passed.
        /// </summary>
        public CreateSvdHandlerIndication()
        {
            this.SvdHandler = new SvdHandler();
        }
        public CreateSvdHandlerIndication(SvdHandler handler)
        {
            this.SvdHandler = handler;
        }
    }
}
