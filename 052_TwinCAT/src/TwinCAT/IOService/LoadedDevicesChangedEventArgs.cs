using System;

namespace TwinCAT.IOService
{
	/// <summary>
	/// Provides data for the LoadIODevices ChngedEvent of a target
	/// </summary>
	public class LoadedDevicesChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Loaed Devices
		/// </summary>
		public readonly IODeviceCollection LoadedDevices;

		/// <summary>
		/// Initializes a new instance of the <see cref="LoadedDevicesChangedEventArgs"/> class.
		/// </summary>
		/// <param name="devices">The devices.</param>
		public LoadedDevicesChangedEventArgs(IODeviceCollection devices)
		{
			// IOServiceClass passes its buffered collection here, not a copy, so changing it
			// changes what LoadedDevices clones next.
			LoadedDevices = devices;
		}
	}
}
