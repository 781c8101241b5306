using System;
using System.Collections.Generic;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// The states of one or more observed devices changed.
    /// </summary>
    public class DeviceStateChangedEventArgs : EventArgs
    {
        public DeviceStateChangedEventArgs(IList<DeviceStateInfo> deviceInfos)
        {
            DeviceInfos = deviceInfos;
        }

        public IList<DeviceStateInfo> DeviceInfos { get; }
    }
}
