using System;
using System.Diagnostics;

namespace TwinCAT.Ads
{
    /// <summary>
    /// How a device notification is sent.
    /// </summary>
    public enum AdsTransMode
    {
        None = 0,
        ClientCycle = 1,
        ClientOnChange = 2,
        /// <summary>The server sends the value cyclically.</summary>
        Cyclic = 3,
        /// <summary>The server sends the value cyclically (alias of <see cref="Cyclic"/>).</summary>
        ServerCycle = Cyclic,
        /// <summary>The server sends the value when it changes.</summary>
        OnChange = 4,
        /// <summary>The server sends the value when it changes (alias of <see cref="OnChange"/>).</summary>
        ServerOnChange = OnChange,
        CyclicInContext = 5,
        OnChangeInContext = 6,
    }

    /// <summary>
    /// The settings of a device notification.
    /// </summary>
    public interface INotificationSettings
    {
        AdsTransMode NotificationMode { get; }

        /// <summary>Cycle time in ms.</summary>
        int CycleTime { get; }

        /// <summary>Maximal delay in ms.</summary>
        int MaxDelay { get; }
    }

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

        public bool Equals(NotificationSettings? other)
            => other is not null && NotificationMode == other.NotificationMode && CycleTime == other.CycleTime && MaxDelay == other.MaxDelay;

        public override bool Equals(object? obj) => obj is NotificationSettings other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(NotificationMode, CycleTime, MaxDelay);

        public static bool operator ==(NotificationSettings? a, NotificationSettings? b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(NotificationSettings? a, NotificationSettings? b) => !(a == b);

        public override string ToString() => $"{NotificationMode} (Cycle: {CycleTime} ms, MaxDelay: {MaxDelay} ms)";
    }
}
