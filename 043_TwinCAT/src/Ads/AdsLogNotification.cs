/*
 * Holds one decoded log entry from an ADS server and renders it as a single text line; the
 * severity is derived from the flag bits rather than stored.
 */
using System;
using System.Buffers;

namespace TwinCAT.Ads
{
    public struct AdsLogNotification
    {
        public DateTimeOffset TimeStamp;
        public LogMessageTypeFlags MessageFlags;
        public int ServerPort;

        public LogMessageType MessageType
        {
            get
            {
                // Error wins over Warning when both bits are set; with neither bit set, the entry
                // counts as a plain message.
                if (MessageFlags.HasFlag(LogMessageTypeFlags.Error))
                    return LogMessageType.Error;
                if (MessageFlags.HasFlag(LogMessageTypeFlags.Warning))
                    return LogMessageType.Warning;
                return LogMessageType.Message;
            }
        }

        public string DeviceName;
        public string Message;

        public override string ToString()
        {
            string msgType = "MSG";
            switch (MessageType)
            {
                case LogMessageType.Error:
                    msgType = "ERR";
                    break;
                case LogMessageType.Warning:
                    msgType = "WRN";
                    break;
                case LogMessageType.Message:
                    msgType = "MSG";
                    break;
            }
            // Example output: "WRN | 14:03:09:250 |'Device 1' (100): text", with the milliseconds
            // after a colon rather than a dot.
            return $"{msgType} | {TimeStamp:HH:mm:ss:fff} |'{DeviceName}' ({ServerPort}): {Message}";
        }
    }
}
