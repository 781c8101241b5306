/*
 * Carries one MqttJsonLogger in a kernel-object indication, named CreateMqttJsonLoggerInd for XML
 * and JSON output.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
	[XmlType("CreateMqttJsonLoggerInd")]
	[JsonObject("CreateMqttJsonLoggerInd")]
	public class CreateMqttJsonLoggerIndication : KernelObjectIndicationPayload
	{
		[PropertyOrder(11)]
		public MqttJsonLogger MqttJsonLogger { get; set; }

		/// <summary>
		/// Defaults to a new, empty MqttJsonLogger.
		/// </summary>
		public CreateMqttJsonLoggerIndication()
		{
			this.MqttJsonLogger = new MqttJsonLogger();
		}
		public CreateMqttJsonLoggerIndication(MqttJsonLogger logger)
		{
			this.MqttJsonLogger = logger;
		}
	}
}
