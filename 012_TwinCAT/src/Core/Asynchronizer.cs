/*
 * ISynchronizeInvoke implementation that runs delegates on the thread pool. BeginInvoke bundles
 * the method, its arguments, and the callback and state fixed at construction into an
 * AsynchronizerResult and queues its DoInvoke. EndInvoke waits on that result's handle and returns
 * MethodReturnedValue, or null on timeout. Invoke runs the delegate synchronously on the calling
 * thread, and InvokeRequired is always false.
 */
using System.ComponentModel;
using System.Threading;
using System;

namespace TwinCAT.Core;

public class Asynchronizer : ISynchronizeInvoke
{
    protected object state;
    protected AsyncCallback asyncCallback;
    protected SynchronizationContext syncControl;

    public bool InvokeRequired
    {
        get { return false; }
    }

    public IAsyncResult BeginInvoke(Delegate method, object[] args)
    {
        AsynchronizerResult res = new AsynchronizerResult(method, args, asyncCallback, state, this, syncControl);
        ThreadPool.QueueUserWorkItem(new WaitCallback(res.DoInvoke));
        return res;
    }

    public object EndInvoke(IAsyncResult result)
    {
        AsynchronizerResult res = (AsynchronizerResult)result;
        // Waits at most 20000 ms (20 s); if the handle is not signalled by then, the method
        // returns null.
        if (res.AsyncWaitHandle.WaitOne(20000, false))
        {
            return (bool)res.MethodReturnedValue;
        }

        return null;
    }

    /// <summary>
    /// timeout is in milliseconds, and -1 waits indefinitely. The value is returned uncast, or null
    /// if the wait expires.
    /// </summary>
    public object EndInvoke(IAsyncResult result, int timeout)
    {
        AsynchronizerResult res = (AsynchronizerResult)result;
        if (res.AsyncWaitHandle.WaitOne(timeout, false))
        {
            return res.MethodReturnedValue;
        }
		
        return null;
    }

    public object Invoke(Delegate method, object[] args)
    {
        if (method == null) throw new ArgumentNullException("method");
		
        // DynamicInvoke runs the delegate on the calling thread, so an exception it throws arrives
        // wrapped in a TargetInvocationException.
        return method.DynamicInvoke(args);
    }

    public Asynchronizer(SynchronizationContext control, AsyncCallback callback, object asyncState)
    {
        asyncCallback = callback;
        state = asyncState;
        syncControl = control;
    }
}
