/*
 * Runs async delegates to completion from synchronous code. StartNew on the default scheduler
 * starts func on the thread pool, so its awaits do not resume on the caller's context. Unwrap
 * yields the inner task, and GetResult blocks and rethrows the original exception rather than an
 * AggregateException.
 */
#region Using Directives

using System;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace TwinCAT.Core;

public static class AsyncHelper
{
    private static readonly TaskFactory _myTaskFactory
        = new(CancellationToken.None,
                  TaskCreationOptions.None,
                  TaskContinuationOptions.None,
                  TaskScheduler.Default);

    public static TResult RunSync<TResult>(Func<Task<TResult>> func)
    {
        return _myTaskFactory
            .StartNew(func)
            .Unwrap()
            .GetAwaiter()
            .GetResult();
    }

    public static void RunSync(Func<Task> func)
    {
        _myTaskFactory
            .StartNew(func)
            .Unwrap()
            .GetAwaiter()
            .GetResult();
    }
}
