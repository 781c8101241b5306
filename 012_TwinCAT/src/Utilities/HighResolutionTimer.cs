/*
 * Measures elapsed time with a Stopwatch that keeps adding up across Start/Stop pairs and counts
 * each completed pair as a measurement. Every instance registers itself under its name in a static
 * concurrent dictionary, which GetTimer looks up first. Dispose takes the entry out of that
 * dictionary and marks the timer disposed. After that, some readers throw ObjectDisposedException
 * and others return zero.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using TwinCAT.Tracing;

namespace TwinCAT.Utilities;

/// <summary>
/// Provides high resolution timer functionality
/// </summary>
public class HighResolutionTimer : IDisposable
{
    /// <summary>
    /// Hashtable of timers
    /// </summary>
    static ConcurrentDictionary<string, HighResolutionTimer> timerHashtable = new ConcurrentDictionary<string, HighResolutionTimer>();

    private string name;             // timer name

    private bool running;            // true if timer is running

    /// <summary>
    /// Counts Stop calls that actually ended a run, and is the divisor for both averages.
    /// </summary>
    private int measurements;         // measurements

    private bool disposed;            // true if object has been removed from memory

    /// <summary>
    /// Always builds a new instance. If the name is already registered, the existing entry stays
    /// and the new timer is not in the dictionary.
    /// </summary>
    public static HighResolutionTimer CreateTimer(string name)
    {
        return new HighResolutionTimer(name);
    }

    /// <summary>
    /// Returns the registered timer for the name, or else creates one, which registers itself in
    /// its constructor.
    /// </summary>
    public static HighResolutionTimer GetTimer(string name)
    {
        HighResolutionTimer timer = null;
        if (!timerHashtable.TryGetValue(name, out timer))
        {
            return CreateTimer(name);
        }

        return timer;
    }

    private Stopwatch _stopWatch = new Stopwatch();

    public HighResolutionTimer(string name)
    {
        // TryAdd returns false and changes nothing when the name is already taken.
        timerHashtable.TryAdd(name, this);
        this.name = name;
        // Create the stopwatch instance
        _stopWatch = new Stopwatch();
    }

    public HighResolutionTimer()
    {
        // Increment the current ID
        int currentID = Interlocked.Increment(ref id);

        // The static id starts at 1 and is incremented before use, so the first unnamed timer gets
        // the key "Timer 2", the next "Timer 3", and so on.
        string key = "Timer " + currentID.ToString(System.Globalization.CultureInfo.CurrentCulture);

        timerHashtable.TryAdd(key, this);
        name = key;
        // Create the stopwatch instance
        _stopWatch = new Stopwatch();
    }

    public string Name
    {
        get
        {
            return name;
        }
    }

    public bool IsRunning
    {
        get
        {
            return running;
        }
    }

    /// <summary>
    /// Calling Start while the timer is running does nothing. Otherwise the stopwatch resumes, so
    /// time adds to earlier runs.
    /// </summary>
    public void Start()
    {
        if (running == false)
        {
            running = true;
            _stopWatch.Start();
        }
    }

    /// <summary>
    /// Stop only counts when the timer was running, so the sequence Start, Stop, Stop records one
    /// measurement.
    /// </summary>
    public void Stop()
    {
        if (running == true)
        {
            _stopWatch.Stop();

            running = false;
            measurements++;
        }
    }

    public void Clear()
    {
        if (disposed)
        {
            throw (new ObjectDisposedException("HighResolutionTimer " + name));
        }
        _stopWatch.Reset();
        running = false;
        measurements = 0;
    }

    public double AverageMilliseconds
    {
        get
        {
            if (disposed)
            {
                throw (new ObjectDisposedException("HighResolutionTimer " + name));
            }
            // This is floating-point division, e.g. 30 ms over 3 measurements gives 10. With no
            // measurements the result is NaN or infinity, not an exception.
            return (TotalMilliseconds / measurements);
        }
    }

    public TimeSpan Average
    {
        get
        {
            // This is integer division of ticks, so zero measurements throw DivideByZeroException.
            return (TimeSpan.FromTicks((Elapsed.Ticks / measurements)));
        }
    }

    public int Measurements
    {
        get
        {
            return measurements;
        }
    }

    public double TotalSeconds
    {
        get
        {
            if (disposed)
            {
                throw (new ObjectDisposedException("HighResolutionTimer " + name));
            }
            // ElapsedTicks counts stopwatch ticks, not TimeSpan ticks, so it must be divided by
            // Stopwatch.Frequency.
            return ((double)_stopWatch.ElapsedTicks / Stopwatch.Frequency);
        }
    }

    public double TotalMilliseconds
    {
        get
        {
            if (disposed)
            {
                return 0;
            }
            // For example, 25,000,000 ticks at a frequency of 10,000,000 give 2500 ms.
            return (ElapsedTicks * 1E3 / Stopwatch.Frequency);
        }
    }

    /// <summary>
    /// Elapsed ticks from the stopwatch
    /// </summary>
    public long ElapsedTicks
    {
        get
        {
            return _stopWatch.ElapsedTicks;
        }
    }

    public double TotalMicroSeconds
    {
        get
        {
            if (disposed)
            {
                return 0;
            }
            return (ElapsedTicks * 1E6 / Frequency);
        }
    }

    internal long VirtualTicks
    {
        get
        {
            if (disposed)
            {
                return 0;
            }
            // Rescales to 10,000,000 units per second, the TimeSpan tick size.
            return (ElapsedTicks * 10000000 / Frequency);
        }
    }

    /// <summary>
    /// Gets the elapsed time
    /// </summary>
    public TimeSpan Elapsed
    {
        get
        {
            if (disposed)
            {
                return TimeSpan.Zero;
            }
            return (_stopWatch.Elapsed);
        }
    }

    public void Report(string message)
    {
        // do nothing
    }

    public static void ReportAllAndClear()
    {
        // do nothing
    }

    public static long Frequency
    {
        get
        {
            return Stopwatch.Frequency;
        }
    }

    /// <summary>
    /// finalizer
    /// </summary>
    ~HighResolutionTimer()
    {
        // A timer still in the static dictionary stays reachable, so this only runs for timers
        // that are not registered. It leaves the dictionary alone.
        Dispose(false);
    }

    /// <summary>
    /// Performs application-defined tasks associated with freeing, 
    /// releasing, or resetting unmanaged resources.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// disposes the resource.
    /// </summary>
    /// <param name="disposing"></param>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Removes whatever entry holds this name. Removing a name that is absent has no
            // effect, so calling Dispose again does nothing harmful.
            timerHashtable.TryRemove(name, out var _);
        }
        disposed = true;
    }

    /// <summary>
    /// Shared by all unnamed timers and changed only through Interlocked.Increment.
    /// </summary>
    static int id = 1;
}
