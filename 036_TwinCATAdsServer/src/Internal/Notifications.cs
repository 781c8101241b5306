/*
 * Tracks ADS device notifications registered against symbols and records which of them are due for
 * sending. Add gives each registration a new handle and files it three ways under one lock: by
 * settings and receiver address, by handle to the symbol with a changed flag, and by handle to its
 * settings, receiver, variable handle and last send time. SetValueChanged flags a symbol's
 * non-immediate notifications, and GetNotificationInfo lists the immediate ones. The accessors
 * lead from WeightedSettings to GetAddresses to handles with their time stamps.
 * SetNotificationTimeStamp and ResetNotificationValueChanged record a send, and Remove and Clear
 * undo registrations in all three tables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using TwinCAT.TypeSystem;
using TwinCAT.Ads.TypeSystem;

namespace TwinCAT.Ads.Server.Internal
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class NotificationTable
    {
        /// <summary>
        /// Settings, then receiver address, then notification handles. Remove drops empty inner
        /// lists and dictionaries, so every key here has at least one live handle.
        /// </summary>
        private Dictionary<NotificationSettings, Dictionary<AmsAddress, List<uint>>> _notificationDict = new Dictionary<NotificationSettings, Dictionary<AmsAddress, List<uint>>>();
        /// <summary>
        /// Handle to symbol plus its changed flag; one entry per handle, so a symbol with several
        /// notifications appears several times.
        /// </summary>
        private Dictionary<uint, SymbolChangedInfo> _symbolHandles = new Dictionary<uint, SymbolChangedInfo>();
        /// <summary>
        /// Handle to registration details, stored as a value tuple, so an update must write the
        /// whole tuple back (see SetNotificationTimeStamp).
        /// </summary>
        private Dictionary<uint, (NotificationSettings settings, AmsAddress receiver, uint variableHandle, DateTimeOffset timeStamp)> _notificationInfos = new Dictionary<uint, (NotificationSettings settings, AmsAddress receiver, uint variableHandle, DateTimeOffset timeStamp)>();
        /// <summary>
        /// Guards the three dictionaries and the handle counter.
        /// </summary>
        private object _sync = new object();
        /// <summary>
        /// Next handle to hand out; starts at 16384 and grows by one per Add, so a removed handle
        /// is not handed out again.
        /// </summary>
        private uint _nextNotification = 16384u;

        internal NotificationTable()
        {
        }
        /// <summary>
        /// Returns a copied list of the settings that currently have registrations, highest
        /// priority first by AdsNotificationSettingsPriorityComparer; later table changes do not
        /// affect it.
        /// </summary>
        public IList<NotificationSettings> WeightedSettings
        {
            get
            {
                lock (this._sync)
                {
                    var weightedSettings = this._notificationDict.Keys.OrderByDescending(n => n, new AdsNotificationSettingsPriorityComparer());
                    var s = weightedSettings.ToList();

                    return s.AsReadOnly();
                }
            }
        }
        /// <summary>
        /// Lists receiver, handle and settings for each notification on the symbol; with
        /// immediateAccess true only those whose settings report ImmediateNotificationOnChange, the
        /// ones SetValueChanged leaves unflagged.
        /// </summary>
        internal IList<(AmsAddress address, uint handle, NotificationSettings settings)> GetNotificationInfo(ISymbol symbol, bool immediateAccess)
        {
            lock (this._sync)
            {
                var handlesF = this.GetNotificationHandles(symbol);
                IEnumerable<(AmsAddress address, uint notificationHandle, NotificationSettings settings)> handles;
                if (immediateAccess)
                {
                    handles = handlesF
                        .Where(h => this._notificationInfos[h].settings.ImmediateNotificationOnChange())
                        .Select(h => (this._notificationInfos[h].receiver, h, this._notificationInfos[h].settings));
                }
                else
                {
                    handles = handlesF
                        .Select(h => (this._notificationInfos[h].receiver, h, this._notificationInfos[h].settings));
                }

                // ToList runs the lazy query inside the lock; returning the query itself would
                // read the dictionaries after the lock is released.
                return handles.ToList();
            }
        }

        /// <summary>
        /// Scans all handles and compares symbols with Equals, so cost grows with the total number
        /// of registrations; a symbol with none gives an empty list.
        /// </summary>
        public IList<uint> GetNotificationHandles(ISymbol symbol)
        {
            List<uint> handles;
            lock (this._sync)
            {
                // get the handles for a symbol 
                handles = this._symbolHandles.Where(e => e.Value.Symbol.Equals(symbol)).Select(e => e.Key).ToList();
            }
            return handles.AsReadOnly();
        }
        /// <summary>
        /// Returns each handle for this settings and receiver pair with its last send time; an
        /// unknown pair yields an empty list.
        /// </summary>
        internal IList<(uint handle, DateTimeOffset lastNotification)> GetNotificationHandles(NotificationSettings settings, AmsAddress receiver)
        {
            var handleTimes = new List<(uint notificationHandle, DateTimeOffset timeStamp)>();
            List<uint>? notificationHandles = null;
            var staleHandles = new List<(uint notificationHandle, DateTimeOffset timeStamp)>();
            lock (this._sync)
            {
                if (this._notificationDict.TryGetValue(settings, out var settingsEntry))
                {
                    if (settingsEntry.TryGetValue(receiver, out notificationHandles))
                    {
                        // Handles without an info entry are skipped. Add stores
                        // DateTimeOffset.MinValue as the first time stamp, SetNotificationTimeStamp
                        // the time of each sending.
                        handleTimes = notificationHandles
                            .Where(h => this._notificationInfos.ContainsKey(h))
                            .Select(h => (h, this._notificationInfos[h].timeStamp)).ToList();
                    }
                }
            }
            return handleTimes.AsReadOnly();
        }

        /// <summary>
        /// Copies the receiver addresses registered under these settings; unknown settings give an
        /// empty list.
        /// </summary>
        public IList<AmsAddress> GetAddresses(NotificationSettings settings)
        {
            var result = new List<AmsAddress>();
            lock (this._sync)
            {
                if (this._notificationDict.TryGetValue(settings, out var notificationsForSettings))
                {
                    result = new List<AmsAddress>(notificationsForSettings.Keys);
                }
            }
            return result.AsReadOnly();
        }
        /// <summary>
        /// Returns null for a handle that was never added or was already removed.
        /// </summary>
        public ISymbol? LookupSymbol(uint notificationHandle)
        {
            SymbolChangedInfo? entry = null;
            if (this._symbolHandles.TryGetValue(notificationHandle, out entry))
            {
                return entry.Symbol;
            }
            return null;
        }
        /// <summary>
        /// Common time base for on-change notifications: the GCD of each OnChange entry's
        /// CycleTime, or its MaxDelay when CycleTime is 0. Other modes and entries with both values
        /// 0 are left out; with none left the result is 0.
        /// </summary>
        internal int GreatestCommonChangeTick
        {
            get
            {
                var gcd = 0;
                lock (this._sync)
                {
                    var cycleTimes = this._notificationDict.Keys
                        .Where(n => n.NotificationMode == AdsTransMode.OnChange && (n.CycleTime > 0 || n.MaxDelay > 0))
                        .Select(n => n.CycleTime > 0 ? n.CycleTime : n.MaxDelay);
                    // Example: cycle 100 and a MaxDelay-only 250 fold as
                    // GreatestCommonDivisor(0,100)=100, then (100,250)=50.
                    gcd = cycleTimes.GreatestCommonDivisor();
                }
                return gcd;
            }
        }
        /// <summary>
        /// Registers a notification and returns its new handle. A symbol without a value fails with
        /// ArgumentException before the lock is taken; the cast throws InvalidCastException for a
        /// symbol that is not an Instance.
        /// </summary>
        public uint Add(ISymbol symbol, uint variableHandle, NotificationSettings settings, AmsAddress receiver)
        {

            if (!((Instance)symbol).HasValue)
            {
                throw new ArgumentException($"Symbol '{symbol}' doesn't have values!", nameof(symbol));
            }
            var notificationHandle = 0u;

            lock (this._sync)
            {
                Dictionary<AmsAddress, List<uint>>? settingsEntry = null;
                List<uint>? notificationsEntry = null;
                // Creates the settings and receiver levels on demand, so the handle list always
                // exists before the handle is added.
                if (!this._notificationDict.TryGetValue(settings, out settingsEntry))
                {
                    settingsEntry = new Dictionary<AmsAddress, List<uint>>();
                    notificationsEntry = new List<uint>();
                    settingsEntry.Add(receiver, notificationsEntry);
                    this._notificationDict.Add(settings, settingsEntry);
                }
                else
                {
                    if (!settingsEntry.TryGetValue(receiver, out notificationsEntry))
                    {
                        notificationsEntry = new List<uint>();
                        settingsEntry.Add(receiver, notificationsEntry);
                    }
                }
                notificationsEntry.Add(this._nextNotification);
                // The changed flag starts true, so HasNotificationValueChanged reports true for a
                // new handle until it is reset.
                this._symbolHandles.Add(this._nextNotification, new SymbolChangedInfo(symbol, true));
                // MinValue stands for never sent until SetNotificationTimeStamp records a send.
                this._notificationInfos.Add(this._nextNotification, (settings, receiver, variableHandle, DateTimeOffset.MinValue));
                // Post-increment returns the current value and advances the counter; the first Add
                // returns 16384 and leaves 16385.
                notificationHandle = this._nextNotification++;
            }
            return notificationHandle;
        }

        /// <summary>
        /// Returns true only if the handle was found in a settings and receiver list; the symbol
        /// and info entries are removed regardless, so an unknown handle just returns false.
        /// </summary>
        public bool Remove(uint notificationHandle)
        {
            var removed = false;
            lock (this._sync)
            {
                if (this._notificationInfos.TryGetValue(notificationHandle, out var notificationInfo))
                {
                    var nos = this._notificationDict[notificationInfo.settings][notificationInfo.receiver];
                    removed = nos.Remove(notificationHandle);
                    // Prunes empty levels so WeightedSettings, GetAddresses and
                    // GreatestCommonChangeTick only see settings that still have handles.
                    if (nos.Count == 0)
                    {
                        this._notificationDict[notificationInfo.settings].Remove(notificationInfo.receiver);
                    }
                    if (this._notificationDict[notificationInfo.settings].Count == 0)
                    {
                        this._notificationDict.Remove(notificationInfo.settings);
                    }

                }
                this._symbolHandles.Remove(notificationHandle);
                this._notificationInfos.Remove(notificationHandle);
            }
            return removed;
        }

        /// <summary>
        /// Drops every registration; the handle counter is kept, so new handles continue after the
        /// last one issued.
        /// </summary>
        public void Clear()
        {
            lock (this._sync)
            {
                this._notificationDict.Clear();
                this._notificationInfos.Clear();
                this._symbolHandles.Clear();
            }
        }

        /// <summary>
        /// Flags each notification on the symbol whose settings are not immediate. A flag stays set
        /// until ResetNotificationValueChanged is called for that handle.
        /// </summary>
        internal void SetValueChanged(ISymbol symbol)
        {

            lock (this._sync)
            {
                // Select is lazy; Count forces it to run so the flag is set on each matching
                // entry. The index into _notificationInfos relies on Add and Remove keeping both
                // dictionaries in step.
                var selected = this._symbolHandles
                    .Where(e => !this._notificationInfos[e.Key].settings.ImmediateNotificationOnChange() && e.Value.Symbol.Equals(symbol))
                    .Select(e => { e.Value.ValueChanged = true; return Unit.Default; })
                    .Count();
            }
        }

        /// <summary>
        /// True if any one of the symbol's notifications is still flagged, even if others were
        /// already reset.
        /// </summary>
        internal bool HasSymbolChanged(ISymbol symbol)
        {
            lock (this._sync)
            {
                return this._symbolHandles.Any(e => e.Value.Symbol.Equals(symbol) && e.Value.ValueChanged);
            }
        }

        /// <summary>
        /// Clears the flag of this handle only; other handles on the same symbol keep theirs.
        /// Unknown handles are ignored.
        /// </summary>
        internal void ResetNotificationValueChanged(uint notificationHandle)
        {
            lock (this._sync)
            {
                SymbolChangedInfo? info = null;
                if (this._symbolHandles.TryGetValue(notificationHandle, out info))
                {
                    info.ValueChanged = false;
                }
            }
        }

        /// <summary>
        /// Keeps the time the notification was last sent; the cycle and MaxDelay are measured from it.
        /// </summary>
        internal void SetNotificationTimeStamp(uint notificationHandle, DateTimeOffset timeStamp)
        {
            lock (this._sync)
            {
                if (this._notificationInfos.TryGetValue(notificationHandle, out var info))
                {
                    info.timeStamp = timeStamp;
                    // TryGetValue hands out a copy of the value tuple, so the changed copy must be
                    // stored back or the new time stamp is lost.
                    this._notificationInfos[notificationHandle] = info;
                }
            }
        }

        /// <summary>
        /// Unknown or removed handles report false.
        /// </summary>
        internal bool HasNotificationValueChanged(uint notificationHandle)
        {
            lock (this._sync)
            {
                SymbolChangedInfo? info = null;
                if (this._symbolHandles.TryGetValue(notificationHandle, out info))
                {
                    return info.ValueChanged;
                }
                return false;
            }
        }

        /// <summary>
        /// Per-handle holder; ValueChanged is changed in place through the reference kept in
        /// _symbolHandles.
        /// </summary>
        internal class SymbolChangedInfo
        {
            private ISymbol _symbol;
            private bool _valueChanged;

            public SymbolChangedInfo(ISymbol symbol, bool valueChanged)
            {
                this._symbol = symbol;
                this._valueChanged = valueChanged;
            }

            public ISymbol Symbol { get { return this._symbol; } }
            public bool ValueChanged { get { return this._valueChanged; } set { this._valueChanged = value; } }
        }
    }

    internal static class NotificationsExtension
    {
        /// <summary>
        /// Folds with seed 0, since gcd(0, x) = x; an empty sequence yields 0.
        /// </summary>
        internal static int GreatestCommonDivisor(this IEnumerable<int> numbers) => numbers.Aggregate(0, GreatestCommonDivisor);

        /// <summary>
        /// Euclid's algorithm, e.g. (100, 250) to (250, 100) to (100, 50) to (50, 0), giving 50.
        /// </summary>
        internal static int GreatestCommonDivisor(int a, int b)
        {
            return b == 0 ? a : GreatestCommonDivisor(b, a % b);
        }
    }
}
