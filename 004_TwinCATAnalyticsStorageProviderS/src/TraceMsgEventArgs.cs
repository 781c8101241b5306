/*
 * Two event payloads: a trace message stamped when it is created, and a connection-closed message
 * held in a public field.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public class TraceMsgEventArgs : EventArgs
    {
        public TraceMsgEventArgs(string msg)
        {
            Message = msg;
            // DateTime.Now gives local time, not UTC.
            Timestamp = DateTime.Now;
        }
        public string Message { get; internal set; }
        public DateTime Timestamp { get; internal set; }
    }

    public class ConnectionClosed_EventArg : EventArgs
    {
        public string Message;

        public ConnectionClosed_EventArg(string msg)
        {
            Message = msg;
        }
    }


}
