/*
 * Works out whether an IoT stream topic carries binary or JSON data. The topic text is checked
 * first. If it names neither kind, a cloned connection subscribes to every subtopic under it and
 * watches which kinds of transmit notifications arrive within a few seconds. Data notifications
 * win over symbol ones, and binary wins over JSON. The clone is disconnected and both wait events
 * are disposed before returning, and any exception yields Unknown.
 */
using System;
using System.Linq;
using System.Threading;

namespace TwinCAT.IoT.Communication.Client
{
    public static class StreamTypeHelper
    {
        /// <summary>
        /// Routes the concrete client through the interface overload; connected reports only
        /// whether the temporary clone managed to connect.
        /// </summary>
        public static StreamType GetStreamType(this TcIoTCommunication com, string topic, out bool connected) => GetStreamType((Definition.ITcIoTCommunication)com, topic, out connected);

        public static StreamType GetStreamType(this Definition.ITcIoTCommunication com, string topic, out bool connected)
        {
            connected = false;
            try
            {
                // A topic that already contains a Bin/Tx or Json/Tx segment is resolved without
                // any network traffic, and connected stays false.
                if (StreamTypeFromTopic(topic, out var type, out var isData))
                    return type;

                // Probing uses a separate instance so the subscription and handler never touch the
                // caller's connection; the using block disposes it.
                using (var com_cloned = com.CreateInstance())
                {
                    // A return value of zero is treated as a successful connect; any other value
                    // skips probing and ends in Unknown.
                    if (com_cloned.Connect() == 0)
                    {
                        connected = true;
                        bool jsonRecieved = false;
                        bool jsonDataRecieved = false;
                        bool binRecieved = false;
                        bool binDataRecieved = false;
                        var SyncRoot = new object();
                        var waitDataEvt = new ManualResetEvent(false);
                        var waitEvt = new ManualResetEvent(false);
                        try
                        {
                            // Runs on whatever thread delivers notifications and records which
                            // stream kinds, and whether data topics, were seen. The events are set
                            // under SyncRoot and through null checks because the finally block
                            // nulls them, so a late notification after cleanup does nothing
                            // instead of touching a disposed event.
                            void onDataReceive(object sender, Definition.ITcIoTNotificationEventArgs e)
                            {
                                if (StreamTypeFromTopic(e.Notification, out var type, out var isData))
                                {
                                    if (type == StreamType.Json)
                                    {
                                        jsonRecieved = true;
                                        if (isData)
                                            jsonDataRecieved = true;
                                    }
                                    if (type == StreamType.Bin)
                                    {
                                        binRecieved = true;
                                        if (isData)
                                            binDataRecieved = true;
                                    }

                                    lock (SyncRoot)
                                    {
                                        if (isData)
                                            waitDataEvt?.Set();
                                        waitEvt?.Set();
                                    }
                                }
                            }

                            com_cloned.Data_Receive += onDataReceive;
                            // Trailing slashes are trimmed so the wildcard subscription is always
                            // topic/#, e.g. "Plant/Stream1/" becomes "Plant/Stream1/#".
                            com_cloned.AddNotification(topic.TrimEnd('/') + "/#");

                            // Waits up to five seconds for any recognised notification. If both
                            // kinds have arrived but no data topic shows up in a 10 ms check, one
                            // more second is spent waiting for a data topic to break the tie.
                            if (waitEvt.WaitOne(5000))
                            {
                                if (!waitDataEvt.WaitOne(10) && binRecieved && jsonRecieved)
                                    waitDataEvt.WaitOne(1000);

                                // Priority order: binary data, JSON data, binary symbols, JSON
                                // symbols; a timeout falls through to Unknown.
                                if (binDataRecieved)
                                    return StreamType.Bin;

                                if (jsonDataRecieved)
                                    return StreamType.Json;

                                if (binRecieved)
                                    return StreamType.Bin;

                                if (jsonRecieved)
                                    return StreamType.Json;
                            }
                        }
                        finally
                        {
                            com_cloned.Disconnect();

                            lock (SyncRoot)
                            {
                                waitEvt.Dispose();
                                waitEvt = null;
                                waitDataEvt.Dispose();
                                waitDataEvt = null;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return StreamType.Unknown;
        }

        /// <summary>
        /// Matching is case-insensitive via ToUpper, and binary wins when both segments appear. For
        /// example Line1/Bin/Tx/Data gives Bin with isData true, and Line1/Json/Tx/Symbols gives
        /// Json with isData false. A null topic throws, which GetStreamType's catch turns into
        /// Unknown.
        /// </summary>
        public static bool StreamTypeFromTopic(string topic, out StreamType type, out bool isData)
        {
            var topicUpper = topic.ToUpper();
            if (topicUpper.Contains("/BIN/TX/"))
            {
                isData = topicUpper.Contains("/TX/DATA");
                type = StreamType.Bin;
                return true;
            }

            if (topicUpper.Contains("/JSON/TX/"))
            {
                isData = topicUpper.Contains("/JSON/TX/DATA");
                type = StreamType.Json;
                return true;
            }

            type = StreamType.Unknown;
            isData = false;
            return false;
        }
    }
}
