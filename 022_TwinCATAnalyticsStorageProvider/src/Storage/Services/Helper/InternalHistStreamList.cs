/*
 * Holds historical stream descriptions by key behind a lock. Removing or clearing entries disposes
 * their descriptions, and GetKeyByHistoricalID finds the key ending with a given historical id.
 */
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.Storage.Services.Helper
{
	public class InternalHistStreamList
	{
		/// <summary>
		/// Static, so all instances share one lock even though each has its own dictionary.
		/// </summary>
		private static object objStreamDictLock = new object();

		//*********** internal historical stream dictionary ***********************
		private Dictionary<string, TcIoTAlySPHistoricalStream_Desc> _streamInfoDict;
		public InternalHistStreamList()
		{
			_streamInfoDict = new Dictionary<string, TcIoTAlySPHistoricalStream_Desc>();
		}
		public void Add(string key, TcIoTAlySPHistoricalStream_Desc info)
		{
			lock (objStreamDictLock)
			{
				_streamInfoDict.Add(key, info);
			}
		}
		public void Delete(string key)
		{
			lock (objStreamDictLock)
			{
				if (_streamInfoDict.ContainsKey(key))
				{
					// The description is disposed before removal; an unknown key is ignored.
					_streamInfoDict[key].Dispose();
					_streamInfoDict.Remove(key);
				}
			}
		}
		public bool KeyExist(string key)
		{
			lock (objStreamDictLock)
			{
				return _streamInfoDict.ContainsKey(key);
			}
		}
		/// <summary>
		/// Get the result topic for the appropriated HistoricalID
		/// This is a workaround performance optimization for many esdLogger instances.
		/// </summary>
		/// <param name="historicalID">HistoricalID</param>
		/// <returns>resulttopic</returns>
		public string GetKeyByHistoricalID(long historicalID)
		{
			lock (objStreamDictLock)
			{
				// Linear scan returning the first key ending in '#' plus the id, or null; for id
				// 42, "a#42" matches but "a#142" does not.
				return _streamInfoDict.Keys.FirstOrDefault(k => k.EndsWith($"#{historicalID}"));
			}
		}
		public TcIoTAlySPHistoricalStream_Desc this[string key]
		{
			get
			{
				lock (objStreamDictLock)
				{
					if (_streamInfoDict.ContainsKey(key))
					{
						return _streamInfoDict[key];
					}
					return null;
				}
			}
		}
		public IEnumerable<TcIoTAlySPHistoricalStream_Desc> Values
		{
			get
			{
				// The lock is taken when enumeration starts and held until it ends or the
				// enumerator is disposed, so the caller's loop body runs under the lock.
				lock (objStreamDictLock)
				{
					foreach (var value in _streamInfoDict.Values)
					{
						yield return value;
					}
				}
			}
		}
		public int Count()
		{
			lock (objStreamDictLock)
			{
				return _streamInfoDict.Count;
			}
		}
		public void Clear()
		{
			lock (objStreamDictLock)
			{
				foreach (var item in _streamInfoDict.Values)
				{
					item.Dispose();
				}
				_streamInfoDict.Clear();
			}
		}
	}
}
