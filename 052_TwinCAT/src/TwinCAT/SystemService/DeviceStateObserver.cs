using System;
using System.Collections.Generic;
using System.Threading;
using TwinCAT.Ads;
using TwinCAT.PlugInFramework;
using TwinCAT.Services;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// Watches the ADS states of the system services (port 10000) of a set of systems. In
    /// <see cref="DeviceStateUpdateMode.Automatic"/> mode the states are read every update period between <see cref="Start"/> and
    /// <see cref="Stop"/>, in <see cref="DeviceStateUpdateMode.OnAccess"/> mode when the indexer asks; each change is reported by
    /// <see cref="DeviceStateChanged"/> and by the notifiers of <see cref="TargetStateChangedNotifier"/>.
    /// </summary>
    public class DeviceStateObserver : IDeviceStateObserver, IDisposable
    {
        /// <summary>The default update period [ms].</summary>
        public static int DefaultUpdateRate = 1000;

        private readonly object _sync = new object();
        private readonly List<AmsNetId> _addresses = new List<AmsNetId>();
        private readonly Dictionary<AmsNetId, StateInfo> _states = new Dictionary<AmsNetId, StateInfo>();
        private readonly AdsStateNotifierFactory _notifierFactory = new AdsStateNotifierFactory();
        private readonly DeviceStateUpdateMode _mode;
        private readonly int _updateRate;
        private readonly Timer? _timer;
        private bool _disposed;

        public DeviceStateObserver(DeviceStateUpdateMode mode, int updateRate)
            : this(Array.Empty<AmsNetId>(), mode, updateRate)
        {
        }

        public DeviceStateObserver(IEnumerable<AmsNetId> addresses, DeviceStateUpdateMode mode, int updateRate)
        {
            _mode = mode;
            _updateRate = updateRate > 0 ? updateRate : DefaultUpdateRate;
            _addresses.AddRange(addresses ?? throw new ArgumentNullException(nameof(addresses)));
            if (mode == DeviceStateUpdateMode.Automatic)
            {
                _timer = new Timer(_ => Update(Addresses), null, Timeout.Infinite, Timeout.Infinite);
            }
        }

        public event EventHandler<DeviceStateChangedEventArgs>? DeviceStateChanged;

        public DeviceStateUpdateMode Mode => _mode;

        public int UpdateRate => _updateRate;

        public IList<AmsNetId> Addresses
        {
            get
            {
                lock (_sync)
                {
                    return _addresses.ToArray();
                }
            }
        }

        /// <summary>
        /// Gets the last known state of a system; in <see cref="DeviceStateUpdateMode.OnAccess"/> mode it is read first.
        /// </summary>
        public AdsState this[AmsNetId netId]
        {
            get
            {
                if (_mode == DeviceStateUpdateMode.OnAccess)
                {
                    Update(new[] { netId });
                }
                lock (_sync)
                {
                    return _states.TryGetValue(netId, out var state) ? state.AdsState : AdsState.Invalid;
                }
            }
        }

        public void Add(AmsNetId target)
        {
            lock (_sync)
            {
                if (!_addresses.Contains(target))
                {
                    _addresses.Add(target);
                }
            }
        }

        public void AddRange(IEnumerable<AmsNetId> addresses)
        {
            foreach (var netId in addresses)
            {
                Add(netId);
            }
        }

        public bool Contains(AmsNetId amsNetId)
        {
            lock (_sync)
            {
                return _addresses.Contains(amsNetId);
            }
        }

        public bool Remove(AmsNetId target)
        {
            lock (_sync)
            {
                _states.Remove(target);
                return _addresses.Remove(target);
            }
        }

        public void RemoveRange(IEnumerable<AmsNetId> targets)
        {
            foreach (var netId in targets)
            {
                Remove(netId);
            }
        }

        /// <summary>Removes all systems and their states.</summary>
        public void Clear()
        {
            lock (_sync)
            {
                _addresses.Clear();
                _states.Clear();
            }
        }

        /// <summary>Starts reading the states every update period (<see cref="DeviceStateUpdateMode.Automatic"/> mode).</summary>
        public void Start() => _timer?.Change(0, _updateRate);

        /// <summary>Stops the periodic reading.</summary>
        public void Stop() => _timer?.Change(Timeout.Infinite, Timeout.Infinite);

        /// <summary>
        /// Creates a notifier that reports the state changes of the system service of <paramref name="netId"/>.
        /// </summary>
        public AdsStateChangeNotifier TargetStateChangedNotifier(AmsNetId netId)
        {
            Add(netId);
            return _notifierFactory.CreateAdsStateChangedNotifier(netId);
        }

        /// <summary>
        /// Reads the states of <paramref name="netIds"/> (a system that does not answer counts as
        /// <see cref="AdsState.Invalid"/>) and reports the changes.
        /// </summary>
        protected void Update(IEnumerable<AmsNetId> netIds)
        {
            if (_disposed)
            {
                return;
            }
            var changes = new List<DeviceStateInfo>();
            var sessions = SingletonPlugIn<CommunicationService>.GetInstanceOrThrow().EnsureSessions();
            foreach (var netId in netIds)
            {
                var address = new AmsAddress(netId, AmsPort.SystemService);
                StateInfo newState = new StateInfo(AdsState.Invalid, 0);
                try
                {
                    if (!sessions.TryGetSession(address, out AdsSession session))
                    {
                        session = sessions.CreateSession(address, this);
                    }
                    if (session.EnsureConnection().TryReadState(out StateInfo read) == AdsErrorCode.NoError)
                    {
                        newState = read;
                    }
                }
                catch (Exception ex)
                {
                    SystemServiceModule.Trace.TraceWarning($"Reading the state of '{netId}' failed: {ex.Message}");
                }
                lock (_sync)
                {
                    StateInfo oldState = _states.TryGetValue(netId, out var old) ? old : new StateInfo(AdsState.Invalid, 0);
                    _states[netId] = newState;
                    if (!oldState.Equals(newState))
                    {
                        changes.Add(new DeviceStateInfo(address, newState, oldState));
                    }
                }
            }
            if (changes.Count > 0)
            {
                _notifierFactory.OnDeviceStatesChanged(changes);
                DeviceStateChanged?.Invoke(this, new DeviceStateChangedEventArgs(changes));
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _timer?.Dispose();
            SingletonPlugIn<CommunicationService>.Instance?.Sessions?.RemoveOwned(this);
        }
    }
}
