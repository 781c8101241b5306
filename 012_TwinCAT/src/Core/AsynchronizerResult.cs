using System.ComponentModel;
using System.Threading;
using System;

namespace TwinCAT.Core;

/// <summary>
/// A call started by <see cref="Asynchronizer.BeginInvoke"/>. <see cref="DoInvoke"/> runs the delegate,
/// keeps its return value, signals <see cref="AsyncWaitHandle"/> and then calls the callback.
/// </summary>
public class AsynchronizerResult : IAsyncResult
{
    private readonly Delegate _method;
    private readonly object[] _args;
    private readonly AsyncCallback _callback;
    private readonly ISynchronizeInvoke _owner;
    private readonly SynchronizationContext _syncControl;
    private readonly ManualResetEvent _done = new ManualResetEvent(false);
    private volatile bool _completed;

    public AsynchronizerResult(Delegate method, object[] args, AsyncCallback asyncCallback, object asyncState,
                               ISynchronizeInvoke owner, SynchronizationContext syncControl)
    {
        if (method == null) throw new ArgumentNullException("method");
        _method = method;
        _args = args;
        _callback = asyncCallback;
        AsyncState = asyncState;
        _owner = owner;
        _syncControl = syncControl;
    }

    /// <summary>
    /// Runs the delegate (the <see cref="WaitCallback"/> of the thread pool work item).
    /// </summary>
    public void DoInvoke(object state)
    {
        try
        {
            MethodReturnedValue = _method.DynamicInvoke(_args);
        }
        finally
        {
            _completed = true;
            _done.Set();
        }

        if (_callback == null) return;
        // The callback runs on the synchronization context if one is given, else through the owner.
        if (_syncControl != null)
        {
            _syncControl.Post(_ => _callback(this), null);
        }
        else if (_owner != null && _owner.InvokeRequired)
        {
            _owner.Invoke(_callback, new object[] { this });
        }
        else
        {
            _callback(this);
        }
    }

    /// <summary>
    /// The value the delegate returned (null until it has finished).
    /// </summary>
    public object MethodReturnedValue { get; private set; }

    public object AsyncState { get; }

    public WaitHandle AsyncWaitHandle
    {
        get { return _done; }
    }

    public bool CompletedSynchronously
    {
        get { return false; }
    }

    public bool IsCompleted
    {
        get { return _completed; }
    }
}
