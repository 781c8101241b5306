using System;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// Notification trigger that fires notifications at a fixed time interval.
    /// </summary>
    public class BaseTickTrigger : INotificationTrigger
    {
        private IObservable<long> _observable;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseTickTrigger"/> class.
        /// </summary>
        /// <param name="baseTick">The base tick time.</param>
        public BaseTickTrigger(TimeSpan baseTick)
        {
            // Interval emits 0, 1, 2, ... on the default scheduler. The first value comes one
            // baseTick after subscribing, not at once.
            _observable = System.Reactive.Linq.Observable.Interval(baseTick, System.Reactive.Concurrency.Scheduler.Default);
        }

        /// <summary>
        /// Subscribes the specified observer.
        /// </summary>
        /// <param name="observer">The observer.</param>
        /// <returns>IDisposable.</returns>
        public IDisposable Subscribe(IObserver<long> observer)
        {
            // Each subscriber gets its own timer. Disposing the returned handle stops only that
            // subscriber's ticks.
            return _observable.Subscribe(observer);
        }
    }
}
