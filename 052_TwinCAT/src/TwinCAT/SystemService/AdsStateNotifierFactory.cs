/*
 * Keeps a map from AMS NetId to the notifiers created for it and fans device state changes out to
 * them, with every access under a lock on the factory. Notifiers join through
 * CreateAdsStateChangedNotifier and leave through RemoveAdsStateChangedNotifier when they are
 * disposed.
 */
using System.Collections.Generic;
using TwinCAT.Ads;

namespace TwinCAT.SystemService
{
    internal class AdsStateNotifierFactory
    {
        public AdsStateChangeNotifier CreateAdsStateChangedNotifier(AmsNetId netId)
        {
            lock (this)
            {
                var notifier = new AdsStateChangeNotifier(netId, this);

                // The first notifier for a NetId creates its list and later ones append, so
                // several notifiers on one NetId all receive events.
                if (!_stateChangedNotifier.TryGetValue(netId, out var list))
                {
                    list = new List<AdsStateChangeNotifier>();
                    _stateChangedNotifier.Add(netId, list);
                }
                list?.Add(notifier);

                return notifier;
            }
        }

        public void RemoveAdsStateChangedNotifier(AdsStateChangeNotifier notifier)
        {
            lock (this)
            {
                if (!_stateChangedNotifier.TryGetValue(notifier.NetId, out var list))
                {
                    return;
                }
                list.Remove(notifier);
                // Empty lists are dropped, so the map holds only NetIds that still have notifiers.
                if (list.Count == 0)
                {
                    _stateChangedNotifier.Remove(notifier.NetId);
                }
            }
        }
        internal void OnDeviceStatesChanged(IList<DeviceStateInfo> deviceStates)
        {
            lock (this)
            {
                foreach (var d in deviceStates)
                {
                    // Only states reported for the system service port are forwarded.
                    if (d.Address.Port == (int)AmsPorts.TCSysService)
                    {
                        List<AdsStateChangeNotifier> list = null;
                        if (_stateChangedNotifier.TryGetValue(d.Address.NetId, out list))
                        {
                            // Iterates a copy because a handler may dispose its notifier, which
                            // removes it from this list while the loop runs; the lock is reentrant
                            // on the same thread.
                            foreach (var notifier in list.ToArray())
                            {
                                notifier.OnTargetStateChanged(d.NewState, d.OldState);
                            }
                        }
                    }
                }
            }
        }

        private System.Collections.Generic.Dictionary<AmsNetId, List<AdsStateChangeNotifier>> _stateChangedNotifier = new Dictionary<AmsNetId, List<AdsStateChangeNotifier>>();
    }
}
