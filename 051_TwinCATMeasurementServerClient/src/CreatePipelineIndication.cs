/*
 * Wraps one Pipeline as a kernel-object indication payload named CreatePipelineInd in XML and
 * JSON.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
	[XmlType("CreatePipelineInd")]
	[JsonObject("CreatePipelineInd")]
	public class CreatePipelineIndication : KernelObjectIndicationPayload
	{
		[PropertyOrder(11)]
		public Pipeline Pipeline { get; set; }

		/// <summary>
		/// Starts with an empty Pipeline.
		/// </summary>
		public CreatePipelineIndication()
		{
			this.Pipeline = new Pipeline();
		}
		public CreatePipelineIndication(Pipeline pipeline)
		{
			this.Pipeline = pipeline;
		}
	}
}
