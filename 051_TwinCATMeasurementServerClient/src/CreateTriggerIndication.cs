/*
 * Carries a Trigger as the content of a kernel-object indication, serialized as CreateTriggerInd
 * in XML and JSON.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateTriggerInd")]
    [JsonObject("CreateTriggerInd")]
    public class CreateTriggerIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public Trigger Trigger
        {
            get;
            set;
        }

        /// <summary>
        /// Default construction supplies an empty Trigger.
        /// </summary>
        public CreateTriggerIndication()
        {
            this.Trigger = new Trigger();
        }
        /// <summary>
        /// Stores the given trigger unchanged; null is accepted.
        /// </summary>
        public CreateTriggerIndication(Trigger trigger)
        {
            this.Trigger = trigger;
        }
    }
}
