/*
 * Holds a slave's JSON-serializable status record (storage info, status, message and
 * identification string), with a clone that copies the storage and a dispose that releases it and
 * blanks the fields.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.Info
{
	public class SlaveInfo : IDisposable
	{
		public SlaveInfo()
		{
			// A new instance starts offline, with a placeholder message and empty identification,
			// and owns a fresh StorageInfo.
			Status = SlaveStatus.offline;
			StatusMessage = "No Message yet";
			IdentificationString = "";
			Storage = new StorageInfo();
		}

		public SlaveInfo(StorageInfo storageInfo, string identificationString, SlaveStatus status, string statusMessage)
		{
				Status = status;
				StatusMessage = statusMessage;
				IdentificationString = identificationString;
				Storage = storageInfo;
			}


		[ReadOnly(true)]
		[JsonProperty(PropertyName = "storage")]
		public StorageInfo Storage { get; set; }

		/// <summary>
		/// StringEnumConverter writes the status as its enum name rather than its number.
		/// </summary>
		[ReadOnly(true)]
		[JsonProperty(PropertyName = "status")]
		[JsonConverter(typeof(StringEnumConverter))]
		public SlaveStatus Status { get; set; }
		[ReadOnly(true)]
		[JsonProperty(PropertyName = "statusMessage")]
		public string StatusMessage { get; set; }
		[ReadOnly(true)]
		[JsonProperty(PropertyName = "identificationString")]
		public string IdentificationString { get; set; }

		public SlaveInfo Clone()
		{
			// Storage is copied through its own Clone.
			return new SlaveInfo(Storage.Clone(), IdentificationString, Status, StatusMessage);
		}

		/// <summary>
		/// Dispose method to dispose the SlaveInfo object.
		/// </summary>
		public void Dispose()
		{
			// Storage is disposed but the reference stays, while status becomes unknown and both
			// strings become empty.
			Storage.Dispose();
			Status = SlaveStatus.unknown;
			StatusMessage = string.Empty;
			IdentificationString = string.Empty;
		}
	}
}
