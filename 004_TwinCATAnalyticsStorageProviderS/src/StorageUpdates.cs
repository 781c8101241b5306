/*
 * Collects pending change entries for records and recordings in a concurrent dictionary keyed by
 * each entry's Key(), so a later entry for the same key replaces the earlier one. Record updates
 * with status UnChanged are dropped. Recording-level updates are stored as UnChanged entries that
 * wrap a RecordInfo built from the recording. GetStorageUpdates drains the map, and
 * GetGroupedStorageUpdates splits the drained entries by recording. A separate set records the
 * storage ids created during this session.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public class StorageUpdates
    {
        private readonly ConcurrentDictionary<string, RecordInfo_Status> _storageEvents = new ConcurrentDictionary<string, RecordInfo_Status>();



        public bool HasChanges => !_storageEvents.IsEmpty;

        private readonly ConcurrentDictionary<long, byte> _storagesCreatedThisSession = new ConcurrentDictionary<long, byte>();

        public void MarkStorageCreatedThisSession(long storageId)
        {
            // Ids of zero or below are ignored. The byte value is unused; the dictionary serves as
            // a concurrent set.
            if (storageId > 0)
                _storagesCreatedThisSession[storageId] = 0;
        }

        public bool WasStorageCreatedThisSession(long storageId)
        {
            return _storagesCreatedThisSession.ContainsKey(storageId);
        }

        public void AddStorageUpdate(RecordInfo_Status info)
        {
            if (info.Status != RecordStatus.UnChanged)
                AddStorageEvent(info);
        }

        public void AddStorageUpdate(RecordInfo info, RecordStatus status)
        {
            if (status != RecordStatus.UnChanged)
                AddStorageEvent(new RecordInfo_Status(info, status));
        }

        // this is for storage Clean up purge Deleted Info, to publish info about deleted records
        public virtual void AddDeletedRecordPlaceholder(long recordId, HistoricalRecordingInfo recordingInfo)
        {
            // The placeholder has an empty name, a cycle time of zero and no location; only the id
            // and the recording matter for the Deleted entry.
            AddStorageUpdate(new RecordInfo(recordId, string.Empty, false, 0, recordingInfo, null), RecordStatus.Deleted);
        }

        public void AddStorageUpdate(HistoricalRecordingInfo info)
        {
            AddStorageEvent(info);
        }

        public void AddStorageUpdates(List<HistoricalRecordingInfo> infoList)
        {
            foreach (var info in infoList)
                AddStorageEvent(info);
        }

        private void AddStorageEvent(HistoricalRecordingInfo info)
        {
            // Recording entries skip the UnChanged filter because they call the private
            // AddStorageEvent directly.
            AddStorageEvent(new RecordInfo_Status(new RecordInfo(info), RecordStatus.UnChanged));
        }

        private void AddStorageEvent(RecordInfo_Status info)
        {
            // Last write wins: an existing entry under the same key is replaced, not merged.
            _storageEvents.AddOrUpdate(info.Key(), info, (_, __) => info);
        }

        public List<RecordInfo_Status> GetStorageUpdates()
        {
            var items = new List<RecordInfo_Status>();

            // Takes a snapshot of the keys first and then removes each key atomically. An entry
            // added under a new key meanwhile stays for the next call, and no entry is returned
            // twice.
            foreach (var key in _storageEvents.Keys.ToList())
            if(_storageEvents.TryRemove(key, out var entry) && entry != null)
                    items.Add(entry);

            return items;
        }

        public IEnumerable<string> PeekKeys()
        {
            return _storageEvents.Keys.ToList();
        }

        public IEnumerable<HistoricalRecordingInfo> PeekInfos()
        {
            return _storageEvents.Values.Select(v => v.HistoricalRecordingInfo).ToList();
        }

        /// <summary>
        /// This is an iterator, so the drain runs only when enumeration starts, and each new
        /// enumeration drains again.
        /// </summary>
        public IEnumerable<List<RecordInfo_Status>> GetGroupedStorageUpdates()
        {
            var items = GetStorageUpdates();
            if (!items.Any())
                yield break;

            // One list per recording StatusKey, in order of first appearance.
            foreach (var group in items.GroupBy(u => u.HistoricalRecordingInfo.StatusKey()))
                yield return group.ToList();
        }

    }
}
