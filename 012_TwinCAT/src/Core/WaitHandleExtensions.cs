namespace TwinCAT.Core;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Provides extensions for the <see cref="WaitHandle"/> class.
/// </summary>
public static class WaitHandleExtensions
{
    /// <summary>
    /// Waits on the provided <see cref="WaitHandle"/> and a <see
    /// cref="CancellationToken"/> for a set amount of <see
    /// cref="millisecondsTimeout"/>.
    /// </summary>
    /// <param name="handle">
    /// The handle to wait on.
    /// </param>
    /// <param name="millisecondsTimeout">
    /// The number of milliseconds to wait.
    /// </param>
    /// <param name="cancellationToken">
    /// The cancellation token to wait on.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if the wait was successful.
    /// <see langword="false"/> if the wait timed out.
    /// </returns>
    public static bool WaitOne(this WaitHandle handle, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        // Wait on the provided wait handle or for the cancellation.
        int result = WaitHandle.WaitAny(
            waitHandles: new WaitHandle[] { handle, cancellationToken.WaitHandle },
            millisecondsTimeout: millisecondsTimeout);

        // WaitAny returns the lowest signaled index, so if the handle and the token are both set,
        // the handle wins and the wait counts as successful.
        switch (result)
        {
            // Result 0 will always correspond to the index in provided wait
            // handle array.
            case 0:
                return true;
            // This corresponds to the wait timing out.
            case WaitHandle.WaitTimeout:
                return false;
            default: // The default case corresponds to the wait index 1.
                // Index 1 is the token's wait handle, which is only set once cancellation is
                // requested, so this throws OperationCanceledException instead of returning.
                cancellationToken.ThrowIfCancellationRequested();
                return false;
        }
    }

    /// <summary>
    /// Waits on the provided <see cref="WaitHandle"/> and a <see
    /// cref="CancellationToken"/> for a set amount of <paramref name="timeout"/>
    /// milliseconds.
    /// </summary>
    /// <param name="handle">
    /// The handle to wait on.
    /// </param>
    /// <param name="timeout">
    /// The timeout to wait.
    /// </param>
    /// <param name="cancellationToken">
    /// The cancellation token to wait on.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if the wait was successful.
    /// <see langword="false"/> if the wait timed out.
    /// </returns>
    public static bool WaitOne(this WaitHandle handle, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The cast truncates fractions, so 1.9 ms waits 1 ms. Timeout.InfiniteTimeSpan gives -1,
        // an infinite wait.
        return handle.WaitOne((int)timeout.TotalMilliseconds, cancellationToken);
    }

    /// <summary>
    /// Waits on the provided <see cref="WaitHandle"/> and a <see
    /// cref="CancellationToken"/> indefinitely.
    /// </summary>
    /// <param name="handle">
    /// The handle to wait on.
    /// </param>
    /// <param name="cancellationToken">
    /// The cancellation token to wait on.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if the wait was successful.
    /// <see langword="false"/> if the wait timed out.
    /// </returns>
    public static bool WaitOne(this WaitHandle handle, CancellationToken cancellationToken)
    {
        // With -1 (infinite) WaitAny never times out, so this returns true or throws
        // OperationCanceledException.
        return handle.WaitOne(-1, cancellationToken);
    }
    
    /// <summary>
    /// Waits on the provided <see cref="WaitHandle"/> and a <see
    /// cref="CancellationToken"/> for a set amount of <see
    /// cref="millisecondsTimeout"/>.
    /// </summary>
    /// <param name="handle">
    /// The handle to wait on.
    /// </param>
    /// <param name="millisecondsTimeout">
    /// The number of milliseconds to wait.
    /// </param>
    /// <param name="cancellationToken">
    /// The cancellation token to wait on.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if the wait was successful.
    /// <see langword="false"/> if the wait timed out.
    /// </returns>
    public static async Task<bool> WaitOneAsync(this WaitHandle handle, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        // Declared outside the try so the finally can release whatever was registered, even if a
        // later step throws.
        RegisteredWaitHandle registeredHandle = null;
        CancellationTokenRegistration tokenRegistration = default(CancellationTokenRegistration);
        try
        {
            var tcs = new TaskCompletionSource<bool>();
            // executeOnlyOnce is true, so the callback fires at most once on a pool thread.
            // timedOut maps to a false result.
            registeredHandle = ThreadPool.RegisterWaitForSingleObject(
                handle,
                (state, timedOut) => ((TaskCompletionSource<bool>)state).TrySetResult(!timedOut),
                tcs,
                millisecondsTimeout,
                true);
            // If the token is already canceled, Register runs the callback at once. TrySet* lets
            // whichever source fires first decide the outcome while the other call does nothing.
            tokenRegistration = cancellationToken.Register(
                state => ((TaskCompletionSource<bool>)state).TrySetCanceled(),
                tcs);
            // A canceled source makes this await throw TaskCanceledException, an
            // OperationCanceledException, rather than return false.
            return await tcs.Task;
        }
        finally
        {
            // Unregistering stops the pool from watching the handle after the method ends, for
            // example after cancellation wins.
            if (registeredHandle != null)
                registeredHandle.Unregister(null);
            // Disposing a default registration does nothing, so this is valid even when Register
            // never ran.
            tokenRegistration.Dispose();
        }
    }

    /// <summary>
    /// Waits on the provided <see cref="WaitHandle"/> and a <see
    /// cref="CancellationToken"/> for a set amount of 
    /// <paramref name="timeout"/> milliseconds.
    /// </summary>
    /// <param name="handle">
    /// The handle to wait on.
    /// </param>
    /// <param name="timeout">
    /// The number of milliseconds to wait.
    /// </param>
    /// <param name="cancellationToken">
    /// The cancellation token to wait on.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if the wait was successful.
    /// <see langword="false"/> if the wait timed out.
    /// </returns>
    public static Task<bool> WaitOneAsync(this WaitHandle handle, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Same truncation as the synchronous overload: 2.5 ms becomes 2.
        return handle.WaitOneAsync((int)timeout.TotalMilliseconds, cancellationToken);
    }

    /// <summary>
    /// Waits on the provided <see cref="WaitHandle"/> and a <see
    /// cref="CancellationToken"/> indefinitely.
    /// </summary>
    /// <param name="handle">
    /// The handle to wait on.
    /// </param>
    /// <param name="cancellationToken">
    /// The cancellation token to wait on.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if the wait was successful.
    /// <see langword="false"/> if the wait timed out.
    /// </returns>
    public static Task<bool> WaitOneAsync(this WaitHandle handle, CancellationToken cancellationToken)
    {
        return handle.WaitOneAsync(-1, cancellationToken);
    }
}
