/*
 * Buffers recorded data in a chain of in-memory streams, each keyed by a rising index, and hands
 * each filled stream to a storage writer as an asynchronous write. A caller opens a stream with
 * CreateWriteTask, writes to CurrentWriteStream, submits it with WriteStreamToStore, and later
 * calls RemoveCompletedWriteTasks to dispose finished entries. WaitForAllTasks blocks on submitted
 * writes, and Close disposes everything left.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TwinCAT.Analytics.StorageProvider
{
    internal class WriteDataTaskList
    {
        private class WriteDataTask
        {
            public WriteDataTask(long key)
            {
                this.WriteStream = new System.IO.MemoryStream();
                this.Key = key;
            }

            public long Key { get; }
            public Task WriteTask { get; set; }
            public System.IO.MemoryStream WriteStream { get; }

            public void CloseWriteStream()
            {
                // Trims the stream to the written part and rewinds it for the reader: a stream of
                // length 500 at position 300 becomes length 300 at position 0.
                this.WriteStream.SetLength(this.WriteStream.Position);
                this.WriteStream.Seek(0, System.IO.SeekOrigin.Begin);
            }

            public void SetTask(Task task)
            {
                this.WriteTask = task;
            }
        }

        private Dictionary<long, WriteDataTask> list = new Dictionary<long, WriteDataTask>();
        /// <summary>
        /// Keys start at 1, so CurrentWriteStream is null until the first CreateWriteTask and again
        /// once the current entry has been removed.
        /// </summary>
        private long index = 0;

        public bool CurrentWriteStreamHasData
        {
            // CloseWriteStream sets Position back to 0, so a stream already submitted no longer
            // counts as having data and cannot be submitted twice.
            get { return this.CurrentWriteStream != null && this.CurrentWriteStream.Length > 0 && this.CurrentWriteStream.Position > 0; }
        }

        public System.IO.Stream CurrentWriteStream
        {
            get 
            {
                if(list.ContainsKey(index))
                {
                    return list[index].WriteStream;
                }

                return null;
            }
        }

        public int Count
        {
            get { return list.Count; }
        }

        public void CreateWriteTask()
        {
            this.index++;
            WriteDataTask task = new WriteDataTask(this.index);
            this.list.Add(this.index, task);
        }

        public void WriteStreamToStore(Storage.IDataStorageItemWriter DataStorageItem, long firstTimestamp, long lastTimestamp)
        {
            if (this.CurrentWriteStreamHasData)
            {
                this.list[this.index].CloseWriteStream();

                this.list[this.index].SetTask(DataStorageItem.AddData(firstTimestamp, lastTimestamp, this.list[this.index].WriteStream));
            }
        }

        public void WaitForAllTasks()
        {
            // Entries that were never submitted have no task and are skipped by OfType.
            Task.WaitAll(list.Select(x => x.Value.WriteTask).OfType<Task>().ToArray());
        }

        public void RemoveCompletedWriteTasks(string recorderAlias, string recorder)
        {
            // Keys are copied first because entries are removed inside the loop; entries without a
            // task, such as an unsubmitted current stream, stay.
            foreach (var key in this.list.Keys.ToList())
            {
                if (list[key].WriteTask != null && list[key].WriteTask.IsCompleted)
                {
                    if(list[key].WriteTask.IsFaulted)
                    {
                        Logger.ASP_Logging.LogServerError($"Recording Data Async Task Fault. [{recorderAlias} | {{{recorder}}}]");
                    }
                    list[key].WriteTask.Dispose();

                    list[key].WriteStream.Close();
                    list[key].WriteStream.Dispose();

                    this.list.Remove(key);
                }
            }
        }

        public void Close()
        {
            foreach(var writeT in this.list.Values)
            {
                if (writeT.WriteTask != null)
                {
                    writeT.WriteTask.Dispose();
                }
                if (writeT.WriteStream != null)
                {
                    writeT.WriteStream.Close();
                    writeT.WriteStream.Dispose();
                }
            }
            this.list.Clear();
        }
    }
}
