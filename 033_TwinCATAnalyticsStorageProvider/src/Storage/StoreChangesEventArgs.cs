/*
 * Carries the StorageInfo of a changed store to event handlers.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
	public class StoreChangesEventArgs : EventArgs
	{
		public StoreChangesEventArgs(StorageInfo info)
		{
			StoreInfo = info;
		}

		public StorageInfo StoreInfo { get; }
	}
}
