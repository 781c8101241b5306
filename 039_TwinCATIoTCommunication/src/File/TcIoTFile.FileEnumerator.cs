/*
 * Opens the data files listed in a FileTable ahead of their consumer, so the next file is usually
 * ready when it is needed. The constructor opens the first file synchronously. With more than one
 * entry it also starts a worker thread that opens further files in concurrent batches, topping the
 * queue up toward bufferLength. GetFiles drains the queue in table order, and the two
 * AutoResetEvents let consumer and worker wake each other. Dispose stops the worker and releases
 * files never handed out.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using TwinCAT.IoT.Communication.DataBase;
using System;
using System.Threading.Tasks;

namespace TwinCAT.IoT.Communication.File;

internal class TcIoTAsyncFileLoader : IDisposable
{
    /// <summary>
    /// Files opened but not yet handed out by GetFiles; the loader owns them until they are
    /// dequeued.
    /// </summary>
    private ConcurrentQueue<Tuple<FileTableEntry, ITcIoTFile_Data>> OpenedFiles;
    private readonly TcIoTFile file;
    private readonly int bufferLength;
    /// <summary>
    /// ReadEvent is set by the consumer after a dequeue to wake the worker for a refill; WriteEvent
    /// is set by the worker after a batch so a waiting consumer rechecks the queue. Both stay null
    /// when there are fewer than two files.
    /// </summary>
    private AutoResetEvent ReadEvent;
    private AutoResetEvent WriteEvent;
    /// <summary>
    /// Tells GetFiles that no more files will arrive; set by the worker when it exits, or in the
    /// constructor when there is no worker.
    /// </summary>
    private bool Completed;
    /// <summary>
    /// Table index of the next file to open.
    /// </summary>
    private int CurrentIndex;
    private bool Stop;
    private Thread worker;
    private FileTable files;
    private int EnqueCount;

    protected bool disposed = false;

    public TcIoTAsyncFileLoader(FileTable files, TcIoTFile file, int bufferLength)
    {
        this.file = file;
        this.bufferLength = bufferLength;
        this.files = files;

        OpenedFiles = new ConcurrentQueue<Tuple<FileTableEntry, ITcIoTFile_Data>>();
        CurrentIndex = 0;

        // Opening the first file here means a failure to open it throws from the constructor
        // instead of quietly ending the worker.
        if (files.Count > 0)
        {
            EnqueTuple(1);
        }
        // With zero or one entries everything is already queued, so no worker or events are
        // needed.
        if (files.Count > 1)
        {
            ReadEvent = new AutoResetEvent(false);
            WriteEvent = new AutoResetEvent(false);
            worker = new Thread(WorkerThread);
            worker.Start();
        }
        else
        {
            Completed = true;
        }

    }

    private void WorkerThread()
    {
        while (!Stop && CurrentIndex < files.Count)
        {
            while (OpenedFiles.Count < bufferLength && CurrentIndex < files.Count)
            {
                if (Stop)
                {
                    break;
                }
                // Example: bufferLength 4, one file queued, 10 files and CurrentIndex 1 gives
                // min(3, 9) = 3, so indexes 1 to 3 are opened together.
                int LeftCount = Math.Min(bufferLength - OpenedFiles.Count, files.Count - CurrentIndex);
                try
                {
                    EnqueTuple(LeftCount);
                }
                catch (Exception ex)
                {
                    // A file of this batch could not be opened, so loading ends here.
                    System.Diagnostics.Trace.WriteLine($"Loading data files stopped: {ex}");
                    Stop = true;
                    break;
                }
                WriteEvent.Set();
            }

            if (!Stop && CurrentIndex != files.Count)
            {
                // Waits for the consumer to take a file; the 200 ms timeout makes the loop recheck
                // Stop and the queue even without a signal.
                ReadEvent.WaitOne(200);
            }

        }
        Completed = true;
    }

    private void EnqueTuple(int Count)
    {
        EnqueCount++;

        // Wait until all this file tasks are completed
        Task<Tuple<FileTableEntry, ITcIoTFile_Data>>[] tasks = CreateTuples(Count).ToArray();
        Tuple<FileTableEntry, ITcIoTFile_Data>[] TaskTuples;
        try
        {
            // The files of a batch open concurrently; Result blocks until all are done and
            // rethrows any failure wrapped in an AggregateException.
            TaskTuples = Task.WhenAll(tasks).Result;
        }
        catch
        {
            // Files of this batch that did open are disposed, since they are never enqueued.
            foreach (var task in tasks)
            {
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    task.Result?.Item2?.Dispose();
                }
            }
            throw;
        }

        // Enqueue them into the list of opened files.
        foreach (var tuple in TaskTuples)
        {
            OpenedFiles.Enqueue(tuple);
        }
        // Advanced only after enqueueing. CreateTuples reads CurrentIndex while ToArray enumerates
        // it, so a batch covers CurrentIndex to CurrentIndex + Count - 1.
        CurrentIndex += TaskTuples.Length;
    }

    private IEnumerable<Task<Tuple<FileTableEntry, ITcIoTFile_Data>>> CreateTuples(int Count)
    {
        for (int i = 0; i < Count; i++)
        {
            yield return CreateTuple(i + CurrentIndex);
        }
    }

    private async Task<Tuple<FileTableEntry, ITcIoTFile_Data>> CreateTuple(int index)
    {
        FileTableEntry Entry = files[index];
        // ConfigureAwait(false) keeps the continuation off the caller's context, which matters
        // because EnqueTuple blocks on the result.
        var DataFile = await file.GetDataFileByNameAsync(Entry.FileName).ConfigureAwait(false);
        return new Tuple<FileTableEntry, ITcIoTFile_Data>(Entry, DataFile);
    }

    internal IEnumerable<Tuple<FileTableEntry, ITcIoTFile_Data>> GetFiles()
    {
        // Runs until the worker is finished and the queue is empty; a file dequeued here is no
        // longer disposed by this loader.
        while (!Completed || !OpenedFiles.IsEmpty)
        {
            if (!OpenedFiles.IsEmpty)
            {
                if (OpenedFiles.TryDequeue(out var tuple))
                {
                    ReadEvent?.Set();
                    yield return tuple;
                }
            }
            else
            {
                // Null when there is no worker; Completed is then already true, so an empty queue
                // ends the loop instead of spinning.
                WriteEvent?.WaitOne(100);

            }

        }
    }


    protected virtual void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }

        if (disposing)
        {
            // Stop is set and ReadEvent signalled so the worker leaves its wait at once; Join
            // comes before disposing the events so the worker never touches a disposed event.
            Stop = true;

            ReadEvent?.Set();
            worker?.Join();
            ReadEvent?.Dispose();
            WriteEvent?.Dispose();

            // Only files still queued are disposed here; files already yielded are left to the
            // consumer.
            while (!OpenedFiles.IsEmpty && OpenedFiles.TryDequeue(out var result))
            {
                result.Item2.Dispose();
            }
        }

        disposed = true;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer only marks the loader disposed; it does not touch the worker, events or files.
    /// </summary>
    ~TcIoTAsyncFileLoader()
    {
        Dispose(false);
    }
}
