/*
 * Wraps one SetModuleState as the payload of a kernel-object indication, serialized as
 * CreateSetModuleStateInd.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateSetModuleStateInd")]
    [JsonObject("CreateSetModuleStateInd")]
    public class CreateSetModuleStateIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public SetModuleState SetModuleState
        {
            get;
            set;
        }
        /// <summary>
        /// Parameterless construction creates an empty SetModuleState rather than leaving it null.
        /// </summary>
        public CreateSetModuleStateIndication()
        {
            this.SetModuleState = new SetModuleState();
        }
        /// <summary>
        /// Keeps the caller's state object by reference.
        /// </summary>
        public CreateSetModuleStateIndication(SetModuleState state)
        {
            this.SetModuleState = state;
        }
    }
}
