/*
 * Opens the data files listed in a FileTable ahead of a consumer and keeps up to bufferLength
 * opened files waiting in a concurrent queue. The constructor opens the first entry on the calling
 * thread. When there is more than one entry, it starts a worker thread that opens the remaining
 * entries in batches, waiting for each batch's tasks together. GetFiles dequeues and yields the
 * pairs and signals ReadEvent so the worker can refill the queue; when the queue is empty it waits
 * on WriteEvent until Completed is set. Dispose stops and joins the worker, then disposes any
 * files still queued.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.IoT.Communication.DataBase;

namespace TwinCAT.IoT.Communication.File
{
    internal class TcIoTAsyncFileLoaderEx : IDisposable
    {
        /// <summary>
        /// Each item pairs a table entry with its opened data file. Once an item is dequeued in
        /// GetFiles, disposing the file is up to the consumer; items still queued are disposed in
        /// Dispose.
        /// </summary>
        private ConcurrentQueue<Tuple<FileTableEntry, ITcIoTFile_Data>> OpenedFiles;
        private readonly TcIoTFileEx file;
        private readonly int bufferLength;
        private AutoResetEvent ReadEvent;
        private AutoResetEvent WriteEvent;
        private bool Completed;
        /// <summary>
        /// Index in files of the next entry to open; it moves forward only after a whole batch has
        /// been queued.
        /// </summary>
        private int CurrentIndex;
        private bool Stop;
        private FileTable files;
        /// <summary>
        /// Counts batches and is used only for the average batch size written to the trace on
        /// Dispose.
        /// </summary>
        private int EnqueCount = 0;
        private Thread loadThread;
        protected bool disposed;

        public TcIoTAsyncFileLoaderEx(FileTable files, TcIoTFileEx file, int bufferLength)
        {
            this.file = file;
            this.bufferLength = bufferLength;
            this.files = files;
            OpenedFiles = new ConcurrentQueue<Tuple<FileTableEntry, ITcIoTFile_Data>>();
            CurrentIndex = 0;
            if (files.Count > 0)
            {
                // Opens the first entry synchronously, so one file is ready before any thread
                // starts; if it fails, the exception reaches the constructor's caller.
                EnqueTuple(1);
            }
            // With zero or one entry nothing is left to load, so no events or thread are created;
            // GetFiles then skips the signalling through its null-conditional calls.
            if (files.Count <= 1)
            {
                Completed = true;
            }
            else
            {
                ReadEvent = new AutoResetEvent(false);
                WriteEvent = new AutoResetEvent(false);
                loadThread = new Thread(WorkerThread);
                loadThread.Start();
            }
        }

        private void WorkerThread()
        {
            while (!Stop)
            {
                while (OpenedFiles.Count < bufferLength && CurrentIndex < files.Count)
                {
                    if (Stop)
                    {
                        break;
                    }
                    // Batch size is the free queue space capped by the entries left, e.g.
                    // bufferLength 4, 1 queued, 10 entries and CurrentIndex 8 gives min(3, 2) = 2.
                    int count = Math.Min(bufferLength - OpenedFiles.Count, files.Count - CurrentIndex);
                    try
                    {
                        EnqueTuple(count);
                    }
                    catch (Exception ex)
                    {
                        // A file of this batch could not be opened, so loading ends here.
                        Trace.WriteLine($"Loading data files stopped: {ex}");
                        Stop = true;
                        break;
                    }
                    WriteEvent.Set();
                }
                if (Stop || CurrentIndex == files.Count)
                {
                    break;
                }
                // Sleeps until a consumer dequeues or 200 ms pass, then checks the queue level and
                // Stop again.
                ReadEvent.WaitOne(200);
            }
            // Set however the loop ends, including after an error, so GetFiles stops once the
            // queue drains.
            Completed = true;
        }

        private void EnqueTuple(int Count)
        {
            EnqueCount++;
            // ToArray starts every task of the batch before waiting, and all of them see the same
            // CurrentIndex.
            Task<Tuple<FileTableEntry, ITcIoTFile_Data>>[] tasks = CreateTuples(Count).ToArray();
            Tuple<FileTableEntry, ITcIoTFile_Data>[] tuples;
            try
            {
                tuples = Task.WhenAll(tasks).Result;
            }
            catch
            {
                // If any open fails, the files already opened by the other tasks of this batch are
                // never queued, so they are disposed here before the exception is rethrown.
                foreach (var t in tasks)
                {
                    if (t.Status == TaskStatus.RanToCompletion)
                    {
                        t.Result?.Item2?.Dispose();
                    }
                }
                throw;
            }
            foreach (var item in tuples)
            {
                OpenedFiles.Enqueue(item);
            }
            CurrentIndex += tuples.Length;
        }

        private IEnumerable<Task<Tuple<FileTableEntry, ITcIoTFile_Data>>> CreateTuples(int Count)
        {
            for (int i = 0; i < Count; i++)
            {
                // CurrentIndex is read while EnqueTuple enumerates this sequence, before it
                // advances it, so the batch covers the next Count entries.
                yield return CreateTuple(i + CurrentIndex);
            }
        }
        private async Task<Tuple<FileTableEntry, ITcIoTFile_Data>> CreateTuple(int index)
        {
            FileTableEntry entry = files[index];
            var f = await file.GetDataFileByNameAsync(entry.FileName);
            return new Tuple<FileTableEntry, ITcIoTFile_Data>(entry, f);
        }

        internal IEnumerable<Tuple<FileTableEntry, ITcIoTFile_Data>> GetFiles()
        {
            // Keeps polling while the worker may still add files or items remain in the queue.
            while (!Completed || !OpenedFiles.IsEmpty)
            {
                if (!OpenedFiles.IsEmpty)
                {
                    if (OpenedFiles.TryDequeue(out var tuple))
                    {
                        // Signals the worker before yielding, so refilling overlaps with the
                        // consumer's work on this file.
                        ReadEvent?.Set();
                        yield return tuple;
                    }
                }
                else
                {
                    // The 100 ms timeout makes sure Completed is checked again even if no signal
                    // arrives.
                    WriteEvent?.WaitOne(100);
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Trace.WriteLine($"AvgEnqueSize = {1.0 * CurrentIndex / EnqueCount}");
                    // Stop is set and ReadEvent signalled so the worker leaves its wait; it is
                    // joined before the events are disposed so it never uses a disposed event.
                    Stop = true;
                    ReadEvent?.Set();
                    loadThread?.Join();
                    ReadEvent?.Dispose();
                    WriteEvent?.Dispose();
                    // Disposes files the consumer never took.
                    while (!OpenedFiles.IsEmpty && OpenedFiles.TryDequeue(out var tuple))
                    {
                        tuple.Item2.Dispose();
                    }
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }


        ~TcIoTAsyncFileLoaderEx()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }
    }
}
