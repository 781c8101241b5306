/*
 * Holds a list of recordings as a JSON payload, each pairing a start timestamp with the record
 * data command stored under the key "record". Disposing the payload disposes every entry and the
 * command inside it.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TwinCAT.IoT.Communication.PayLoad
{
    /// <summary>
    /// 	Description of a TcAnalyticsStorageProvider state.
    /// </summary>
    public class TcIoTAlySPRecordData_Desc : JsonPayload
    {
		public TcIoTAlySPRecordData_Desc() : base()
		{
			Recordings = new List<TcIoTAlySPRecordData_Desc.Record>();
		}

		public TcIoTAlySPRecordData_Desc(Byte[] data): base(data, false)
		{
			JsonConvert.PopulateObject(JsonString, this);
		}

		/* PROPERTIES ================================================== */
		[JsonProperty(PropertyName = "recordings")]
		public List<Record> Recordings{ get; set; }


		/* Methods */
		protected override void OnDispose()
		{			
			if(this.Recordings != null)
			{
				foreach(Record rec in Recordings)
				{
					rec.Dispose();
				}
				Recordings.Clear();
				Recordings = null;
			}
		}

		/// <summary>
		/// One recording entry; it owns its command and disposes it with itself.
		/// </summary>
		public class Record : IDisposable
		{
			[JsonProperty(PropertyName = "startTimestamp")]
			public Int64 StartTimestamp;

			[JsonProperty(PropertyName = "record")]
			public TcIoTAlySPRecordData_Cmd Cmd;

			public Record(Int64 start, TcIoTAlySPRecordData_Cmd cmd)
			{
				StartTimestamp = start;
				Cmd = cmd;
			}


			public void Dispose()
			{
				StartTimestamp = 0;
				// Cmd must not be null here, or the dispose throws.
				Cmd.Dispose();
			}
		}
	}
}
