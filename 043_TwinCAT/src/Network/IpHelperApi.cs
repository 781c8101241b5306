namespace TwinCAT.Network
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Reads network adapter tables: those of this machine, and those a target's system service
    /// returns as a sequence of <see cref="IPAdapterInfo"/> records.
    /// </summary>
    internal static class IpHelperApi
    {
        /// <summary>The adapters of this machine.</summary>
        public static ReadOnlyNetworkAdapterCollection GetAdapters()
        {
            var coll = new NetworkAdapterCollection();
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties props;
                try
                {
                    props = ni.GetIPProperties();
                }
                catch (NetworkInformationException)
                {
                    continue;
                }
                var nics = props.UnicastAddresses
                    .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(u => new NICInfo(u.Address, u.IPv4Mask ?? IPAddress.None));
                var gateways = props.GatewayAddresses.Select(g => g.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork);
                coll.Add(new NetworkAdapter(ni.Name, ni.Description, ni.GetPhysicalAddress(), ni.NetworkInterfaceType, nics, gateways));
            }
            return coll.AsReadOnly();
        }

        /// <summary>
        /// Parses the adapter table of a target: consecutive <see cref="IPAdapterInfo"/> records.
        /// With <paramref name="offset"/> the record links are offsets into the buffer, so only the
        /// first entry of each address list is held in the record itself.
        /// </summary>
        public static List<NetworkAdapter> GetAdapters(ReadOnlySpan<byte> bytes, bool offset)
        {
            var ret = new List<NetworkAdapter>();
            int size = Marshal.SizeOf<IPAdapterInfo>();
            byte[] buffer = bytes.ToArray();
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                for (int pos = 0; pos + size <= buffer.Length; pos += size)
                {
                    var info = Marshal.PtrToStructure<IPAdapterInfo>(handle.AddrOfPinnedObject() + pos);
                    var nics = new List<NICInfo>();
                    if (IPAddress.TryParse(info.IPAddressList.IpAddress, out var ip) && !ip.Equals(IPAddress.Any))
                    {
                        IPAddress.TryParse(info.IPAddressList.IpMask, out var mask);
                        nics.Add(new NICInfo(ip, mask ?? IPAddress.None));
                    }
                    var gateways = new List<IPAddress>();
                    if (IPAddress.TryParse(info.GatewayList.IpAddress, out var gw))
                        gateways.Add(gw);
                    byte[] mac = (info.Address ?? Array.Empty<byte>()).Take(Math.Clamp(info.AddressLength, 0, 8)).ToArray();
                    ret.Add(new NetworkAdapter(info.AdapterName, info.Description, new PhysicalAddress(mac), info.Type, nics, gateways));
                    if (!offset && info.Next == 0)
                        break;
                }
            }
            finally
            {
                handle.Free();
            }
            return ret;
        }
    }
}
