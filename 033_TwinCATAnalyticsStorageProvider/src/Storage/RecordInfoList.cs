/*
 * Maps string keys to lists of records, taking one lock around every access.
 */
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
	public class RecordInfoList
	{
		/// <summary>
		/// Static, so all instances share this lock and serialize against each other.
		/// </summary>
		static object objRecordDictLock = new object();
		private Dictionary<string, List<RecordInfo>> _recordInfoDict = new Dictionary<string, List<RecordInfo>>();
		public RecordInfoList() {}

		public void AddOrUpdate(string key, List<RecordInfo> val)
		{
			lock (objRecordDictLock)
			{
				if (this._recordInfoDict.ContainsKey(key))
				{
					// Replaces the whole list; it does not merge.
					this._recordInfoDict[key] = val;
				}
				else
				{
					this._recordInfoDict.Add(key, val);
				}
			}
		}

		public void Delete(string key)
		{
			lock (objRecordDictLock)
			{
				if (this._recordInfoDict.ContainsKey(key))
				{
					this._recordInfoDict.Remove(key);
				}
			}
		}

		public bool KeyExist(string key)
		{
			lock (objRecordDictLock)
			{
				return this._recordInfoDict.ContainsKey(key);
			}
		}

		public bool RecordIDExist(string key, long recordID)
		{
			lock (objRecordDictLock)
			{
				if (this._recordInfoDict.ContainsKey(key))
				{
					return this._recordInfoDict[key].Any<RecordInfo>(r => r.RecordID == recordID);
				}
			}
			// Reached only when the key is absent.
			return false;
		}

		/// <summary>
		/// Throws KeyNotFoundException for an unknown key and returns the stored list itself, so
		/// any later use of that list happens outside the lock.
		/// </summary>
		public List<RecordInfo> GetRecords(string key)
		{
			lock (objRecordDictLock)
			{
				return _recordInfoDict[key];
			}
		}

		public void Clear()
		{
			lock (objRecordDictLock)
			{
				this._recordInfoDict.Clear();
			}
		}
	}
}
