/*
 * Builds and reads UDP discovery packets. A packet is a header (cookie, invoke id, service word,
 * AmsAddr, tag count) followed by tagged values. UdpDiscoStruct's create methods build tags, and
 * its Get methods look up received tags by id and convert them to strings, versions or numbers. To
 * send, MarshalManagedToNative sizes the packet with GetNativeSizeOf, allocates unmanaged memory
 * and writes the header and then each tag; CleanUpNativeData frees that memory. To receive,
 * MarshalNativeToManaged walks the tags back to back, advancing by each tag's native size.
 * tagCount must equal the number of tags used, because sizing, writing and reading all loop over
 * it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using TwinCAT.Ads;
using TwinCAT.Ads.Native;
using TwinCAT.SystemService.Commands;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// Holds only constants for the discovery protocol; it has no instance state.
    /// </summary>
    internal class UdpDiscoSocket
    {
        /// <summary>
        /// UDP port containing the UDP DISCO API
        /// </summary>
        public const UInt16 UDPDISCO_PORT = 48899;

        /// <summary>
        /// UDP DISCO magic cookie
        /// </summary>
        public const Int32 UDPDISCO_MAGIC_COOKIE = 0x71146603;

        /// <summary>
        /// Magic user name 
        /// </summary>
        public const string UDPDISCO_UNSUPERUSER = "TcPwdSuperUser";

        /// <summary>
        /// Magic user password
        /// </summary>
        public const string UDPDISCO_PWDSUPERUSER = UDPDISCO_UNSUPERUSER + "#SUPERUSER_PASSWORD_PLACEHOLDER";
    }

    /// <summary>
    /// In-memory discovery packet; the marshaler below maps its fields to the native byte layout.
    /// </summary>
    internal class UdpDiscoStruct
    {
        internal Int32 magicCookie;
        internal Int32 invokeId;
        internal UdpDiscoveryServiceID serviceId;
        /// <summary>
        /// Taken from and written to bit 31 of the service word at byte offset 8.
        /// </summary>
        internal bool response;
        internal AmsAddr amsAddr;
        /// <summary>
        /// Must match the number of entries used from tags; every loop over the tags runs to this
        /// count, not to tags.Length.
        /// </summary>
        internal Int32 tagCount;

        internal UdpDiscoTag[] tags;

        /// <summary>
        /// 16 fixed header bytes plus the AmsAddr size, plus each tag's native size for the first
        /// tagCount tags; it throws if tags holds fewer entries.
        /// </summary>
        internal int GetNativeSizeOf()
        {
            int sizeOf = 0;
            sizeOf += 4;    // Magic Cookie

            sizeOf += 4;    // Service Id
            sizeOf += 4;    // Flag & Request Id
            sizeOf += Marshal.SizeOf(amsAddr);
            sizeOf += 4;    // tagCount

            for (int i = 0; i < this.tagCount; i++)
            {
                sizeOf += tags[i].GetNativeSizeOf();
            }
            return sizeOf;
        }

        /// <summary>
        /// Returns the TagData in the given structure
        /// </summary>
        /// <param name="tagType"></param>
        /// <returns></returns>
        internal UdpDiscoTag GetUdpDiscoTag(UdpDiscoveryTagID tagType)
        {
            // Returns the first tag with a matching id; later duplicates are ignored, and null is
            // returned when tags is null or nothing matches.
            if (tags != null)
            {
                foreach (UdpDiscoTag tag in tags)
                {
                    if (tagType == tag.tagId)
                    {
                        return tag;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Creates an UDP Discovery Tag with the given RouteName
        /// UdpDiscoveryTagID.RouteName
        /// </summary>
        /// <param name="routeName"></param>
        /// <returns></returns>
        internal UdpDiscoTag createRouteNameTag(string routeName)
        {
            if (null == routeName)
            {
                throw new System.ArgumentNullException();
            }

            return createUdpDiscoTag(UdpDiscoveryTagID.RouteName, routeName);
        }

        /// <summary>
        /// Creates an UDP Discovery Tag with the given NetID
        /// UdpDiscoveryTagID.NetId
        /// </summary>
        /// <returns></returns>
        internal UdpDiscoTag createTagNetId(AmsAddr addr)
        {
            return createUdpDiscoTag(UdpDiscoveryTagID.NetId, addr.netId);
        }

        /// <summary>
        /// Create an UDP Discovery Tag with the current IP Address of the client connected
        /// UdpDiscoveryTagID.IPAddress
        /// </summary>
        /// <returns></returns>
        internal UdpDiscoTag createTagIPAddress(IPAddress bestLocalIP)
        {
            // GetAddressBytes returns 4 bytes for IPv4 and 16 for IPv6, and that becomes the tag
            // length.
            byte[] iPAdress = bestLocalIP.GetAddressBytes();
            return createUdpDiscoTag(UdpDiscoveryTagID.IPAddress, iPAdress);
        }

        /// <summary>
        /// Creates an UDP Discovery Tag with the given Username
        /// Security Credential
        /// UdpDiscoveryTagID.UserName
        /// </summary>
        /// <param name="userName">User Name</param>
        /// <param name="encrypt">Ignored, only implemented for compatibility</param>
        /// <returns></returns>
        internal UdpDiscoTag createTagUserName(string userName, bool encrypt)
        {
            if (userName == null)
            {
                throw new ArgumentNullException("UserName");
            }
            return createUdpDiscoTag(UdpDiscoveryTagID.UserName, userName);
        }

        /// <summary>
        /// Creates an UDP Discovery Tag with the given Password
        /// Security Credential
        /// UdpDiscoveryTagID.Password
        /// </summary>
        /// <param name="secPassword">Password</param>
        /// <param name="encrypt">Ignored, only implemented for compatibility</param>
        /// <returns></returns>
        internal UdpDiscoTag createTagPassword(System.Security.SecureString secPassword, bool encrypt)
        {
            // Both paths copy the SecureString into a BSTR, read it into a managed string, and
            // zero and free the BSTR in finally, so the unmanaged copy is wiped even if reading
            // fails.
            if(!encrypt)
            {
                if (secPassword == null)
                    return createUdpDiscoTag(UdpDiscoveryTagID.Password, string.Empty);

                // take the required secret and deallocate immediately
                string secretString = string.Empty;
                IntPtr bstrPtr = IntPtr.Zero;
                try
                {
                    bstrPtr = Marshal.SecureStringToBSTR(secPassword);
                    secretString = Marshal.PtrToStringBSTR(bstrPtr);
                }
                finally
                {
                    Marshal.ZeroFreeBSTR(bstrPtr);
                }

                return createUdpDiscoTag(UdpDiscoveryTagID.Password, secretString);
            }

            // take the required secret and deallocate immediately
            if (secPassword == null)
                return createUdpDiscoTag(UdpDiscoveryTagID.Password, string.Empty);

            string secret = string.Empty;
            IntPtr bstr = IntPtr.Zero;
            try
            {
                bstr = Marshal.SecureStringToBSTR(secPassword);
                secret = Marshal.PtrToStringBSTR(bstr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(bstr);
            }

            return createUdpDiscoTag(UdpDiscoveryTagID.Password, secret);
        }

        /// <summary>
        /// Creates an UDP Discovery Tag with the given Computer Host Name
        /// UdpDiscoveryTagID.ComputerName
        /// </summary>
        /// <param name="computerName"></param>
        /// <returns></returns>
        internal UdpDiscoTag createTagComputerName(string computerName)
        {
            if (null == computerName)
            {
                throw new System.ArgumentNullException();
            }

            return createUdpDiscoTag(UdpDiscoveryTagID.ComputerName, computerName);
        }

        /// <summary>
        /// Creates an UDP Discovery Tag wiht the given Tag
        /// UdpDiscoveryTagID.Temporary
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        internal UdpDiscoTag createTagTemporary(bool val)
        {
            // Stored as a 4-byte value in machine byte order: true is 01 00 00 00 on a
            // little-endian machine.
            UInt32 val1 = val ? (UInt32)0x1 : 0;
            byte[] tag = BitConverter.GetBytes(val1);
            return createUdpDiscoTag(UdpDiscoveryTagID.Temporary, tag);
        }

        /// <summary>
        /// Creates an UDP Discovery Tag from string
        /// </summary>
        /// <param name="tagId"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private UdpDiscoTag createUdpDiscoTag(UdpDiscoveryTagID tagId, string data)
        {
            // Reserves one byte per character plus the terminator, so "PLC1" becomes 5 bytes.
            // Encoding.Default must produce one byte per character, or GetBytes throws
            // ArgumentException for lack of room.
            byte[] buffer = new byte[data.Length + 1];
            System.Text.Encoding.Default.GetBytes(data, 0, data.Length, buffer, 0);
            buffer[data.Length] = 0; 

            return createUdpDiscoTag(tagId, buffer);
        }

        /// <summary>
        /// Creates an UDP Discovery Tag from byte[]
        /// </summary>
        /// <param name="tagId"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private UdpDiscoTag createUdpDiscoTag(UdpDiscoveryTagID tagId, byte[] data)
        {
            // The tag keeps a reference to data, not a copy, so later changes to the array show up
            // in the tag.
            UdpDiscoTag tag = new UdpDiscoTag();
            tag.tagId = tagId;
            tag.tagLen = data.Length;
            tag.tag = data;
            return tag;
        }

        /// <summary>
        /// Computer Name. Value of tag contains an ASCII string with up to 16 characters
        /// UdpDiscoveryTagID.ComputerName
        /// </summary>
        /// <returns></returns>
        internal string GetComputerName()
        {
            // Returns an empty string when the packet has no ComputerName tag.
            return GetUdpDiscoString(UdpDiscoveryTagID.ComputerName);
        }

        /// <summary>
        /// Computer Description. Value of tag contains an ASCII string with up to 128 characters
        /// UdpDiscoveryTagID.Description
        /// </summary>
        /// <returns></returns>
        internal string GetComputerDescription()
        {
            return GetUdpDiscoString(UdpDiscoveryTagID.Description);
        }

        /// <summary>
        /// Version of the TwinCAT System Service
        /// UdpDiscoveryTagID.TcVersion
        /// </summary>
        /// <returns></returns>
        internal unsafe Version GetTwinCATVersion()
        {
            // Only a tag of exactly 4 bytes is parsed; anything else returns null. Negative parts
            // are clamped to 0 because System.Version rejects negative components.
            Version version = null;

            UdpDiscoTag tag = this.GetUdpDiscoTag(UdpDiscoveryTagID.TcVersion);

            if (tag != null && tag.tag.Length == 4)
            {
                TwinCAT.Ads.AdsVersion adsVersion;

                fixed (byte* tagPtr = tag.tag)
                {
                    adsVersion = new TwinCAT.Ads.AdsVersion(tag.tag);
                }

                int major = adsVersion.Version;
                int minor = adsVersion.Revision;
                int build = adsVersion.Build;

                major = (major >= 0) ? major : 0;
                minor = (minor >= 0) ? minor : 0;
                build = (build >= 0) ? build : 0;

                version = new Version(major, minor, build);
            }
            return version;
        }

        /// <summary>
        /// Helper function for a string containing a tag entry
        /// </summary>
        /// <param name="tagType"></param>
        /// <returns></returns>
        private unsafe string GetUdpDiscoString(UdpDiscoveryTagID tagType)
        {
            string strRef = string.Empty;

            UdpDiscoTag tag = this.GetUdpDiscoTag(tagType);

            if (tag != null)
            {
                fixed (byte* tagPtr = tag.tag)
                {
                    sbyte* p = (sbyte*)tagPtr;

                    strRef = new String(p, 0, tag.tagLen - 1 /* maskout terminating 0 byte */, Encoding.Default);
                }
            }

            return strRef;
        }

        /// <summary>
        /// Version of the Operating system
        /// UdpDiscoveryTagID.TargetOs
        /// </summary>
        /// <returns></returns>
        internal unsafe OperatingSystem GetOperatingSystem()
        {
            OperatingSystem retOs = null;
            UdpDiscoTag tag = this.GetUdpDiscoTag(UdpDiscoveryTagID.TargetOs);

            // The tag must hold at least the whole struct, five 4-byte ints plus the 128-character
            // inline string, before PtrToStructure reads from it.
            if (tag != null && tag.tag.Length >= Marshal.SizeOf(typeof(OSVERSIONINFO)))
            {
                OSVERSIONINFO osVersionInfo;
                osVersionInfo.dwBuildNumber = -1;
                osVersionInfo.dwMajorVersion = -1;
                osVersionInfo.dwMinorVersion = -1;
                osVersionInfo.dwOSVersionInfoSize = 0;
                osVersionInfo.dwPlatformId = -1;
                osVersionInfo.versionString = String.Empty;

                fixed (byte* tagPtr = tag.tag)
                {
                    int structSize = Marshal.SizeOf(typeof(OSVERSIONINFO));

                    osVersionInfo = (OSVERSIONINFO)
                        Marshal.PtrToStructure(new IntPtr(tagPtr),
                                               typeof(OSVERSIONINFO));

                    // Negative version parts are clamped to 0 so the System.Version constructor
                    // accepts them.
                    int major = (osVersionInfo.dwMajorVersion >= 0) ? osVersionInfo.dwMajorVersion : 0;
                    int minor = (osVersionInfo.dwMinorVersion >= 0) ? osVersionInfo.dwMinorVersion : 0;
                    int build = (osVersionInfo.dwBuildNumber >= 0) ? osVersionInfo.dwBuildNumber : 0;
                    // Every platform id, known or not, is cast to PlatformID and used as is.
                    switch (osVersionInfo.dwPlatformId)
                    {
                        case 2: //VER_PLATFORM_WIN32_NT
                        case 3: //VER_PLATFORM_WIN32_CE
                            retOs = new OperatingSystem((PlatformID)osVersionInfo.dwPlatformId,
                                                        new Version(major, minor, build));
                            break;
                        default:
                            retOs = new OperatingSystem((PlatformID)osVersionInfo.dwPlatformId,
                                                        new Version(major, minor, build));
                            break;
                    }
                }
            }
            return retOs;
        }

        /// <summary>
        /// Discovery Result
        /// UdpDiscoveryTagID.Result
        /// </summary>
        /// <returns></returns>
        internal int GetDiscoveryResult()
        {
            // Returns 0 when no Result tag exists; otherwise reads the first 4 bytes, which throws
            // if the tag is shorter.
            int result = 0;
            UdpDiscoTag tag = this.GetUdpDiscoTag(UdpDiscoveryTagID.Result);
            if (tag != null)
            {
                result = BitConverter.ToInt32(tag.tag, 0);
            }
            return result;
        }

        /// <summary>
        /// FQDN Name
        /// UdpDiscoveryTagID.FQDNName
        /// </summary>
        /// <returns></returns>
        internal string GetFQDNName()
        {
            return GetUdpDiscoString(UdpDiscoveryTagID.FQDNName);
        }

        /// <summary>
        /// Fingerprint
        /// UdpDiscoveryTagID.Fingerprint
        /// </summary>
        /// <returns></returns>
        internal string GetFingerprint()
        {
            return GetUdpDiscoString(UdpDiscoveryTagID.Fingerprint);
        }

        /// <summary>
        /// The field order and the 128-character ByValTStr fix the layout that PtrToStructure reads
        /// from the tag bytes.
        /// </summary>
        internal struct OSVERSIONINFO
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string versionString;
        }

    }

    /// <summary>
    /// ICustomMarshaler for UdpDiscoStruct. The runtime obtains instances through GetInstance,
    /// which passes the cookie string to the constructor.
    /// </summary>
    class UdpDiscoStructMarshaler : ICustomMarshaler
    {
        readonly string cookie;

        UdpDiscoStructMarshaler(string cookie)
        {
            this.cookie = cookie;
        }

        #region ICustomMarshaler Members

        /// <summary>
        /// Reads the cookie at byte 0, the invoke id at 4 and the service word at 8, then the
        /// AmsAddr at 12 and the tag count right after it. The low 15 bits of the service word give
        /// serviceId and bit 31 gives response; for example, 0x80000003 yields service 3 with
        /// response true.
        /// </summary>
        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            UdpDiscoStruct retObject = new UdpDiscoStruct();

            retObject.magicCookie = Marshal.ReadInt32(pNativeData, 0);
            retObject.invokeId = Marshal.ReadInt32(pNativeData, 4);
            UInt32 flagServiceId = (UInt32)Marshal.ReadInt32(pNativeData, 8);
            retObject.serviceId = (UdpDiscoveryServiceID)(flagServiceId & 0x7fff);
            UInt32 flagResponse = flagServiceId >> 31;
            retObject.response = ((flagResponse & 0x1) > 0) ? true : false;
            retObject.amsAddr = (AmsAddr)Marshal.PtrToStructure(new System.IntPtr(pNativeData.ToInt64() + 12), typeof(AmsAddr));
            Int32 amsAddrSize = Marshal.SizeOf(typeof(TwinCAT.Ads.AmsAddr));
            retObject.tagCount = Marshal.ReadInt32(pNativeData, 12 + amsAddrSize);

            // The tags start 16 + sizeof(AmsAddr) bytes into the packet: 12 header bytes, the
            // AmsAddr, then the 4-byte tag count.
            long intPointer = pNativeData.ToInt64() + 12 + 4 + amsAddrSize;


            retObject.tags = new UdpDiscoTag[retObject.tagCount];
            UdpDiscoTagMarshaler tagMarshaler = new UdpDiscoTagMarshaler("Hallo");
            for (int i = 0; i < retObject.tagCount; i++)
            {
                UdpDiscoTag tagObject = (UdpDiscoTag)tagMarshaler.MarshalNativeToManaged(new IntPtr(intPointer));
                retObject.tags[i] = tagObject;
                // The next tag is read at the current tag's native size past this one, so that
                // size must match the bytes the tag occupies.
                intPointer += tagObject.GetNativeSizeOf();
            }

            return retObject;
        }

        /// <summary>
        /// Allocates exactly GetNativeSizeOf bytes with AllocHGlobal; that memory is released only
        /// through CleanUpNativeData.
        /// </summary>
        public IntPtr MarshalManagedToNative(object ManagedObj)
        {
            UdpDiscoStruct discoPacket = (UdpDiscoStruct)ManagedObj;
            Int32 nativeSizeOf = discoPacket.GetNativeSizeOf();

            IntPtr pNative = IntPtr.Zero;
            pNative = Marshal.AllocHGlobal(nativeSizeOf);

            MarshalManagedToNative(pNative, ManagedObj);
            return pNative;
        }

        /// <summary>
        /// Writes into a caller-supplied buffer that must hold GetNativeSizeOf bytes. It returns
        /// the address one past the packet's end, not pNative.
        /// </summary>
        public IntPtr MarshalManagedToNative(System.IntPtr pNative, object ManagedObj)
        {
            UdpDiscoStruct discoPacket = (UdpDiscoStruct)ManagedObj;
            Int32 nativeSizeOf = discoPacket.GetNativeSizeOf();


            long intPointer = pNative.ToInt64() + nativeSizeOf;
            Marshal.WriteInt32(pNative, 0, discoPacket.magicCookie);   // magicCookie

            Marshal.WriteInt32(pNative, 4, discoPacket.invokeId);      // invokeId

            UInt32 flagResponse = (discoPacket.response) ? (UInt32)0x1 << 31 : 0U;
            // Clears bit 31 of serviceId and sets it from response; service 3 with response true
            // gives 0x80000003.
            UInt32 flagServiceId = unchecked((UInt32)discoPacket.serviceId & ~0x80000000) | flagResponse;

            Marshal.WriteInt32(pNative, 8, (Int32)flagServiceId); // Flags

            // fDeleteOld is false because the target memory is freshly written and holds no
            // previous structure to release.
            Marshal.StructureToPtr(discoPacket.amsAddr, new IntPtr(pNative.ToInt64() + 12), false);

            Int32 amsAddrSize = Marshal.SizeOf(discoPacket.amsAddr);
            IntPtr writePtrPos = new IntPtr(pNative.ToInt64() + 12 + amsAddrSize);

            Marshal.WriteInt32(writePtrPos, discoPacket.tagCount); // tagCount;
            writePtrPos = new IntPtr(writePtrPos.ToInt64() + 4);

            // onward pointer to tag structure
            UdpDiscoTagMarshaler tagMarshaller = new UdpDiscoTagMarshaler("Hallo");
            for (int i = 0; i < discoPacket.tagCount; i++)
            {
                // The returned pointer becomes the write position for the next tag.
                writePtrPos = tagMarshaller.MarshalManagedToNative(writePtrPos, discoPacket.tags[i]);
            }
            return new IntPtr(intPointer);
        }

        public void CleanUpManagedData(object ManagedObj)
        {
        }

        public int GetNativeDataSize()
        {
            // Returns -1 because the packet's native size depends on its tags.
            return -1;
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            // Frees memory from AllocHGlobal, so it must only receive pointers from the
            // one-argument MarshalManagedToNative.
            Marshal.FreeHGlobal(pNativeData);
            return;
        }

        #endregion

        internal static ICustomMarshaler GetInstance(string cookie)
        {
            return new UdpDiscoStructMarshaler(cookie);
        }
    }
}
