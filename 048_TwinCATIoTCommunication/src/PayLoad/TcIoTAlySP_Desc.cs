/*
 * Lists the storage providers found on the message bus as a JSON payload, each with GUID, service
 * type, data store type and comment. The nested info type is also used by instance descriptions,
 * and its ToString gives a display name for it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using TwinCAT.IoT.Communication.ADS;

namespace TwinCAT.IoT.Communication.PayLoad
{
	/// <summary>
	/// 	Description of messages enumerated at IoT Message Bus.
	/// </summary>
	public class TcIoTAlySP_Desc : JsonPayload
	{
		public TcIoTAlySP_Desc() : base()
		{
			StorageProvider = new List<AnalyticsStorageProviderInfo>();
		}

		/// <summary>
		/// Fills the provider list from the JSON text of the bytes.
		/// </summary>
		public TcIoTAlySP_Desc(Byte[] data) : base(data, false)
		{
			JsonConvert.PopulateObject(JsonString, this);
		}

		[JsonProperty(PropertyName = "storageProvider")]
		public List<AnalyticsStorageProviderInfo> StorageProvider { get; set; }

		protected override void OnDispose()
		{
			// Each provider entry is disposed before the list is cleared and dropped.
			if(this.StorageProvider != null)
			{
				foreach(AnalyticsStorageProviderInfo provider in StorageProvider)
				{
					provider.Dispose();
				}
				StorageProvider.Clear();
				StorageProvider = null;
			}
		}

		/// <summary>
		/// ReadOnly attributes keep these values from being edited when shown in a property grid.
		/// </summary>
		public class AnalyticsStorageProviderInfo : IDisposable
		{
			[JsonProperty(PropertyName = "providerGuid")]
			[ReadOnly(true)]
			public Guid ProviderGuid { get; set; }

			[JsonProperty(PropertyName = "serviceType")]
			[ReadOnly(true)]
			public String ServiceType { get; set; }

			[JsonProperty(PropertyName = "dataStoreType")]
			[ReadOnly(true)]
			public String DataStoreType { get; set; }

			[JsonProperty(PropertyName = "comment")]
			[ReadOnly(true)]
			public String Comment { get; set; }

			public AnalyticsStorageProviderInfo()
			{
				this.ProviderGuid = Guid.Empty;
				this.ServiceType = String.Empty;
				this.DataStoreType = String.Empty;
				this.Comment = String.Empty;
			}

			public AnalyticsStorageProviderInfo(Guid provider, String service, String datastore, String comment)
			{
				this.ProviderGuid = provider;
				this.ServiceType = service;
				this.DataStoreType = datastore;
				this.Comment = comment;
			}

			/// <summary>
			/// Prefers the comment as display text whenever one is set.
			/// </summary>
			public override string ToString()
			{
				return ToString(!String.IsNullOrEmpty(Comment));
			}

			/// <summary>
			/// With comment true and a non-empty Comment, returns the comment; otherwise it formats
			/// the service and store types, for example "TcAnalyticsStorageProvider [A | B]" for
			/// service A and store B.
			/// </summary>
			public string ToString(bool comment)
			{
				if(comment && !String.IsNullOrEmpty(Comment))
				{
					return Comment;
				}
				else
				{
					return String.Format("TcAnalyticsStorageProvider [{0} | {1}]", ServiceType, DataStoreType);
				}
			}

			/// <summary>
			/// Clears all fields, so a later ToString call gives the formatted text with empty
			/// types.
			/// </summary>
			public void Dispose()
			{
				this.ProviderGuid = Guid.Empty;
				this.ServiceType = null;
				this.DataStoreType = null;
				this.Comment = null;
			}
		}
	}
}
