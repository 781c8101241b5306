/*
 * Buffers streams for a consumer. The constructor queues the item's GetStreamData on the thread
 * pool with this reader as its first argument, AddStreams fills a queue, and GetData drains that
 * queue one stream at a time as bytes. The flags DoneEvent, Canceled and Paused are shared with
 * that worker without locks, and DoneEvent together with an empty queue means the end. Restart
 * cancels, waits for DoneEvent, clears the queue and queues the worker again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public class DataStorageReader : IDisposable
    {
        IDataStorageItemReader _Item;
        /// <summary>
        /// Polled, never awaited: Restart waits on it and GetData reads it, and this class only
        /// ever resets it to false.
        /// </summary>
        public bool DoneEvent;
        readonly object dataLock = new object();
        private Guid _layout;
        /// <summary>
        /// Kept so Restart can queue the worker again with the same arguments.
        /// </summary>
        private long _startTimestamp;
        private long _endTimestamp;
        private int _recordId;
        private List<TcIoTSymbol> _symList;

        public DataStorageReader(IDataStorageItemReader item, long startTimestamp, long endTimestamp, int recordId, List<TcIoTSymbol> symList, long userSampleTime, Guid layout)
        {
            _Item = item;
            DoneEvent = false;

            // default settings
            SendDuration_ms = 50;
            MaxStreamDataLengthKB = 200;
            MaxStreamSampleCountFrom = 500;
            MaxStreamSampleCountTo = 5000;
            MaxStreamSampleCountStep = 500;

            _Item.TraceMsgSend += _Item_TraceMsgSend;

            _recordId = recordId;
            _symList = symList;
            _startTimestamp = startTimestamp;
            _endTimestamp = endTimestamp;
            _layout = layout;
            this.rawStreamQueue = new TcIoTStreamQueue(dataLock);
            this.rawStreamQueue.SortCount = 3;
            EndOfData = false;

            // The worker starts only after the fields and the queue are assigned, so its first
            // AddStreams finds the queue.
            ThreadPool.QueueUserWorkItem(_Item.GetStreamData, new object[] { this, startTimestamp, endTimestamp, recordId, symList, userSampleTime, layout });
        }

        public event EventHandler<TraceMsgEventArgs> TraceMsgSend;

        public int MaxStreamDataLengthKB { get; set; }
        public int MaxStreamSampleCountFrom { get; set; }
        public int MaxStreamSampleCountTo { get; set; }
        public int MaxStreamSampleCountStep { get; set; }
        public int SendDuration_ms { get; set; }

        public TcIoTBinaryStreamHeader Header { get; set; }

        public bool EndOfData { get; internal set; }

        public bool Canceled { get; set; }

        public bool Paused { get; set; }

        public bool Restarting { get; set; }

        private bool pause = false;

        /// <summary>
        /// Hysteresis on queue length: 100 or more turns pausing on, 20 or fewer turns it off, and
        /// in between the last state holds, e.g. 100 → true, then 50 → still true, then 20 → false.
        /// Paused returns true without touching that state.
        /// </summary>
        public bool PauseReading
        {
            get
            {
                if (Paused)
                    return Paused;

                if (rawStreamQueue.Count >= 100)
                    pause = true;

                if (rawStreamQueue.Count <= 20)
                    pause = false;

                return pause;
            }
        }

        /// <summary>
        /// Canceled ends GetData's wait loop, and the queue is cleared only once DoneEvent is seen.
        /// A restartTimestamp of zero or less restarts at the original start. Restarting is false
        /// again as soon as the new call is queued.
        /// </summary>
        public void Restart(long restartTimestamp, long userSampleTime)
        {
            Restarting = true;
            Canceled = true;
            Paused = false;
            // Polls every 100 ms with no timeout.
            while(!DoneEvent)
                Thread.Sleep(100);
            Canceled = false;
            DoneEvent = false;
            this.Clean();
            EndOfData=false;

            ThreadPool.QueueUserWorkItem(_Item.GetStreamData, new object[] { this, (restartTimestamp<=0?_startTimestamp:restartTimestamp), _endTimestamp, _recordId, _symList, userSampleTime, _layout });
            Restarting = false;
        }

        private TcIoTStreamQueue rawStreamQueue;

        /// <summary>
        /// GetData disposes each stream it reads, so the reader owns a stream once it is added.
        /// </summary>
        public void AddStreams(TcIoTStream stream)
        {
            this.rawStreamQueue.Enqueue(stream);
        }

        /// <summary>
        /// Returns one stream's bytes, or null when paused, canceled, at the end or after an
        /// exception. It polls every 50 ms until a stream arrives, Canceled is set, or DoneEvent is
        /// true with an empty queue.
        /// </summary>
        public byte[] GetData()
        {
            try
            {
                if (Paused)
                    Thread.Sleep(500);
                else
                {                   
                    TcIoTStream raw = null;
                    do
                    {
                        if (this.rawStreamQueue.TryDequeue(out raw, DoneEvent))
                            break;

                        Thread.Sleep(50);

                        if (DoneEvent && this.rawStreamQueue.Count == 0)
                            break;
                    }
                    while (!Canceled);
                    if (raw != null)
                    {
                        byte[] stData = raw.Read(0, (int)raw.DataLength);
                        raw.Dispose();

                        return stData;
                    }
                    else
                    {
                        // A null caused by cancellation alone leaves EndOfData false.
                        if (DoneEvent && this.rawStreamQueue.Count == 0)
                        {
                            EndOfData = true;
                        }
                    }
                }

            }
            catch (Exception exp)
            {
                // Exceptions are not rethrown; they become a trace message and the call returns
                // null.
                OnTraceMsgSend(string.Format("{0} | {1}", exp.Message, exp.StackTrace));
            }

            return null;

        }


        private void Clean()
        {
            if (this.rawStreamQueue != null)
                this.rawStreamQueue.Clear();
        }

        protected void OnTraceMsgSend(string msg)
        {
            if (TraceMsgSend != null)
            {
                this.TraceMsgSend.Invoke(this, new TraceMsgEventArgs(msg));
            }
        }

        private void _Item_TraceMsgSend(object sender, TraceMsgEventArgs e)
        {
            OnTraceMsgSend(e.Message);
        }

        #region IDisposable Support
        private bool disposedValue = false;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Clean();
                    if (rawStreamQueue != null)
                        this.rawStreamQueue.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
