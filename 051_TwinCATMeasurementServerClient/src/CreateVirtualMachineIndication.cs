/*
 * Wraps one VirtualMachine as the payload of a kernel-object indication named
 * CreateVirtualMachineInd for both XML and JSON.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;
namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateVirtualMachineInd")]
    [JsonObject("CreateVirtualMachineInd")]
    public class CreateVirtualMachineIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public VirtualMachine VirtualMachine { get; set; }

        /// <summary>
        /// Fills VirtualMachine with a new instance, so it is not null after parameterless
        /// construction.
        /// </summary>
        public CreateVirtualMachineIndication()
        {
            this.VirtualMachine = new VirtualMachine();
        }
        public CreateVirtualMachineIndication(VirtualMachine vm)
        {
            this.VirtualMachine = vm;
        }
    }
}
