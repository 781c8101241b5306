/*
 * Carries the result of a status check for one target id and converts it to and from one text
 * line. ToString writes "StatusMsg: ID|<guid>|<status>|<message>", and Parse reads that layout
 * back by position.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public class DataStoreStatusMessageEventArgs : EventArgs
    {
        public Guid TargetID { get; } = Guid.Empty;

        public DataStoreStatusMessageEventArgs(Guid targetId, DataStoreCheckStatus status, string msg)
        {
            TargetID = targetId;
            Status = status;
            Message = msg;
        }

        public DataStoreCheckStatus Status { get; }

        public string Message { get; }

        public override string ToString()
        {
            return "StatusMsg: ID|" + TargetID + "|" + Status + "|" + Message;
        }

        public static DataStoreStatusMessageEventArgs Parse(string msg)
        {
            // Removes the fixed prefix and splits on '|': items[1] is the Guid, items[2] the
            // status name and items[3] the message.
            var items = msg.Substring("StatusMsg: ".Length).Split('|');

            var status = (DataStoreCheckStatus)Enum.Parse(typeof(DataStoreCheckStatus), items[2]);

            // A Guid that cannot be parsed gives null instead of an exception, but an unknown
            // status name makes Enum.Parse throw.
            if (Guid.TryParse(items[1], out var storageId))
                return new DataStoreStatusMessageEventArgs(storageId, status, items[3]);
            return null;
        }
    }
}
