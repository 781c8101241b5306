/*
 * Carries a trace message with the local time at which these arguments were created.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
	public class TraceMsgEventArgs : EventArgs
	{
		public TraceMsgEventArgs(string msg)
		{
			this.Message = msg;
			this.Timestamp = DateTime.Now;
		}

		public string Message { get; internal set; }
		public DateTime Timestamp { get; internal set; }
	}
}
