using System;
using System.Threading;

namespace TwinCAT.Core
{
  /// <summary>
  /// Wrapper around <see cref="AsyncUtil"/>.
  /// </summary>
  public class Synchronizer
  {
    #region Fields

    /// <summary>
    /// Null is allowed here and makes Invoke run every handler directly on the calling thread.
    /// </summary>
    SynchronizationContext _control;

    #endregion

    #region Ctor

    /// <summary>
    /// Instantiates the <see cref="Synchronizer"/>
    /// </summary>
    /// <param name="control">Synchronization context of the target thread</param>
    public Synchronizer(SynchronizationContext control)
    {
      _control = control;
    }

    /// <summary>
    /// Wrapper around <see cref="AsyncUtil.InvokeDelegateOnCorrectThread(Delegate, object[], SynchronizationContext)"/>.
    /// </summary>
    /// <param name="method"></param>
    /// <param name="args"></param>
    public void Invoke(Delegate method, object[] args)
    {
      AsyncUtil.InvokeDelegateOnCorrectThread(method, args, _control);
    }

    #endregion
  }

  /// <summary>
  /// Helpers to invoke delegates on a specific thread.
  /// </summary>
  public static class AsyncUtil
  {
    /// <summary>
    /// Invokes synchronously a <see cref="Delegate"/> on any <see cref="Thread"/>.
    /// </summary>
    /// <param name="method">The <see cref="Delegate"/> instance</param>
    /// <param name="args">Delegate arguments</param>
    public static void InvokeDelegateOnCorrectThread(Delegate method, object[] args)
    {
      // A null delegate is a no-op, so callers can pass an event field with no subscribers.
      if (method != null)
      {
        // Execute all invocations individually
        foreach (Delegate evt in method.GetInvocationList())
        {
          // Each handler gets the same args array; an exception from one handler stops the
          // remaining ones from running.
          evt.DynamicInvoke(args);
        }
      }

    }

    /// <summary>
    /// Invokes synchronously a <see cref="Delegate"/> on the <see cref="Thread"/> of the 
    /// <see cref="SynchronizationContext"/> instance.
    /// </summary>
    /// <param name="method">The <see cref="Delegate"/> instance</param>
    /// <param name="args">Delegate arguments</param>
    /// <param name="synchronizer">Object working on the correct thread</param>
    public static void InvokeDelegateOnCorrectThread(Delegate method, object[] args, SynchronizationContext synchronizer)
    {
      if (method != null)
      {
        if ((synchronizer == null))
        {
          // Without a context this falls back to a direct call on the current thread.
          InvokeDelegateOnCorrectThread(method, args);
        }
        else
        {
          // Execute all invocations individually
          Delegate[] evtList = method.GetInvocationList();
          for (int i = 0; i < evtList.Length; i++)
          {
            Delegate del = evtList[i];
            // Capturing the per-iteration local keeps each callback bound to its own handler, not
            // the last one.
            SendOrPostCallback doit = delegate (object a) 
            {
              del.DynamicInvoke((object[])a);
            };
            // Send blocks until the handler has run on the context's thread, so handlers run one
            // after another in invocation-list order.
            synchronizer.Send(doit, args);
          }
        }
      }

    }

  }

}
