/*
 * Describes one historical stream as a JSON payload: its topic, alias, system ID, layout GUID,
 * cycle time, data size and its recorded time ranges. The client uses the topic and layout to
 * build historical data requests.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.PayLoad
{
    /// <summary>
    /// 	Description of a Historical stream.
    /// </summary>
    public class TcIoTAlySPHistoricalStream_Desc : JsonPayload
	{
		public TcIoTAlySPHistoricalStream_Desc()
		{
			Source = String.Empty;
			StreamTopic = String.Empty;
			StreamSystemID = String.Empty;
			StreamAlias = String.Empty;
			Layout = Guid.Empty;
			CycleTime = 0;
			DataSize = 0;
			Records = new List<RecordTimestamps>();
		}

		/// <summary>
		/// Properties are filled from the JSON text of the bytes; keys absent from it leave those
		/// properties at their type defaults, so Records can stay null.
		/// </summary>
		public TcIoTAlySPHistoricalStream_Desc(Byte[] data) : base(data, false)
		{
			JsonConvert.PopulateObject(JsonString, this);
		}

		/* PROPERTIES ================================================== */
		[JsonProperty(PropertyName = "source")]
		public String Source { get; set; }

		[ JsonProperty(PropertyName = "streamTopic")]
		public String StreamTopic { get; set; }

		[JsonProperty(PropertyName = "streamAlias")]
		public String StreamAlias { get; set; }

		[JsonProperty(PropertyName = "streamSystemID")]
		public String StreamSystemID { get; set; }

		[JsonProperty(PropertyName = "layout")]
		public Guid Layout { get; set; }

		[JsonProperty(PropertyName = "cycleTime")]
		public UInt32 CycleTime { get; set; }

		[JsonProperty(PropertyName = "dataSize")]
		public UInt32 DataSize { get; set; }

		[JsonProperty(PropertyName = "records")]
		public List<RecordTimestamps> Records { get; set; }

		/// <summary>
		/// Each record is disposed before the list is cleared and dropped, and a null list is
		/// skipped.
		/// </summary>
		protected override void OnDispose()
		{
			this.Source = null;
			this.StreamTopic = null;
			this.StreamAlias = null;
			this.StreamSystemID = null;
			this.Layout = Guid.Empty;
			this.CycleTime = 0;
			this.DataSize = 0;

			if(this.Records != null)
			{
				foreach(RecordTimestamps rec in Records)
				{
					rec.Dispose();
				}
				this.Records.Clear();
				this.Records = null;
			}
		}
	}
}
