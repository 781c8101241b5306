/*
 * Wraps one JobPool as a kernel-object indication payload, named CreateJobPoolInd for XML and
 * JSON.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("CreateJobPoolInd")]
    [JsonObject("CreateJobPoolInd")]
    public class CreateJobPoolIndication : KernelObjectIndicationPayload
    {
        [Attributes.PropertyOrder(11)]
        public JobPool JobPool { get; set; }

        /// <summary>
        /// The parameterless form starts with a fresh, empty JobPool rather than null.
        /// </summary>
        public CreateJobPoolIndication()
        {
            this.JobPool = new JobPool();
        }
        public CreateJobPoolIndication(JobPool pool)
        {
            this.JobPool = pool;
        }

    }
}
