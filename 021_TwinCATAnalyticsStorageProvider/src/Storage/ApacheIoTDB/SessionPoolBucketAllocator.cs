/*
 * Hands out bucket keys so that at most maxPerBucket callers share each bucket for one connection
 * identity and group, and takes them back. Acquire and Release share one static table of
 * per-bucket counts, guarded by a single lock, and each Acquire should be paired with a Release
 * given the key it returned.
 */
namespace TwinCAT.Analytics.StorageProvider.Storage.ApacheIoTDB;

using System;
using System.Collections.Generic;

internal static class SessionPoolBucketAllocator
{
    private static readonly Dictionary<string, List<int>> _bucketCounts = new();
    private static readonly object _lock = new();

    /// <summary>
    /// Fills the lowest-numbered bucket that still has room; for example, with maxPerBucket 2 and
    /// counts [2,1] it returns bucket 1, and the counts become [2,2].
    /// </summary>
    public static string Acquire(string connectionIdentity, string groupName, int maxPerBucket)
    {
        if (maxPerBucket < 1)
        {
            maxPerBucket = 1;
        }

        string dictKey = DictKey(connectionIdentity, groupName);

        lock (_lock)
        {
            if (!_bucketCounts.TryGetValue(dictKey, out List<int>? counts))
            {
                counts = new List<int>();
                _bucketCounts[dictKey] = counts;
            }

            for (int i = 0; i < counts.Count; i++)
            {
                if (counts[i] < maxPerBucket)
                {
                    counts[i]++;
                    return BucketKey(connectionIdentity, groupName, i);
                }
            }

            // Every bucket is full, so a new bucket opens at the next index.
            counts.Add(1);
            return BucketKey(connectionIdentity, groupName, counts.Count - 1);
        }
    }

    /// <summary>
    /// Returns true when the released bucket drops to zero users; an unknown group or an unparsable
    /// key also returns true.
    /// </summary>
    public static bool Release(string connectionIdentity, string groupName, string bucketKey)
    {
        string dictKey = DictKey(connectionIdentity, groupName);

        lock (_lock)
        {
            if (!_bucketCounts.TryGetValue(dictKey, out List<int>? counts))
            {
                return true;
            }

            int idx = IndexFromBucketKey(groupName, bucketKey);
            if (idx < 0 || idx >= counts.Count)
            {
                return true;
            }

            counts[idx] = Math.Max(0, counts[idx] - 1);
            bool isEmpty = counts[idx] == 0;

            // The group entry is removed only once all of its buckets are empty, so the indexes of
            // buckets still in use stay stable.
            if (isEmpty && counts.TrueForAll(c => c == 0))
            {
                _bucketCounts.Remove(dictKey);
            }

            return isEmpty;
        }
    }

    private static string DictKey(string connectionIdentity, string groupName)
    {
        return connectionIdentity + "|" + groupName;
    }

    private static string BucketKey(string connectionIdentity, string groupName, int bucketIndex)
    {
        return $"{connectionIdentity}#{groupName}Bucket{bucketIndex}";
    }

    private static int IndexFromBucketKey(string groupName, string bucketKey)
    {
        string marker = "#" + groupName + "Bucket";
        int pos = bucketKey?.LastIndexOf(marker, StringComparison.Ordinal) ?? -1;
        if (pos < 0)
        {
            return -1;
        }

        if (!int.TryParse(bucketKey!.Substring(pos + marker.Length), out int index))
        {
            return -1;
        }

        return index;
    }
}
