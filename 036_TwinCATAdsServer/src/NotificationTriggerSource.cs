#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// Class NotificationTriggerSource.
    /// Implements the <see cref="TwinCAT.Ads.Server.IAddNotificationTrigger" />
    /// Implements the <see cref="System.IDisposable" />
    /// </summary>
    /// <seealso cref="TwinCAT.Ads.Server.IAddNotificationTrigger" />
    /// <seealso cref="System.IDisposable" />
    public class NotificationTriggerSource : IAddNotificationTrigger, IDisposable
    {
        private IInternalNotificationProvider _provider;
        private List<INotificationTrigger> _observables = new List<INotificationTrigger>();
        private List<IDisposable?> _subscriptions = new List<IDisposable?>();
        private bool _connected;
        private bool _disposed;

        internal NotificationTriggerSource(IInternalNotificationProvider provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="NotificationTriggerSource"/> class.
        /// </summary>
        ~NotificationTriggerSource()
        {
            // Called with false, so Disconnect is not called from the finalizer thread.
            this.Dispose(false);
        }
        /// <summary>
        /// Adds the specified observer.
        /// </summary>
        /// <param name="observer">The observer.</param>
        /// <returns>IAddNotificationTrigger.</returns>
        public IAddNotificationTrigger Add(INotificationTrigger observer)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(NotificationTriggerSource));
            }

            _observables.Add(observer);
            // Before Connect, triggers are only stored and Connect subscribes them later. Once
            // connected, a new trigger is subscribed at once and calls OnNotification for each
            // tick.
            if (this._connected)
            {
                var subscription = observer.Subscribe(this.OnNotification);
                _subscriptions.Add(subscription);
            }
            return this;
        }

        /// <summary>
        /// Connects this instance.
        /// </summary>
        public void Connect()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(NotificationTriggerSource));
            }

            // A default token never signals cancellation.
            CancellationToken cancel = default;
            // A second Connect does nothing, so triggers are never subscribed twice.
            if (!this._connected)
            {

                _observables.ForEach(o =>
                {
                    // FromAsync starts the call only when Concat subscribes to it, so each trigger
                    // runs one FireNotificationsAsync at a time. A tick that arrives while a pass
                    // is running is queued behind it, and passes for one trigger never overlap.
                    _subscriptions.Add(o.Select(number => Observable.FromAsync(() => this.OnNotificationAsync(number, cancel))).Concat().Subscribe()); 
                });

                this._connected = true;
            }
        }

        /// <summary>
        /// Disconnects this instance.
        /// </summary>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="System.ObjectDisposedException"></exception>
        public void Disconnect()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(NotificationTriggerSource));
            }

            // Null entries are skipped. Triggers stay in _observables, so a later Connect
            // subscribes all of them again.
            _subscriptions.ForEach(s => s?.Dispose());

            _subscriptions.Clear();
            this._connected = false;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                // Must run before _disposed is set, because Disconnect throws once the flag is
                // true.
                this.Dispose(true);
                this._disposed = true;
            }

            // Runs even on repeated Dispose calls; suppressing an already suppressed finalizer is
            // harmless.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Disconnect();
            }
        }

        /// <summary>
        /// Called when an notification.
        /// </summary>
        /// <param name="idx">The idx.</param>
        protected virtual void OnNotification(long idx)
        {
            _provider.FireNotifications(idx);
        }

        /// <summary>
        /// Called when an notification.
        /// </summary>
        /// <param name="idx">The idx.</param>
        /// <returns>Task.</returns>
        protected virtual Task OnNotificationAsync(long idx, CancellationToken cancel)
        {
            return this._provider.FireNotificationsAsync(idx, cancel);
        }
    }
}
