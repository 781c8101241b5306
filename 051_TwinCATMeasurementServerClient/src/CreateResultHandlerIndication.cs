/*
 * Holds a ResultHandler as the content of a kernel-object indication, serialized under
 * CreateResultHandlerInd.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;
namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateResultHandlerInd")]
    [JsonObject("CreateResultHandlerInd")]
    public class CreateResultHandlerIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public ResultHandler ResultHandler
        {
            get;
            set;
        }
        /// <summary>
        /// Chains into the one-argument constructor with a new ResultHandler, so both paths set the
        /// property through the same assignment.
        /// </summary>
        public CreateResultHandlerIndication() : this(new ResultHandler())
        {

        }
        public CreateResultHandlerIndication(ResultHandler payload)
        {
            this.ResultHandler = payload;
        }

    }
}
