using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Ads.Reactive;

/// <summary>
/// Provides extension methods for working with observables.
/// </summary>
internal static class ObservableExtensions
{
    /// <summary>
    /// Processes each item in a sequence in order, awaiting the async function for each item.
    /// </summary>
    /// <typeparam name="TSource">The type of the source elements.</typeparam>
    /// <typeparam name="TResult">The type of the result elements.</typeparam>
    /// <param name="source">The source observable.</param>
    /// <param name="processAsync">The function to apply to each element.</param>
    /// <returns>An observable containing the results from awaiting each function application wrapped as an observable.</returns>
    internal static IObservable<TResult> Sequentially<TSource, TResult>(
            this IObservable<TSource> source,
            Func<TSource, CancellationToken, Task<TResult>> processAsync)
    {
        // Each FromAsync is cold, so Concat starts processAsync for an item only after the
        // previous task has finished, and results keep source order. Disposal cancels the token of
        // the running call.
        return source
            .Select(x => Observable.FromAsync(ct => processAsync(x, ct)))
            .Concat(); // waits for all tasks to end
    }

    /// <summary>
    /// Runs an async initialization, then processes each item of the source in order with the async function,
    /// and runs the async finalization after the processed sequence has completed.
    /// </summary>
    /// <typeparam name="TSource">The type of the source elements.</typeparam>
    /// <typeparam name="TResult">The type of the result elements.</typeparam>
    /// <param name="source">The source observable.</param>
    /// <param name="initAsync">The initialization function.</param>
    /// <param name="processAsync">The function to apply to each element.</param>
    /// <param name="finalizeAsync">The finalization function.</param>
    /// <returns>An observable containing the processed results.</returns>
    internal static IObservable<TResult> CreateAsyncSafe<TSource, TResult>(
        this IObservable<TSource> source,
        Func<CancellationToken, Task> initAsync,
        Func<TSource, CancellationToken, Task<TResult>> processAsync,
        Func<CancellationToken, Task> finalizeAsync)
    {
        // The second part is subscribed only after the first completes, so finalizeAsync runs
        // after the last item has been processed.
        return Observable.Concat(
                Observable.FromAsync(ct => initAsync(ct))
                    .SelectMany(_ => source
                        .Select(item => Observable.FromAsync(ct => processAsync(item, ct)))
                        .Concat()), // waits for all tasks to end
                Observable.FromAsync(ct => finalizeAsync(ct))
                    .SelectMany(_ => Observable.Empty<TResult>())
             );
    }

    /// <summary>
    /// Runs the initialization on subscription, processes each item of the source,
    /// and runs the finalization once on completion, error or disposal.
    /// </summary>
    /// <typeparam name="TSource">The type of the source elements.</typeparam>
    /// <typeparam name="TResult">The type of the result elements.</typeparam>
    /// <param name="source">The source observable.</param>
    /// <param name="init">The initialization action.</param>
    /// <param name="process">The function to apply to each element.</param>
    /// <param name="finalize">The finalization action.</param>
    /// <returns>An observable containing the processed results.</returns>
    internal static IObservable<TResult> CreateAsyncSafe<TSource, TResult>(
        this IObservable<TSource> source,
        Action init,
        Func<TSource, TResult> process,
        Action finalize)
    {
        return Observable.Create<TResult>(new Func<IObserver<TResult>, IDisposable>(observer =>
        {
            // This state belongs to one subscription, so each subscriber gets its own init and
            // finalize.
            bool finalized = false;

            // Lock to manage finalization exclusivly for disposal and exception handling.
            // This is critical to prevent double Finalize execution.
            object sync = new();

            init();
            var SafeOnNext = new Action<TSource>(unit =>
            {
                lock (sync)
                {
                    if (finalized)
                    {
                        return;
                    }

                    // Process and forward under the lock, so no item is handed on while finalize
                    // runs or after it has run.
                    observer.OnNext(process(unit));
                }
            });

            var SafeOnDispose = () =>
            {
                lock (sync)
                {
                    if (finalized)
                    {
                        return;
                    }

                    // The flag is set before finalize, so it is not run again even if it throws.
                    finalized = true;
                    finalize();
                }
            };

            IDisposable sub = source.Subscribe(u =>
            {
                SafeOnNext(u);
            }, ex =>
            {
                // Cleanup finishes before the observer sees the terminal notification.
                SafeOnDispose();
                observer.OnError(ex);
            }, () =>
            {
                SafeOnDispose();
                observer.OnCompleted();
            });

            return Disposable.Create(() =>
            {
                // Finalize before unsubscribing; items still arriving in between are dropped by
                // the flag.
                SafeOnDispose();
                sub.Dispose();
            });
        }));
    }
}
