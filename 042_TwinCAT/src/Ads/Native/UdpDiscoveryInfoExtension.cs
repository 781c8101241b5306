/*
 * Typed accessors over the tag list of a UDP discovery message. Each one finds the first tag with
 * a given id through GetUdpDiscoveryTag, then decodes that tag's raw bytes. The bytes can become
 * an AmsNetId, a little-endian uint, a string through StringMarshaler, or a structure copied with
 * Marshal.PtrToStructure. A missing tag usually yields null; the version and target-OS accessors
 * instead return an empty Version or OperatingSystem2.Empty.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using TwinCAT.TypeSystem;
using System.Buffers.Binary;

namespace TwinCAT.Ads.Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class UdpDiscoveryInfoExtension
    {
        /// <summary>
        /// Returns the first tag whose id matches; later duplicates are ignored, and null comes
        /// back when Tags is null or no tag matches.
        /// </summary>
        public static UdpDiscoveryTag? GetUdpDiscoveryTag(this UdpDiscoveryInfo disco, UdpDiscoveryTagID tagType)
        {
            if (disco.Tags != null)
            {
                foreach (var tag in disco.Tags)
                {
                    if (tagType == tag.tagId)
                    {
                        return tag;
                    }
                }
            }
            return null;
        }


        public static AmsNetId? GetTagNetIdValue(this UdpDiscoveryInfo disco)
        {
            // The tag bytes are passed as they are to the AmsNetId constructor.
            var tag = GetUdpDiscoveryTag(disco, UdpDiscoveryTagID.NetId);
            if (tag != null)
            {
                if (tag.tag != null)
                {
                    return new AmsNetId(tag.tag);
                }
            }
            return null;
        }


        /// <summary>
        /// Decodes the tag as a little-endian uint; any nonzero value means true, and an absent tag
        /// gives false, never null.
        /// </summary>
        public static bool? GetTagTemporaryValue(this UdpDiscoveryInfo disco)
        {
            var tag = GetUdpDiscoveryTag(disco, UdpDiscoveryTagID.Temporary);
            var value = (uint)0;
            if (tag != null)
            {
                value = BinaryPrimitives.ReadUInt32LittleEndian(tag.tag);
            }
            return value != 0;
        }

        public static string? GetTagComputerNameValue(this UdpDiscoveryInfo disco)
            => disco.GetTagValueString(UdpDiscoveryTagID.ComputerName);

        public static string? GetTagRouteNameValue(this UdpDiscoveryInfo disco)
            => disco.GetTagValueString(UdpDiscoveryTagID.RouteName);

        public static string? GetTagDescriptionValue(this UdpDiscoveryInfo disco)
            => disco.GetTagValueString(UdpDiscoveryTagID.Description);


        /// <summary>
        /// Copies the tag bytes into an AdsVersion structure and converts it; if the tag is absent
        /// or shorter than AdsVersion, the result is an empty Version.
        /// </summary>
        public static Version GetTagTcVersionValue(this UdpDiscoveryInfo disco)
        {
            var version = new Version();
            var tag = disco.GetUdpDiscoveryTag(UdpDiscoveryTagID.TcVersion);
            if (tag != null)
            {
                AdsVersion? adsVersion = null;
                unsafe
                {
                    // Pinning a null array gives a null pointer, which is harmless here because
                    // the length check below stops PtrToStructure from running.
                    fixed (byte* ptr = tag.tag)
                    {
                        if (tag.tag != null && tag.tag.Length >= Marshal.SizeOf(typeof(AdsVersion)))
                            adsVersion = (AdsVersion?)Marshal.PtrToStructure(new IntPtr(ptr), typeof(AdsVersion));
                    }
                }
                if (adsVersion != null)
                {
                    version = AdsVersionConverter.Convert(adsVersion);
                }
                else
                {
                    version = new Version();
                }
            }
            return version;
        }

        /// <summary>
        /// Get Value with tagType
        /// </summary>
        public static string? GetTagValueString(this UdpDiscoveryInfo disco, UdpDiscoveryTagID tagType)
        {
            string? value = null;
            var tag = disco.GetUdpDiscoveryTag(tagType);
            if (tag != null)
            {
                // StringMarshaler.Default decodes the raw bytes; the result stays null when the
                // tag is missing.
                StringMarshaler.Default.Unmarshal(tag.tag, out value);
            }
            return value;
        }

        private static uint? GetTagValueUInt(this UdpDiscoveryInfo disco, UdpDiscoveryTagID tagType)
        {
            uint? value = default;
            var tag = disco.GetUdpDiscoveryTag(tagType);
            if (tag != null)
            {
                if (tag.tag != null)
                {
                    // Only a tag of exactly 4 bytes is decoded; any other length gives null rather
                    // than a partial or truncated value.
                    if (tag.tag.Length == 4)
                    {
                        value = BinaryPrimitives.ReadUInt32LittleEndian(tag.tag);
                    }
                }
            }
            return value;
        }


        /// <summary>
        /// Get Value with tagType
        /// </summary>
        private static byte[]? GetTagValue(this UdpDiscoveryInfo disco, UdpDiscoveryTagID tagType)
        {
            byte[]? value = null;
            var tag = disco.GetUdpDiscoveryTag(tagType);
            if (tag != null)
            {
                // Returns the tag's byte array itself, not a copy.
                value = tag.tag;
            }
            return value;
        }

        /// <summary>
        /// Copies the tag into an OSVersionInfo and turns its platform id and version numbers into
        /// an OperatingSystem2; tags shorter than OSVersionInfo give OperatingSystem2.Empty.
        /// </summary>
        public static OperatingSystem2 GetTagTargetOsValue(this UdpDiscoveryInfo disco)
        {
            var target = OperatingSystem2.Empty;
            var tag = disco.GetUdpDiscoveryTag(UdpDiscoveryTagID.TargetOs);
            if (tag != null)
            {

                OSVersionInfo? osVersionInfo = null;

                unsafe
                {
                    fixed (byte* ptr = tag.tag)
                    {
                        var datasize = Marshal.SizeOf(typeof(OSVersionInfo));
                        if (tag.tag != null && tag.tag.Length >= datasize)
                            osVersionInfo = (OSVersionInfo?)Marshal.PtrToStructure(new IntPtr(ptr), typeof(OSVersionInfo));
                    }
                }
                if (osVersionInfo != null)
                {

                    // Negative parts are clamped to 0 because the Version constructor rejects
                    // negative components.
                    var major = (osVersionInfo.dwMajorVersion >= 0) ? osVersionInfo.dwMajorVersion : 0;
                    var minor = (osVersionInfo.dwMinorVersion >= 0) ? osVersionInfo.dwMinorVersion : 0;
                    var build = (osVersionInfo.dwBuildNumber >= 0) ? osVersionInfo.dwBuildNumber : 0;

                    // Platform ids 2 and 3 map directly to WinNT and WinCE; id 1 and every other
                    // id fall back to parsing the platform from versionString.
                    switch (osVersionInfo.dwPlatformId)
                    {
                        case 1:
                            {
                                var rtplatform = RTPlatform.Unknown;
                                RTPlatformConverter.TryParseRTPlatform(osVersionInfo.versionString, out rtplatform);
                                target = new OperatingSystem2(rtplatform, new Version(major, minor, build));
                            }
                            break;
                        case 2: // WinNT
                            target = new OperatingSystem2(RTPlatform.WinNT, new Version(major, minor, build));
                            break;
                        case 3: // WinCE
                            target = new OperatingSystem2(RTPlatform.WinCE, new Version(major, minor, build));
                            break;
                        default:
                            {
                                var rtplatform = RTPlatform.Unknown;
                                RTPlatformConverter.TryParseRTPlatform(osVersionInfo.versionString, out rtplatform);
                                target = new OperatingSystem2(rtplatform, new Version(major, minor, build));
                                break; ;
                            }
                    }
                }
            }
            return target;
        }

        public static uint? GetTagResultValue(this UdpDiscoveryInfo disco)
        {
            // Null unless the Result tag is present and exactly 4 bytes long.
            return disco.GetTagValueUInt(UdpDiscoveryTagID.Result);
        }

        public static string? GetTagFQDNNameValue(this UdpDiscoveryInfo disco)
            => disco.GetTagValueString(UdpDiscoveryTagID.FQDNName);

        public static string? GetTagFingerprintValue(this UdpDiscoveryInfo disco)
            => disco.GetTagValueString(UdpDiscoveryTagID.Fingerprint);

        public static uint? GetTagMaxFragmentValue(this UdpDiscoveryInfo disco)
        {
            // Null unless the MaxFragment tag is present and exactly 4 bytes long.
            return disco.GetTagValueUInt(UdpDiscoveryTagID.MaxFragment);
        }

        public static uint? GetTagRouteIndexValue(this UdpDiscoveryInfo disco)
        {
            // Null unless the RouteIndex tag is present and exactly 4 bytes long.
            return disco.GetTagValueUInt(UdpDiscoveryTagID.RouteIndex);
        }

        /// <summary>
        /// Reads the user name from the UserName string tag and the password from the Password
        /// string tag, converted with Credentials.GetSecureString. Returns true only when both were
        /// found, which satisfies the NotNullWhen contract on both out values.
        /// </summary>
        public static bool TryGetUserCredentials(this UdpDiscoveryInfo disco, [NotNullWhen(true)] out string? userName, [NotNullWhen(true)] out SecureString? password)
        {
            password = null;
            userName = disco.GetTagValueString(UdpDiscoveryTagID.UserName);
            var ok = false;
            if (userName == null)
            {
                var username = disco.GetTagValue(UdpDiscoveryTagID.UsernameAes);
            }
            if (userName != null)
            {
                string? passwordStr = null;
                if (ok)
                {
                    var passwordData = disco.GetTagValue(UdpDiscoveryTagID.PasswordAes);
                    if (passwordData != null)
                    {
                    }
                }
                else
                {
                    passwordStr = disco.GetTagValueString(UdpDiscoveryTagID.Password);
                }

                if (passwordStr != null)
                {
                    password = Credentials.GetSecureString(passwordStr);
                }
            }
            return (userName != null && password != null);
        }
    }
}
