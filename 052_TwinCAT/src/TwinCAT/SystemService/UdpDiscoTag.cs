using System;
using System.Runtime.InteropServices;
using TwinCAT.Ads.Native;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// A tag of an ADS UDP discovery frame: its ID (2 bytes), its length (2 bytes) and its data.
    /// </summary>
    internal class UdpDiscoTag
    {
        internal UdpDiscoveryTagID tagId;
        internal int tagLen;
        internal byte[] tag = Array.Empty<byte>();

        internal int GetNativeSizeOf() => 4 + tagLen;
    }

    /// <summary>
    /// Reads and writes <see cref="UdpDiscoTag"/>s in native memory.
    /// </summary>
    internal class UdpDiscoTagMarshaler
    {
        private readonly string _cookie;

        internal UdpDiscoTagMarshaler(string cookie)
        {
            _cookie = cookie;
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            var tag = new UdpDiscoTag
            {
                tagId = (UdpDiscoveryTagID)(ushort)Marshal.ReadInt16(pNativeData, 0),
                tagLen = (ushort)Marshal.ReadInt16(pNativeData, 2),
            };
            tag.tag = new byte[tag.tagLen];
            Marshal.Copy(pNativeData + 4, tag.tag, 0, tag.tagLen);
            return tag;
        }

        /// <summary>Writes the tag at <paramref name="pNative"/> and returns the position after it.</summary>
        public IntPtr MarshalManagedToNative(IntPtr pNative, object managedObj)
        {
            var tag = (UdpDiscoTag)managedObj;
            Marshal.WriteInt16(pNative, 0, unchecked((short)(ushort)tag.tagId));
            Marshal.WriteInt16(pNative, 2, unchecked((short)(ushort)tag.tagLen));
            Marshal.Copy(tag.tag, 0, pNative + 4, tag.tagLen);
            return pNative + tag.GetNativeSizeOf();
        }
    }
}
