/*
 * Describes how a device notification is sent: the transmission mode, the cycle time and the
 * maximal delay in ms. Instances cannot change after construction and compare by value, so
 * settings with the same three values are equal, hash alike and match with ==.
 */
using System;
using System.Diagnostics;

namespace TwinCAT.Ads
{
    /// <summary>
    /// The settings of a device notification: the transmission mode, the cycle time and the maximal delay (in ms).
    /// </summary>
    [DebuggerDisplay("Mode = {NotificationMode}, Cycle = {CycleTime}, MaxDelay = {MaxDelay}")]
    public class NotificationSettings : INotificationSettings, IEquatable<NotificationSettings>
    {
        public NotificationSettings(AdsTransMode mode, int cycleTime, int maxDelay)
        {
            NotificationMode = mode;
            CycleTime = cycleTime;
            MaxDelay = maxDelay;
        }

        /// <summary>Notification on change, checked every 200 ms, without maximal delay.</summary>
        public static NotificationSettings Default => new NotificationSettings(AdsTransMode.OnChange, 200, 0);

        public AdsTransMode NotificationMode { get; }

        public int CycleTime { get; }

        public int MaxDelay { get; }

        /// <summary>
        /// Null is never equal, and all three members must match.
        /// </summary>
        public bool Equals(NotificationSettings? other)
            => other is not null && NotificationMode == other.NotificationMode && CycleTime == other.CycleTime && MaxDelay == other.MaxDelay;

        public override bool Equals(object? obj) => obj is NotificationSettings other && Equals(other);

        /// <summary>
        /// Hashes the same three members that Equals compares, so equal settings always produce the
        /// same hash.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(NotificationMode, CycleTime, MaxDelay);

        /// <summary>
        /// Two nulls are equal and one null is not; otherwise the comparison goes to Equals.
        /// </summary>
        public static bool operator ==(NotificationSettings? a, NotificationSettings? b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(NotificationSettings? a, NotificationSettings? b) => !(a == b);

        /// <summary>
        /// For example, Default prints as "OnChange (Cycle: 200 ms, MaxDelay: 0 ms)".
        /// </summary>
        public override string ToString() => $"{NotificationMode} (Cycle: {CycleTime} ms, MaxDelay: {MaxDelay} ms)";
    }
}
