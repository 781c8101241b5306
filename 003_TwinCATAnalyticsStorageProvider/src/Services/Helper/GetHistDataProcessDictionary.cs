/*
 * Keeps a keyed registry of historical-data read processes and passes control requests on to each
 * process's Reader. Create registers a process under a key, the control methods look that key up
 * and set flags or settings on its Reader, and Remove drops the entry. All members except the
 * constructor and Items take the same lock, so registration, removal and flag changes from
 * different threads run one at a time. The control methods do nothing when the key is unknown or
 * the process has no Reader.
 */
using System.Collections.Generic;

using TwinCAT.IoT;
using TwinCAT.IoT.Basic;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;

using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Process;
using TwinCAT.Analytics.StorageProvider.Statistic;
using TwinCAT.Analytics.StorageProvider.Serialization;

using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.Services.Helper
{
    internal class GetHistDataProcessDictionary
    {
        /// <summary>
        /// Guards HistoricalDataDict, since Dictionary is not thread-safe; the add, remove, lookup
        /// and control methods all hold it while they touch the dictionary.
        /// </summary>
        readonly object objGetHistoricalDataReaderDictLock = new object();
        readonly Dictionary<string, GetHistoricalDataProcess> HistoricalDataDict = new Dictionary<string, GetHistoricalDataProcess>();

        public GetHistDataProcessDictionary()
        {
        }

        /// <summary>
        /// Returns the dictionary's live Values view, not a copy, so entries added or removed later
        /// show up in it.
        /// </summary>
        public IEnumerable<GetHistoricalDataProcess> Items 
        {
            get
            {
                return HistoricalDataDict.Values;
            }
        }

        public bool Exist(string key)
        {
			lock (objGetHistoricalDataReaderDictLock)
			{
                return HistoricalDataDict.ContainsKey(key);
			}
        }

        public GetHistoricalDataProcess Create(string key)
        {
            // The process is built outside the lock, so only the insertion is serialized.
            // Dictionary.Add throws ArgumentException when the key is already registered.
            var process = new GetHistoricalDataProcess();
            lock (objGetHistoricalDataReaderDictLock)
            {
                HistoricalDataDict.Add(key, process);
            }
            return process;
        }

        public void Remove(string key)
        {
            lock (objGetHistoricalDataReaderDictLock)
            {
                // A null key is filtered out because ContainsKey throws ArgumentNullException on
                // null. An unknown key is a silent no-op.
                if ((key != null) && HistoricalDataDict.ContainsKey(key))
                {
                    HistoricalDataDict.Remove(key);
                }
            }
        }

        public void Cancel(string key)
        {
            lock (objGetHistoricalDataReaderDictLock)
            {
                // This only sets the Canceled flag. The entry stays registered until Remove is
                // called for the same key.
                if (HistoricalDataDict.ContainsKey(key) && (HistoricalDataDict[key].Reader != null))
                {
                    HistoricalDataDict[key].Reader.Canceled = true;
                }
            }
        }

        public void CancelAll()
        {
            lock (objGetHistoricalDataReaderDictLock)
            {
                foreach (var item in HistoricalDataDict.Values)
                {
                    if (item.Reader != null)
                    {
                        item.Reader.Canceled = true;
                    }
                }
            }
        }

        public void Pause(string key)
        {
            lock (objGetHistoricalDataReaderDictLock)
            {
                // Pause and Continue only toggle the Paused flag. Continue on a reader that was
                // never paused just writes false again.
                if (HistoricalDataDict.ContainsKey(key) && (HistoricalDataDict[key].Reader != null))
                {
                    HistoricalDataDict[key].Reader.Paused = true;
                }
            }
        }

        public void Continue(string key)
        {
            lock (objGetHistoricalDataReaderDictLock)
            {
                if (HistoricalDataDict.ContainsKey(key) && (HistoricalDataDict[key].Reader != null))
                {
                    HistoricalDataDict[key].Reader.Paused = false;
                }
            }
        }

        public void Stop(string key)
        {
            lock (objGetHistoricalDataReaderDictLock)
            {
                if (HistoricalDataDict.ContainsKey(key) && (HistoricalDataDict[key].Reader != null))
                {
                    // Unlike Cancel, Stop also clears Paused, so a paused reader does not stay
                    // paused while it is being canceled.
                    HistoricalDataDict[key].Reader.Paused = false;
                    HistoricalDataDict[key].Reader.Canceled = true;
                }
            }
        }

        public void Restart(string key, long restartTimestamp, long userSampleTime)
        {
            lock (objGetHistoricalDataReaderDictLock)
            {
                if (HistoricalDataDict.ContainsKey(key) && (HistoricalDataDict[key].Reader != null))
                {
                    HistoricalDataDict[key].Reader.Restart(restartTimestamp, userSampleTime);
                }
            }
        }

        public void Update(string key, int maxSampleCount, int maxPackageSize_kb, int sendDuration_ms)
        {
            lock (objGetHistoricalDataReaderDictLock)
            {
                if (HistoricalDataDict.ContainsKey(key) && (HistoricalDataDict[key].Reader != null))
                {
                    // Sample count and package size are passed on unchecked.
                    HistoricalDataDict[key].Reader.MaxStreamSampleCountTo = maxSampleCount;
                    HistoricalDataDict[key].Reader.MaxStreamDataLengthKB = maxPackageSize_kb;
                    // The send duration has a floor of 50 ms: 20 becomes 50, 50 stays 50 through
                    // the else branch, and 200 stays 200.
                    if (sendDuration_ms > 50)
                    {
                        HistoricalDataDict[key].Reader.SendDuration_ms = sendDuration_ms;
                    }
                    else
                    {
                        HistoricalDataDict[key].Reader.SendDuration_ms = 50;
                    }
                }
            }
        }
    }
}
