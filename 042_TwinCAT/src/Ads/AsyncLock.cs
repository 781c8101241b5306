using System;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Ads;

/// <summary>
/// A mutual exclusion lock that uses SemaphoreSlim internally and AsyncLocal to track
/// re-entrancy. It's designed so that the SynchronizationContext object associated with
/// the current thread is of no consequence. This fits very well with async/await code.
/// 
/// Useful for serializing access to resources primarily in async/await code while using
/// SemaphoreSlim. In Non-async/await code such as inside Dispose methods we typically
/// cannot use SemaphoreSlim.Wait() in conjunction with System.Task.Run().
/// </summary>
public class AsyncLock
{
    /// <summary>
    /// Id of the current holder, shared across all threads; null while the lock is free. Callers
    /// are matched against it through their AsyncLocal value.
    /// </summary>
    private Guid? _ownerGuid;

    /// <summary>
    /// Asynchronously obtain a lock on the monitored resource represented by this object.
    /// </summary>
    /// <param name="cancel">CancellationToken to support aborting the operation</param>
    /// <returns>A disposable object which releases the monitored resource</returns>
    public async Task<IDisposable> LockAsync(CancellationToken cancel)
    {
        // A timeout of -1 waits without limit, so only the disposer is kept and the acquired flag
        // is dropped.
        var (disposer, _) = await this.LockAsync(-1, cancel).ConfigureAwait(false);
        return disposer;
    }

    /// <summary>
    /// Asynchronously obtain a lock on the monitored resource represented by this object.
    /// </summary>
    /// <returns>A disposable object which releases the monitored resource</returns>
    public async Task<IDisposable> LockAsync()
    {
        var (disposer, _) = await this.LockAsync(-1, CancellationToken.None).ConfigureAwait(false);
        return disposer;
    }

    /// <summary>
    /// Asynchronously obtain a lock on the monitored resource represented by this object.
    /// </summary>
    /// <param name="timeout">Time to wait for the lock</param>
    /// <param name="cancel">CancellationToken to support aborting the operation</param>
    /// <returns>A disposable object which releases the monitored resource</returns>
    public async Task<(IDisposable, bool)> LockAsync(int timeout, CancellationToken cancel)
    {
        bool wasLocked;
        // A flow that has never held the lock gets a fresh Guid, which cannot match _ownerGuid, so
        // it goes on to wait.
        var owner = _owner.Value ?? Guid.NewGuid();
        if (_ownerGuid == owner)
        {
            // Re-entrant call: the returned disposer does nothing, so only the outermost disposer
            // releases the semaphore.
            return (new Disposer(null), false);
        }
        // Cancellation throws OperationCanceledException rather than returning a flag.
        wasLocked = await this._sync.WaitAsync(timeout, cancel).ConfigureAwait(false);
        if (!wasLocked)
        {
            return (new Disposer(null), false);
        }
        _ownerGuid = owner;
        _owner.Value = owner;
        return (new Disposer(() =>
        {
            // Owner fields are cleared before Release so that the next acquirer's values, set
            // after its wait returns, are not overwritten here.
            _owner.Value = null;
            _ownerGuid = null;
            this._sync.Release();
        }), wasLocked);
    }

    /// <summary>
    /// Obtain a lock on the monitored resource represented by this object.
    /// </summary>
    /// <returns>A disposable object which releases the monitored resource</returns>
    public IDisposable Lock()
    {
        // -1 waits without limit; Item1 drops the acquired flag.
        return this.Lock(-1, CancellationToken.None).Item1;
    }

    /// <summary>
    /// Obtain a lock on the monitored resource represented by this object.
    /// </summary>
    /// <param name="timeout">Time to wait for the lock</param>
    /// <returns>A disposable object which releases the monitored resource</returns>
    public (IDisposable sync, bool ack) Lock(int timeout)
    {
        return this.Lock(timeout, CancellationToken.None);
    }

    /// <summary>
    /// Obtain a lock on the monitored resource represented by this object.
    /// </summary>
    /// <param name="timeout">Time to wait for the lock</param>
    /// <param name="cancel">CancellationToken to support aborting the operation</param>
    /// <returns>A disposable object which releases the monitored resource</returns>    
    public (IDisposable, bool) Lock(int timeout, CancellationToken cancel)
    {
        bool wasLocked;

        // If this async resource lock is already held by this async context
        // we don't need to aquire the lock again. Just return a disposable.
        var owner = this._owner.Value ?? Guid.NewGuid();
        if (_ownerGuid == owner)
        {
            // Disposing this has no effect; the outer holder still owns the semaphore.
            return (new Disposer(null), false);
        }

        // Aquire the lock
        wasLocked = this._sync.Wait(timeout, cancel);
        if (!wasLocked)
        {
            return (new Disposer(null), false);
        }

        // Track the current owner with an AsyncLocal value which survives
        // cooperative multi-tasking (async/await)
        _ownerGuid = owner;
        this._owner.Value = owner;

        // Return a resource disposer which will release the resource when disposed
        return (new Disposer(() =>
        {
            // Cleared before Release for the same reason as in LockAsync: the next holder must not
            // have its owner values reset.
            this._owner.Value = null;
            _ownerGuid = null;
            this._sync.Release();
        }), wasLocked);
    }

    /// <summary>
    /// IDisposable wrapper class which invokes a callback when disposed
    /// </summary>
    private class Disposer : IDisposable
    {
        private readonly Action? _disposer;

        /// <summary>
        /// A null action makes Dispose a no-op, which is how re-entrant acquisitions are returned.
        /// </summary>
        public Disposer(Action? disposer)
        {
            _disposer = disposer;
        }

        public void Dispose()
        {
            _disposer?.Invoke();
        }
    }

    /// <summary>
    /// Initial and maximum count of 1 allow a single holder. Disposing one releasing disposer twice
    /// calls Release again, which throws SemaphoreFullException once the count is back at 1.
    /// </summary>
    private SemaphoreSlim _sync = new(1, 1);
    /// <summary>
    /// Each async flow sees its own value, which is what separates a re-entrant caller from a
    /// competing one.
    /// </summary>
    private AsyncLocal<Guid?> _owner = new();
}
