/*
 * Holds a single Stage as the body of a kernel-object indication named CreateStageInd for XML and
 * JSON.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;
namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateStageInd")]
    [JsonObject("CreateStageInd")]
    public class CreateStageIndication : KernelObjectIndicationPayload
    {
        [PropertyOrder(11)]
        public Stage Stage { get; set; }

        /// <summary>
        /// Supplies a new Stage by default.
        /// </summary>
        public CreateStageIndication()
        {
            this.Stage = new Stage();
        }
        public CreateStageIndication(Stage stage)
        {
            this.Stage = stage;
        }
    }
}
