/*
 * Holds one event message of the storage provider (id, timestamp, severity, text) as a JSON
 * payload with an empty default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;


namespace TwinCAT.IoT.Communication.PayLoad
{
	/// <summary>
	/// 	Description of messages enumerated at IoT Message Bus.
	/// </summary>
	public class TcIoTAlySPEvent_Msg : JsonPayload
	{
		public TcIoTAlySPEvent_Msg()
		{
			ID = 0;
			Timestamp = DateTime.MinValue;
			Severity = MessageSeverity.Information;
			Message = String.Empty;
		}

		/// <summary>
		/// The base constructor exposes the bytes as JsonString, whose fields then overwrite the
		/// defaults of the properties.
		/// </summary>
		public TcIoTAlySPEvent_Msg(Byte[] data) : base(data, false)
		{
			JsonConvert.PopulateObject(JsonString, this);
		}

		/* PROPERTIES ================================================== */
		[JsonProperty(PropertyName = "id")]
		public UInt32 ID { get; set; }

		[JsonProperty(PropertyName = "timestamp")]
		public DateTime Timestamp { get; set; }

		[JsonProperty(PropertyName = "severity")]
		[JsonConverter(typeof(StringEnumConverter))]
		public MessageSeverity Severity { get; set; }

		[JsonProperty(PropertyName = "message")]
		public String Message { get; set; }

		/// <summary>
		/// Severity is left as it is, while the other fields are cleared.
		/// </summary>
		protected override void OnDispose()
		{
			this.ID = 0;
			this.Timestamp = DateTime.MinValue;
			this.Message = null;
		}
	}
}
