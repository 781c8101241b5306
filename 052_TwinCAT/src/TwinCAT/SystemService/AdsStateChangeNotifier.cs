/*
 * A handle that raises TargetStateChanged for one AMS NetId. The factory creates it, registers it
 * under that NetId and forwards state changes to it. Dispose or Close unregisters it from the
 * factory; after that, OnTargetStateChanged throws ObjectDisposedException.
 */
using TwinCAT.Ads;
using System;
using TwinCAT.ValueAccess;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// AdsStateNotifier generates an event if the ADS State has changed.
    /// </summary>
    public class AdsStateChangeNotifier : IDisposable
    {
        internal AdsStateChangeNotifier(AmsNetId netId, AdsStateNotifierFactory factory)
        {
            // Ids come from a static counter shared by all notifiers, starting at 1.
            _id = NextID++;
            _netId = netId;
            _factory = factory;
        }
        ~AdsStateChangeNotifier()
        {
            Dispose(true);
        }

        public event EventHandler<AdsStateChangedEventArgs2> TargetStateChanged;

        internal void OnTargetStateChanged(StateInfo newState, StateInfo oldState)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(AdsStateChangeNotifier));
            // With no subscribers nothing is created or raised; the third argument to the event
            // args is always null here.
            if (TargetStateChanged != null)
            {
                var args = new AdsStateChangedEventArgs2(newState, oldState, null);
                TargetStateChanged(this, args);
            }
        }

        public int ID => this._id;
        public AmsNetId NetId => this._netId;

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            this.Dispose(true);
            this._disposed = true;

            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only the disposing path unregisters. RemoveAdsStateChangedNotifier returns if the NetId
        /// has no list, and a repeated call finds nothing to remove.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                _factory.RemoveAdsStateChangedNotifier(this);
            }
        }

        private int _id;
        
        private static int NextID = 1;
        private AdsStateNotifierFactory _factory;
        private AmsNetId _netId;
        private bool _disposed = false;
    }
}
