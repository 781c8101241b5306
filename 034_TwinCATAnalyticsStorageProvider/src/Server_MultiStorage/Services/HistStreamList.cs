/*
 * Maps historical stream ids to HistStreamInfo entries, each built from a binary stream client and
 * a storage Guid, and guards every access with one lock. That lock object is static, so all
 * instances of the list share it. Delete and Clear dispose the entries they remove.
 */
namespace TwinCAT.Analytics.StorageProvider.Server_MultiStorage.Services;

using TwinCAT.Analytics.StorageProvider.Communication.Client;

public class HistStreamList
{
    private Dictionary<long, HistStreamInfo> _streamInfoDict;
    private static object objStreamDictLock = new object();
    public HistStreamList()
    {
        _streamInfoDict = new Dictionary<long, HistStreamInfo>();
    }
    public void Add(long histStreamId, HistStreamInfo info)
    {
        lock (objStreamDictLock)
        {
            // Dictionary.Add throws on a duplicate id, so callers can check KeyExist first.
            _streamInfoDict.Add(histStreamId, info);
        }
    }
    public void Add(long histStreamId,  HistoricalBinaryStreamClient client, Guid storageGuid)
    {
        this.Add(histStreamId, new HistStreamInfo(client, storageGuid, histStreamId));
    }

    public void Delete(long histStreamID)
    {
        lock (objStreamDictLock)
        {
            if (_streamInfoDict.ContainsKey(histStreamID))
            {

                // The entry is disposed before removal. An id that is not present is silently
                // ignored.
                _streamInfoDict[histStreamID].Dispose();
                _streamInfoDict.Remove(histStreamID);
            }
        }
    }
    public bool KeyExist(long histStreamId)
    {
        lock (objStreamDictLock)
        {
            return _streamInfoDict.ContainsKey(histStreamId);

        }
    }
    public HistStreamInfo this[long histStreamId]
    {
        get
        {
            lock (objStreamDictLock)
            {
                // Returns null for an unknown id instead of throwing.
                return this._streamInfoDict.ContainsKey(histStreamId) ? this._streamInfoDict[histStreamId] : null;
            }
        }
    }

    public IEnumerable<HistStreamInfo> Values
    {
        get
        {
            lock (objStreamDictLock)
            {
                // Being an iterator, this holds the lock from the first MoveNext until enumeration
                // ends or the enumerator is disposed.
                foreach (var item in _streamInfoDict)
                {
                    yield return item.Value;
                }
            }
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
