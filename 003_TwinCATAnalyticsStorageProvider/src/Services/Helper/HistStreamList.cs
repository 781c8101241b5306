/*
 * A thread-safe dictionary of historical stream entries keyed by string. Removing an entry or
 * clearing the list also disposes the HistStreamInfo objects it held, and every access goes
 * through one lock.
 */
using TwinCAT.IoT.Communication.Client;

namespace TwinCAT.Analytics.StorageProvider.Services.Helper
{
	public class HistStreamList
	{
		/// <summary>
		/// Static, so this lock is shared by every HistStreamList instance, not just this one.
		/// </summary>
		private static object objStreamDictLock = new();

		private Dictionary<string, HistStreamInfo> _streamInfoDict;

		public HistStreamList()
		{
			_streamInfoDict = new Dictionary<string, HistStreamInfo>();
		}

		public void Add(string key, HistStreamInfo info)
		{
			lock (objStreamDictLock)
			{
				// Dictionary.Add throws on a duplicate key.
				_streamInfoDict.Add(key, info);
			}
		}

		public void Add(string key, int streamIndex, TcIoTAlySPHistoricalBinaryStreamClient client, string storePath = null)
		{
			Add(key, new HistStreamInfo(key, streamIndex, client, storePath));
		}

		public void Delete(string key)
		{
			lock (objStreamDictLock)
			{
				if (_streamInfoDict.ContainsKey(key))
				{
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

		public HistStreamInfo this[string key]
		{
			get
			{
				lock (objStreamDictLock)
				{
					if (_streamInfoDict.ContainsKey(key))
					{
						return _streamInfoDict[key];
					}
					// Returns null for an unknown key instead of throwing.
					return null;
				}
			}
		}

		public IEnumerable<HistStreamInfo> Values
		{
			get
			{
				// As an iterator, this takes the lock when enumeration starts and holds it until
				// enumeration ends or the enumerator is disposed.
				lock (objStreamDictLock)
				{
					foreach (var entry in _streamInfoDict.Values)
					{
						yield return entry;
					}
				}
			}
		}

		public void Clear()
		{
			lock (objStreamDictLock)
			{
				foreach (var stream in _streamInfoDict.Values)
				{
					stream.Dispose();
				}
				_streamInfoDict.Clear();
			}
		}
	}
}
