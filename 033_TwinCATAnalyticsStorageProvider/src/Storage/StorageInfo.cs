/*
 * Describes a data store by its paths, system ID, layout, topic, store and record IDs, and status.
 * GenerateKey joins the identifying fields into a string key that Equals, GetHashCode and callers
 * use to tell stores apart, and Clone copies every field and all paths.
 */
using System;
using System.Collections.Generic;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
	public class StorageInfo
	{
		public StorageInfo(string path, string topic, string layout, string systemID, string alias, long storeID = -1, int recID = -1, StorageStatus status = StorageStatus.Unknown)
			: this(path, storeID, recID, status)
		{
			Topic = topic;
			SystemID = systemID;
			Alias = alias;
			// A null, empty or unparseable layout leaves Guid.Empty.
			Guid l = Guid.Empty;
			if (!string.IsNullOrEmpty(layout))
			{
				Guid.TryParse(layout, out l);
			}
			Layout = l;
		}
		public StorageInfo(string path, long storeID = -1, int recID = -1, StorageStatus status = StorageStatus.Unknown)
		{
			StorageID = storeID;			
			DataStorePath = path;
			// The list starts with the primary path; Clone relies on entry 0 being that path and
			// copies only from index 1.
			DataStorePaths = new List<string>() { path };
			SystemID = string.Empty;
			Topic = string.Empty;
			Layout = Guid.Empty;
			Alias = string.Empty;
			RecordID = recID;
			Status = status;
		}

		public long StorageID { get; set; }
		public string SystemID { get; }
		public string Topic { get; }
		public Guid Layout { get; }
		public string Alias { get; protected set; }
		public int RecordID { get; set; }
		public string DataStorePath { get; protected set; }
		public List<string> DataStorePaths { get; }
		public StorageStatus Status { get; set; }

		/// <summary>
		/// Leaving a part out passes -1, which GenerateKey omits from the key.
		/// </summary>
		public string Key(bool withStoreID, bool withRecID)
		{
			long storeID = -1;
			int recID = -1;
			if (withStoreID)
			{
				storeID = this.StorageID;
			}
			if (withRecID)
			{
				recID = this.RecordID;
			}
			return GenerateKey(this.SystemID, this.Layout, this.Topic, storeID, recID);
		}

		public static string GenerateKey(string systemID, Guid layout, string topic, long storeID = -1, int recID = -1)
		{
			// System ID and topic are lower-cased, so keys ignore their case, and IDs are appended
			// only when above -1, e.g. "ABC", layout L, "Line1", store 3, record -1 gives
			// "abc#L#line1#3". A null system ID or topic throws.
			string key = systemID.ToLower();
			key += "#" + layout.ToString();
			key += "#" + topic.ToLower();
			if (storeID > -1)
			{
				key += "#" + storeID.ToString();
			}
			if (recID > -1)
			{
				key += "#" + recID.ToString();
			}
			return key;
		}

		public override string ToString()
		{
			return DataStorePath;
		}

		public override bool Equals(object obj)
		{
			StorageInfo info = obj as StorageInfo;
			// Equality and the hash both use the full key only.
			return info != null &&
				   string.Compare(this.Key(true, true), info.Key(true, true)) == 0;
		}

		/// <summary>
		/// StorageID and RecordID are settable, so changing either one changes the hash of an
		/// instance already held in a hash set or dictionary.
		/// </summary>
		public override int GetHashCode()
		{
			return this.Key(true, true).GetHashCode();
		}

		public StorageInfo Clone()
		{
			StorageInfo clone = new StorageInfo(this.DataStorePath, this.Topic, this.Layout.ToString(), this.SystemID, this.Alias, this.StorageID, this.RecordID, Status);
			// adding pathes
			for (int i = 1; i < this.DataStorePaths.Count; i++)
			{
				clone.DataStorePaths.Add(this.DataStorePaths[i]);
			}
			return clone;

		}
	}
}
