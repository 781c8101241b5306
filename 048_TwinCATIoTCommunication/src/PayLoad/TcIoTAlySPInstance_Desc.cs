/*
 * Describes one storage provider instance as a JSON payload: its timestamp, online state, name,
 * version and provider info. The ReadOnly and ExpandableObjectConverter attributes let a property
 * grid show the info as a nested, read-only object.
 */
using System;
using Newtonsoft.Json;
using TwinCAT.IoT.Communication.ADS;
using TwinCAT.IoT.Communication.Stream;
using System.ComponentModel;

namespace TwinCAT.IoT.Communication.PayLoad
{
	/// <summary>
	/// 	Description of a TcAnalyticsStorageProvider instance.
	/// </summary>
	public class TcIoTAlySPInstance_Desc : JsonPayload
	{
		public TcIoTAlySPInstance_Desc()
		{
			Timestamp = DateTime.MinValue;
			Online = false;
			Name = String.Empty;
			Version = String.Empty;
			Info = new TcIoTAlySP_Desc.AnalyticsStorageProviderInfo();
		}

		/// <summary>
		/// Parsing fills the properties from the JSON; Info stays null if the text has no info key.
		/// </summary>
		public TcIoTAlySPInstance_Desc(Byte[] data) : base(data,false)
		{
			JsonConvert.PopulateObject(JsonString, this);
		}

		/* PROPERTIES ================================================== */
		[JsonProperty(PropertyName = "timestamp")]
		[ReadOnly(true)]
		public DateTime Timestamp { get; set; }

		[JsonProperty(PropertyName = "online")]
		[ReadOnly(true)]
		public Boolean Online { get; set; }

		[JsonProperty(PropertyName = "name")]
		[ReadOnly(true)]
		public String Name { get; set; }

		[JsonProperty(PropertyName = "version")]
		[ReadOnly(true)]
		public String Version { get; set; }

		[JsonProperty(PropertyName = "info")]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[ReadOnly(true)]
		public TcIoTAlySP_Desc.AnalyticsStorageProviderInfo Info { get; set; }

		/* Methods */
		protected override void OnDispose()
		{
			this.Timestamp = DateTime.MinValue;
			this.Online = false;
			this.Name = null;
			this.Version = null;

			// The info object is disposed and dropped only when present.
			if(this.Info != null)
			{
				this.Info.Dispose();
				Info = null;
			}
		}
	}
}
