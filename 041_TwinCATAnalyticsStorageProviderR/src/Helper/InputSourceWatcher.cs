using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.Helper
{
    /// <summary>
    /// Watches the data streams of a running rule's external input sources: it reads their stream
    /// status periodically (every ten of the slowest cycles, at least once a second) and raises
    /// StatusChanged when a source's state changes. Sources start as Active, since a rule runs only
    /// when its sources provide data.
    /// </summary>
    internal class InputSourceWatcher : RuleEngineMember
    {
        private readonly object _lock = new object();
        private Timer _timer;
        private Dictionary<IExternalSource, DataStatusType> _states = new Dictionary<IExternalSource, DataStatusType>();

        public InputSourceWatcher(IRuleEngineEnvironment env) : base(env)
        {
        }

        public event EventHandler<InputSourceStatusChangedEventArgs> StatusChanged;

        public bool IsRunning
        {
            get { lock (_lock) return _timer != null; }
        }

        public void Start(List<IExternalSource> sources, long maxCycleTimeNs)
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _states = sources.ToDictionary(a => a, a => DataStatusType.Active);
                long periodMs = Math.Max(1000L, maxCycleTimeNs * 10 / RuleEngineConstants.MilliSecondsToDcBaseFactor);
                _timer = new Timer(_ => _Check(), null, periodMs, periodMs);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void _Check()
        {
            List<InputSourceStatusChangedEventArgs> changes = new List<InputSourceStatusChangedEventArgs>();
            lock (_lock)
            {
                if (_timer == null)
                {
                    return;
                }
                foreach (IExternalSource source in _states.Keys.ToList())
                {
                    DataStatusType current;
                    try
                    {
                        current = (DataStatusType)source.GetStreamStatus().State;
                    }
                    catch (Exception)
                    {
                        // a source whose status cannot be read provides no data
                        current = DataStatusType.None;
                    }
                    if (current != _states[source])
                    {
                        changes.Add(new InputSourceStatusChangedEventArgs(source.Name, _states[source], current));
                        _states[source] = current;
                    }
                }
            }
            // raised outside the lock: the handler may stop the watcher
            foreach (InputSourceStatusChangedEventArgs change in changes)
            {
                StatusChanged?.Invoke(this, change);
            }
        }
    }
}
