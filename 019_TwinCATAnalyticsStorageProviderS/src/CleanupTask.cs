/*
 * Hold the configuration of one cleanup as immutable values. CleanupSettings carries the full set.
 * CleanupSettingsUpdate carries the same values except Mode, Scope and TargetID. Both constructors
 * turn null strings into empty strings and a null retain list into an empty list, so no reader has
 * to check for null. HasSameConfiguration compares two CleanupSettings while ignoring the key and
 * the order of retained records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Storage;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup
{
    /// <summary>
    /// The retain list passed in is stored by reference, so later changes to that list by the
    /// caller show through RetainRecords.
    /// </summary>
    internal sealed class CleanupSettings
    {
        internal CleanupSettings(
            Guid cleanupKey,
            CleanupMode mode,
            long modeParameter,
            int checkInterval,
            CleanupPublishMode publish,
            string resultTopic,
            string connSettings,
            string brokerAlias,
            List<long> retainRecords,
            bool autoStart,
            CleanupScope scope,
            long targetID,
            CleanupReferenceTime referenceTime,
            long lifetime,
            string alias = null)
        {
            CleanupKey = cleanupKey;
            Mode = mode;
            ModeParameter = modeParameter;
            CheckInterval = checkInterval;
            Publish = publish;
            // Because null becomes empty, a null and an empty topic compare equal in
            // HasSameConfiguration.
            ResultTopic = resultTopic ?? string.Empty;
            ConnSettings = connSettings ?? string.Empty;
            BrokerAlias = brokerAlias ?? string.Empty;
            // An empty list instead of null keeps the OrderBy calls in HasSameConfiguration from
            // throwing.
            RetainRecords = retainRecords ?? new List<long>();
            AutoStart = autoStart;
            Scope = scope;
            TargetID = targetID;
            ReferenceTime = referenceTime;
            Lifetime = lifetime;
            Alias = alias ?? string.Empty;
        }

        internal Guid              CleanupKey     { get; }
        internal CleanupMode       Mode           { get; }
        internal long              ModeParameter  { get; }
        internal int               CheckInterval  { get; }
        internal CleanupPublishMode Publish       { get; }
        internal string            ResultTopic    { get; }
        internal string            ConnSettings   { get; }
        internal string            BrokerAlias    { get; }
        internal List<long>        RetainRecords  { get; }
        internal bool              AutoStart      { get; }
        internal CleanupScope      Scope          { get; }
        internal long              TargetID       { get; }
        internal CleanupReferenceTime ReferenceTime { get; }
        internal long              Lifetime       { get; }
        internal string            Alias          { get; }

        /// <summary>
        /// Returns true if all configuration properties are equal to <paramref name="other"/>.
        /// CleanupKey is excluded.
        /// </summary>
        internal bool HasSameConfiguration(CleanupSettings other) =>
            other != null
            && Mode           == other.Mode
            && ModeParameter  == other.ModeParameter
            && CheckInterval  == other.CheckInterval
            && Publish        == other.Publish
            && ResultTopic    == other.ResultTopic
            && ConnSettings   == other.ConnSettings
            && BrokerAlias    == other.BrokerAlias
            && AutoStart      == other.AutoStart
            && Scope          == other.Scope
            && TargetID       == other.TargetID
            && ReferenceTime  == other.ReferenceTime
            && Lifetime       == other.Lifetime
            && Alias          == other.Alias
            && RetainRecords.OrderBy(id => id).SequenceEqual(other.RetainRecords.OrderBy(id => id));
    }

    /// <summary>
    /// Normalizes nulls like CleanupSettings; it has no Mode, Scope or TargetID values.
    /// </summary>
    internal sealed class CleanupSettingsUpdate
    {
        internal CleanupSettingsUpdate(
            Guid cleanupKey,
            long modeParameter,
            int checkInterval,
            CleanupPublishMode publish,
            string resultTopic,
            string connSettings,
            string brokerAlias,
            List<long> retainRecords,
            bool autoStart,
            CleanupReferenceTime referenceTime,
            long lifetime,
            string alias = null)
        {
            CleanupKey = cleanupKey;
            ModeParameter = modeParameter;
            CheckInterval = checkInterval;
            Publish = publish;
            ResultTopic = resultTopic ?? string.Empty;
            ConnSettings = connSettings ?? string.Empty;
            BrokerAlias = brokerAlias ?? string.Empty;
            // Null becomes a new empty list; a non-null list is kept by reference.
            RetainRecords = retainRecords ?? new List<long>();
            AutoStart = autoStart;
            ReferenceTime = referenceTime;
            Lifetime = lifetime;
            Alias = alias ?? string.Empty;
        }

        internal Guid               CleanupKey     { get; }
        internal long               ModeParameter  { get; }
        internal int                CheckInterval  { get; }
        internal CleanupPublishMode Publish        { get; }
        internal string             ResultTopic    { get; }
        internal string             ConnSettings   { get; }
        internal string             BrokerAlias    { get; }
        internal List<long>         RetainRecords  { get; }
        internal bool               AutoStart      { get; }
        internal CleanupReferenceTime ReferenceTime { get; }
        internal long               Lifetime       { get; }
        internal string             Alias          { get; }
    }
}
