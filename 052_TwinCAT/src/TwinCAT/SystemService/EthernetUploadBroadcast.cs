/*
 * Reads and writes the binary form of the coupler upload broadcast and its replies, with every
 * field little-endian. The span constructor parses a received message and reads table words only
 * when the command carries the response flag. GetNativeDataSize gives the byte count that
 * Serialize then writes into a buffer supplied by the caller. Both walk the tables in order, using
 * a running position that starts right after the fixed header of command, address and table count.
 */
using System;
using System.Buffers.Binary;
using TwinCAT.Ads.Native;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// A table request or reply of the coupler upload broadcast: table number, word offset, length in
    /// words and (in replies) the words.
    /// </summary>
    internal class EthernetUploadBroadcastTab
    {
        internal ushort tab;
        internal ushort offset;
        internal ushort dataLength;
        /// <summary>
        /// Null in requests and in tables built with the three-value constructor; in parsed replies
        /// it holds dataLength words.
        /// </summary>
        internal ushort[] data;

        internal EthernetUploadBroadcastTab(ushort tab, ushort offset, ushort dataLength)
        {
            this.tab = tab;
            this.offset = offset;
            this.dataLength = dataLength;
        }
    }

    /// <summary>
    /// The coupler upload broadcast sent through the system service (and the couplers' replies):
    /// command (4), socket address (16), table count (4), then each table as number, offset and length
    /// (2 bytes each), followed in replies (command with the response flag) by its words.
    /// </summary>
    internal class EthernetUploadBroadcast
    {
        internal UdpFwLoaderFlags cmd;
        internal sockaddr_in outAddr = new sockaddr_in();
        internal EthernetUploadBroadcastTab[] tabs = Array.Empty<EthernetUploadBroadcastTab>();

        internal EthernetUploadBroadcast()
        {
        }

        internal EthernetUploadBroadcast(ReadOnlySpan<byte> data)
        {
            cmd = (UdpFwLoaderFlags)BinaryPrimitives.ReadUInt32LittleEndian(data);
            SockAddrInMarshaler.Unmarshal(data.Slice(4), out outAddr);
            // The table count sits right after the 4-byte command and the marshalled address.
            int count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(4 + sockaddr_in.MarshalSize));
            // Tables begin at 8 + MarshalSize: 4 bytes for the command, the address, then 4 bytes
            // for the count.
            int pos = 8 + sockaddr_in.MarshalSize;
            // Only replies carry words after each 6-byte table header, so data stays null for
            // parsed requests.
            bool withData = (cmd & UdpFwLoaderFlags.co_nUdpCommandResponseFlag) != 0;
            tabs = new EthernetUploadBroadcastTab[count];
            for (int i = 0; i < count; i++)
            {
                var tab = new EthernetUploadBroadcastTab(BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(pos)),
                    BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(pos + 2)), BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(pos + 4)));
                pos += 6;
                if (withData)
                {
                    tab.data = new ushort[tab.dataLength];
                    // Each word moves pos on by 2, so the next table header starts right after the
                    // last word of this one.
                    for (int w = 0; w < tab.dataLength; w++, pos += 2)
                    {
                        tab.data[w] = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(pos));
                    }
                }
                tabs[i] = tab;
            }
        }

        /// <summary>
        /// The result is the number of bytes Serialize writes for the same object.
        /// </summary>
        internal int GetNativeDataSize()
        {
            int size = 8 + sockaddr_in.MarshalSize;
            foreach (var tab in tabs)
            {
                // Each table adds 6 header bytes plus 2 per word held in data; for example, a
                // table with 3 words and one without data add 12 + 6 = 18 bytes to the fixed 8 +
                // MarshalSize.
                size += 6 + (tab.data?.Length ?? 0) * 2;
            }
            return size;
        }

        /// <summary>
        /// The buffer must hold at least GetNativeDataSize bytes, or a write past its end throws;
        /// the returned position equals that size.
        /// </summary>
        internal int Serialize(byte[] buffer)
        {
            var data = buffer.AsSpan();
            BinaryPrimitives.WriteUInt32LittleEndian(data, (uint)cmd);
            SockAddrInMarshaler.Marshal(outAddr, data.Slice(4));
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(4 + sockaddr_in.MarshalSize), tabs.Length);
            int pos = 8 + sockaddr_in.MarshalSize;
            foreach (var tab in tabs)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(data.Slice(pos), tab.tab);
                BinaryPrimitives.WriteUInt16LittleEndian(data.Slice(pos + 2), tab.offset);
                // dataLength is written as stored, while the words that follow come from data.
                BinaryPrimitives.WriteUInt16LittleEndian(data.Slice(pos + 4), tab.dataLength);
                pos += 6;
                // A table with null data writes only its 6-byte header.
                foreach (ushort word in tab.data ?? Array.Empty<ushort>())
                {
                    BinaryPrimitives.WriteUInt16LittleEndian(data.Slice(pos), word);
                    pos += 2;
                }
            }
            return pos;
        }
    }
}
