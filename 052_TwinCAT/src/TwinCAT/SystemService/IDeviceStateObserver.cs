/*
 * Declares a watched set of AmsNetIds, edited through Add, AddRange, Remove and RemoveRange and
 * read through Addresses and Contains. It also has an AdsState indexer per id and a
 * DeviceStateChanged event.
 */
using System;
using System.Collections.Generic;
using TwinCAT.Ads;

namespace TwinCAT.SystemService
{
    public interface IDeviceStateObserver
    {
        void Add(AmsNetId target);
        void AddRange(IEnumerable<AmsNetId> addresses);
        IList<AmsNetId> Addresses { get; }

        bool Contains(AmsNetId amsNetId);
        /// <summary>
        /// Triggered, when the DeviceStateChanged.
        /// </summary>
        event EventHandler<DeviceStateChangedEventArgs> DeviceStateChanged;
        bool Remove(AmsNetId target);
        void RemoveRange(IEnumerable<AmsNetId> targets);
        AdsState this[AmsNetId netId] { get; }
    }
}
