namespace TwinCAT.Network
{
    using System;
    using System.Buffers.Binary;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using TwinCAT.Ads;
    using TwinCAT.Core;

    /// <summary>
    /// Network adapters and names of targets: the adapter table that a target's system service
    /// returns (index group 0x2BD, offset 1: first its byte size, then the data), and DNS look-ups.
    /// </summary>
    internal static class AdsNICHelper
    {
        private const uint IpHelperIndexGroup = 0x2BD;
        private const uint AdaptersInfoOffset = 1;

        /// <summary>Reads the network adapters of the target <paramref name="gateway"/>.</summary>
        public static ResultValue<ReadOnlyNetworkAdapterCollection> ReadNetworkAdapters(AmsNetId gateway)
            => AsyncHelper.RunSync(() => ReadNetworkAdaptersAsync(gateway, CancellationToken.None));

        /// <summary>Reads the network adapters of the target <paramref name="gateway"/> asynchronously.</summary>
        public static async Task<ResultValue<ReadOnlyNetworkAdapterCollection>> ReadNetworkAdaptersAsync(AmsNetId gateway, CancellationToken cancel)
        {
            using var client = new AdsClient();
            client.Connect(gateway, (int)AmsPort.SystemService);

            byte[] sizeBuffer = new byte[sizeof(int)];
            ResultRead result = await client.ReadAsync(IpHelperIndexGroup, AdaptersInfoOffset, sizeBuffer, cancel).ConfigureAwait(false);
            if (result.Succeeded)
            {
                byte[] data = new byte[BinaryPrimitives.ReadInt32LittleEndian(sizeBuffer)];
                result = await client.ReadAsync(IpHelperIndexGroup, AdaptersInfoOffset, data, cancel).ConfigureAwait(false);
                if (result.Succeeded)
                {
                    return new ResultValue<ReadOnlyNetworkAdapterCollection>(new NetworkAdapterCollection(data.AsSpan(0, result.ReadBytes), true).AsReadOnly());
                }
            }
            return ResultValue<ReadOnlyNetworkAdapterCollection>.CreateError(result.ErrorCode);
        }

        /// <summary>Looks the host name of <paramref name="ip"/> up in the DNS.</summary>
        public static bool TryGetHostName(IPAddress ip, out string hostName)
        {
            try
            {
                hostName = Dns.GetHostEntry(ip).HostName;
                return !string.IsNullOrEmpty(hostName);
            }
            catch (SocketException)
            {
                hostName = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// The IPv4 addresses of <paramref name="hostName"/> in the DNS, each with the mask of the
        /// <paramref name="context"/> interface whose subnet holds it (255.255.255.255 where none does).
        /// Null if the name is unknown.
        /// </summary>
        public static ReadOnlyNICInfoCollection? GetNicsViaDns(string hostName, ReadOnlyNICInfoCollection? context)
        {
            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(hostName);
            }
            catch (SocketException)
            {
                return null;
            }
            var nics = new NICInfoCollection(addresses
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                .Select(ip => new NICInfo(ip, context?.FirstOrDefault(local => local.SameSubNet(ip))?.Mask ?? IPAddress.Broadcast)));
            return nics.AsReadOnly();
        }
    }
}
