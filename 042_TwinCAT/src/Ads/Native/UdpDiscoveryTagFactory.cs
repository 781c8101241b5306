/*
 * Builds UdpDiscoveryTag values whose payload is already in wire form. Strings go through
 * StringMarshaler.Default, the result code is stored as the bytes of a uint, and route info goes
 * through AmsRegisterTpPortInMarshaller. The version structures are copied in their native layout
 * through an unmanaged buffer. Each public method fixes the tag id, so callers only supply the
 * value.
 */
using System;
using System.Runtime.InteropServices;
using TwinCAT.Router.Native;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.Native
{
    /// <summary>
    /// Creates the tags of UDP discovery responses.
    /// </summary>
    public static class UdpDiscoveryTagFactory
    {
        private static UdpDiscoveryTag CreateString(UdpDiscoveryTagID id, string value)
        {
            // The marshaler reports the size itself, so the array matches the encoded length
            // exactly.
            var data = new byte[StringMarshaler.Default.MarshalSize(value)];
            StringMarshaler.Default.Marshal(value, data);
            return new UdpDiscoveryTag(id, data);
        }

        public static UdpDiscoveryTag CreateComputerName(string computerName) => CreateString(UdpDiscoveryTagID.ComputerName, computerName);

        public static UdpDiscoveryTag CreateFingerprint(string fingerprint) => CreateString(UdpDiscoveryTagID.Fingerprint, fingerprint);

        public static UdpDiscoveryTag CreateFQDNName(string fqdn) => CreateString(UdpDiscoveryTagID.FQDNName, fqdn);

        /// <summary>
        /// BitConverter uses the machine byte order, so on a little-endian host the code is stored
        /// low byte first.
        /// </summary>
        public static UdpDiscoveryTag CreateResult(AdsErrorCode result) => new UdpDiscoveryTag(UdpDiscoveryTagID.Result, BitConverter.GetBytes((uint)result));

        public static UdpDiscoveryTag CreateTcVersion(Version version)
        {
            // A Version made without a build number has Build = -1, which the Version constructor
            // would reject; Math.Max clamps it to 0, e.g. 3.1 becomes 3.1.0.
            var adsVersion = AdsVersionConverter.Convert(new Version(version.Major, version.Minor, Math.Max(version.Build, 0)));
            return new UdpDiscoveryTag(UdpDiscoveryTagID.TcVersion, StructToBytes(adsVersion));
        }

        /// <summary>
        /// The tag carries the full native size of the structure, e.g. 276 bytes for OSVersionInfo.
        /// </summary>
        public static UdpDiscoveryTag CreateOsVersion(OSVersionInfo osVersion) => new UdpDiscoveryTag(UdpDiscoveryTagID.TargetOs, StructToBytes(osVersion));

        public static UdpDiscoveryTag CreateRouteInfo(AmsRegisterTpPortIn routeInfo)
        {
            var data = new byte[AmsRegisterTpPortInMarshaller.MarshalSize];
            AmsRegisterTpPortInMarshaller.Marshal(routeInfo, data);
            return new UdpDiscoveryTag(UdpDiscoveryTagID.RouteInfo, data);
        }

        /// <summary>
        /// Marshal.SizeOf throws for objects without a marshallable layout, so only layout classes
        /// or structs can be passed.
        /// </summary>
        private static byte[] StructToBytes(object value)
        {
            var size = Marshal.SizeOf(value);
            var data = new byte[size];
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                // fDeleteOld is false because the buffer was just allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(value, ptr, false);
                Marshal.Copy(ptr, data, 0, size);
            }
            finally
            {
                // Freeing in finally keeps the unmanaged buffer from leaking if StructureToPtr or
                // Copy throws.
                Marshal.FreeHGlobal(ptr);
            }
            return data;
        }
    }
}
