/*
 * Serializes and parses add-remote-route requests, including an optional TLS section. The factory
 * fills an AdsSysAddRemoteTls for one of three modes: PSK, SCA or SSC. Each mode starts with a run
 * of 0 to 63 bytes taken from a fresh GUID. AdsSysAddRemoteMarshaller.Marshal writes the fixed
 * request header, the address and name strings and the extra net ids. When a TLS section is
 * present, it then hashes every byte written so far, starting at buffer index 0, with SHA-256, and
 * passes that hash to the TLS marshaller, which XORs the start bytes, identity, password and key
 * with it before appending the host string unencoded. SizeOf gives the buffer size to allocate
 * before Marshal, and Unmarshal reads the same layout back, taking the TLS fields exactly as they
 * appear in the buffer.
 */
using System;
using System.Text;
using TwinCAT.Ads;
using TwinCAT.TypeSystem;
using System.Security.Cryptography;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// TLS section of an add-route request. The cb* fields hold the byte count of each variable
    /// part; MarshalSize sums them and Marshal sizes its encode buffer from them, so each must
    /// match the part it describes.
    /// </summary>
    internal class AdsSysAddRemoteTls
    {
        /// <summary>
        /// Mode and option bits: the factories set PSK, SCA or UserPassword|SSC, plus ServerInfo
        /// for temporary routes and IgnoreCN on request.
        /// </summary>
        public AdsAddRemoteTlsFlag dwFlags;
        /// <summary>
        /// Length of bStart; the factories set it from a 6-bit mask, so it is 0 to 63.
        /// </summary>
        public ushort cbStart;
        /// <summary>
        /// Marshalled size of szIdentity, computed by MarshalSizeAnsi in AsciiNullTerminated mode.
        /// </summary>
        public ushort cbIdentity;
        public ushort cbPwd;
        public ushort reserved;
        public ushort cbKey;
        public ushort cbHost;
        /// <summary>
        /// Leading bytes copied from a GUID; they are the first bytes of the XOR-encoded block,
        /// ahead of the identity.
        /// </summary>
        public byte[] bStart;
        public string szIdentity;
        public string szPassword;
        public byte[] key;
        public string szHost;

    }

    internal class AdsSysAddRemoteTlsFactory
    {
        /// <summary>
        /// Passes a null pre-shared key, so the shared builder sends an empty key and uses the
        /// password held in credentials.
        /// </summary>
        internal static AdsSysAddRemoteTls CreatePSK(Credentials credentials, RoutePersistanceType routeType)
        {
            return CreatePSK(credentials, routeType, null);
        }

        /// <summary>
        /// Wraps the user name with an empty password, so only preSharedKey supplies the secret; a
        /// null or empty preSharedKey still produces an empty key.
        /// </summary>
        internal static AdsSysAddRemoteTls CreatePSK(string user, string preSharedKey, RoutePersistanceType routeType)
        {
            Credentials credentials = new Credentials(user, string.Empty);
            return CreatePSK(credentials, routeType, preSharedKey);
        }

        /// <summary>
        /// The key is the UTF-8 bytes of preSharedKey, or an empty array when preSharedKey is null
        /// or empty; for "abc" the key and cbKey are both 3.
        /// </summary>
        private static AdsSysAddRemoteTls CreatePSK(Credentials credentials, RoutePersistanceType routeType, string preSharedKey)
        {
            // set the properties
            Guid id = Guid.NewGuid();
            byte[] idData = id.ToByteArray();

            // Byte 11 of the GUID masked with 0x3f gives a start length of 0 to 63; for example,
            // 0xC5 & 0x3f = 5, so bStart gets 5 bytes.
            ushort size = (ushort)(idData[11] & 0x3f);
            AdsSysAddRemoteTls tlsInfo = new AdsSysAddRemoteTls();
            bool provisioned = string.IsNullOrEmpty(preSharedKey);
            byte[] key = provisioned ? new byte[0] : Encoding.UTF8.GetBytes(preSharedKey);
            int keyLen = key.Length;

            tlsInfo.cbStart = size;
            tlsInfo.cbKey = (ushort)(keyLen);
            tlsInfo.cbIdentity = (ushort)StringMarshaller.MarshalSizeAnsi(credentials.UserName, StringConvertMode.AsciiNullTerminated);
            // dwFlags still holds the enum's zero default here, so after this line only PSK is
            // set; a temporary route then adds ServerInfo.
            tlsInfo.dwFlags |= AdsAddRemoteTlsFlag.PSK;
            if (routeType == RoutePersistanceType.Temporary)
                tlsInfo.dwFlags |= AdsAddRemoteTlsFlag.ServerInfo;

            tlsInfo.bStart = new byte[size];
            // The GUID has 16 bytes but size can reach 63, so the modulo wraps; with size 20,
            // bytes 16 to 19 repeat idData[0] to idData[3].
            for (ushort i = 0; i < size; i++)
                tlsInfo.bStart[i] = idData[i % idData.Length];

            //Configure identity
            tlsInfo.szIdentity = credentials.UserName;

            // Configure Password
            Action<string> action = delegate(string p)
            {
                tlsInfo.cbPwd = (ushort)StringMarshaller.Default.MarshalSize(p);
                tlsInfo.szPassword = p;
            };
            // The delegate sets cbPwd and szPassword, so both are filled only by this call passing
            // the password to it.
            credentials.Password.UseDecryptedSecureString(action);
            tlsInfo.key = key;
            return tlsInfo;
        }

        /// <summary>
        /// Certificate-authority mode carries no identity, password or key, so only bStart goes
        /// into the encoded block; ignoreCommonName adds IgnoreCN.
        /// </summary>
        internal static AdsSysAddRemoteTls CreateSCA(bool ignoreCommonName)
        {
            // set the properties
            Guid id = Guid.NewGuid();
            byte[] idData = id.ToByteArray();

            ushort size = (ushort)(idData[11] & 0x3f);
            AdsSysAddRemoteTls tlsInfo = new AdsSysAddRemoteTls();
            tlsInfo.cbStart = size;
            // Zero counts and an empty key keep MarshalSize at 16 plus cbStart and leave Marshal
            // nothing to copy after bStart.
            tlsInfo.cbKey = 0x00;
            tlsInfo.key = new byte[0];
            tlsInfo.cbIdentity = 0x00;
            tlsInfo.cbPwd = 0x00;

            tlsInfo.dwFlags |= AdsAddRemoteTlsFlag.SCA;
            if (ignoreCommonName)
                tlsInfo.dwFlags |= AdsAddRemoteTlsFlag.IgnoreCN;

            tlsInfo.bStart = new byte[size];

            for (ushort i = 0; i < size; i++)
                tlsInfo.bStart[i] = idData[i % idData.Length];

            return tlsInfo;
        }

        /// <summary>
        /// Self-signed-certificate mode: the Base64 fingerprint is decoded into the key, and
        /// Convert.FromBase64String throws FormatException on invalid text.
        /// </summary>
        internal static AdsSysAddRemoteTls CreateSSC(string fingerPrint, Credentials credentials, bool ignoreCn, RoutePersistanceType routeType)
        {
            // set the properties
            Guid id = Guid.NewGuid();
            byte[] idData = id.ToByteArray();

            ushort size = (ushort)(idData[11] & 0x3f);
            AdsSysAddRemoteTls tlsInfo = new AdsSysAddRemoteTls();
            // A 32-byte fingerprint is 44 Base64 characters and yields cbKey 32.
            byte[] key = Convert.FromBase64String(fingerPrint);
            int keyLen = key.Length;

            tlsInfo.cbStart = size;
            tlsInfo.cbKey = (ushort)(keyLen);
            tlsInfo.cbIdentity = (ushort)StringMarshaller.MarshalSizeAnsi(credentials.UserName, StringConvertMode.AsciiNullTerminated);
            // Assigns rather than ORs, so the flags start from UserPassword | SSC before the
            // optional bits are added.
            tlsInfo.dwFlags = AdsAddRemoteTlsFlag.UserPassword | AdsAddRemoteTlsFlag.SSC;

            if (routeType == RoutePersistanceType.Temporary)
                tlsInfo.dwFlags |= AdsAddRemoteTlsFlag.ServerInfo;
            if (ignoreCn)
                tlsInfo.dwFlags |= AdsAddRemoteTlsFlag.IgnoreCN;

            tlsInfo.bStart = new byte[size];

            for (ushort i = 0; i < size; i++)
                tlsInfo.bStart[i] = idData[i % idData.Length];

            //Configure identity
            tlsInfo.szIdentity = credentials.UserName;

            // Configure Password
            Action<string> action = delegate(string p)
            {
                tlsInfo.cbPwd = (ushort)StringMarshaller.Default.MarshalSize(p);
                tlsInfo.szPassword = p;
            };
            credentials.Password.UseDecryptedSecureString(action);

            tlsInfo.key = key;
            return tlsInfo;
        }
    }

    internal static class AdsSysAddRemoteTlsMarshaller
    {
        /// <summary>
        /// The fixed 16 bytes are the 4-byte flag word plus six 2-byte counts. For example, cbStart
        /// 5, cbIdentity 6, cbPwd 4 and cbKey 0 give 31.
        /// </summary>
        internal static int MarshalSize(AdsSysAddRemoteTls str)
        {
            int rv = 16;
            rv += str.cbStart + str.cbIdentity + str.cbPwd + str.cbKey + str.cbHost;
            return rv;
        }

        /// <summary>
        /// Writes the 16-byte header, then the XOR-encoded start, identity, password and key, then
        /// the host string unencoded. It returns the bytes written, and data must have room from
        /// offset.
        /// </summary>
        internal static int Marshal(AdsSysAddRemoteTls str, byte[] data, int offset, byte[] hash)
        {
            int index = offset;
            BitConverter.GetBytes((uint)str.dwFlags).CopyTo(data, index);
            index += sizeof(uint);
            BitConverter.GetBytes(str.cbStart).CopyTo(data, index);
            index += sizeof(ushort);
            BitConverter.GetBytes(str.cbIdentity).CopyTo(data, index);
            index += sizeof(ushort);
            BitConverter.GetBytes(str.cbPwd).CopyTo(data, index);
            index += sizeof(ushort);
            BitConverter.GetBytes(str.reserved).CopyTo(data, index);
            index += sizeof(ushort);
            BitConverter.GetBytes(str.cbKey).CopyTo(data, index);
            index += sizeof(ushort);
            BitConverter.GetBytes(str.cbHost).CopyTo(data, index);
            index += sizeof(ushort);

            // write szStart;

            int numBytes = 0;
            // The encode buffer is sized from the cb counts, not from the string lengths used
            // below to advance numBytes.
            byte[] encodeData = new byte[str.cbStart + str.cbIdentity + str.cbPwd + str.cbKey];
            Array.Copy(str.bStart, 0, encodeData, numBytes, str.bStart.Length);

            // Advances by cbStart, which equals bStart.Length in every factory method.
            numBytes += str.cbStart;

            StringMarshaller marshaller = StringMarshaller.Default;
            byte[] bIdentity = str.szIdentity != null ? marshaller.Marshal(str.szIdentity) : new byte[0];
            byte[] bPwd = str.szPassword != null ? marshaller.Marshal(str.szPassword) : new byte[0];
            
            bIdentity.CopyTo(encodeData, numBytes);
            // Advances by character count plus one; for the identity "admin" the password starts 6
            // bytes later.
            numBytes += str.szIdentity != null ? str.szIdentity.Length + 1 : 0; // Include null character

            bPwd.CopyTo(encodeData, numBytes);
            numBytes += str.szPassword != null ? str.szPassword.Length + 1 : 0; // Include null character

            str.key.CopyTo(encodeData, numBytes);
            numBytes += str.key.Length;

            //Do the data encoding
            for (int i = 0; i < numBytes; i++)
            {
                data[index] = (byte)(encodeData[i] ^ hash[i % hash.Length]);
                index++;
            }

            // The host string follows the encoded block without XOR; a null host writes nothing
            // and adds nothing to the count.
            byte[] bHost = str.szHost != null ? marshaller.Marshal(str.szHost) : new byte[0];
            bHost.CopyTo(data, index);
            index += str.szHost != null ? str.szHost.Length + 1 : 0; // Include null character

            return index - offset;
        }

        /// <summary>
        /// Reads the header, then each part using its own count. Strings are decoded by
        /// StringMarshaller with the count as their byte length, and no XOR is applied to any
        /// field.
        /// </summary>
        internal static int Unmarshal(byte[] data, int offset, out AdsSysAddRemoteTls str)
        {
            str = new AdsSysAddRemoteTls();
            int index = offset;

            str.dwFlags = (AdsAddRemoteTlsFlag)BitConverter.ToUInt32(data, index);
            index += sizeof(uint);
            str.cbStart = BitConverter.ToUInt16(data, index);
            index += sizeof(ushort);
            str.cbIdentity = BitConverter.ToUInt16(data, index);
            index += sizeof(ushort);
            str.cbPwd = BitConverter.ToUInt16(data, index);
            index += sizeof(ushort);
            str.reserved = BitConverter.ToUInt16(data, index);
            index += sizeof(ushort);
            str.cbKey = BitConverter.ToUInt16(data, index);
            index += sizeof(ushort);
            str.cbHost = BitConverter.ToUInt16(data, index);
            index += sizeof(ushort);

            str.bStart = new byte[str.cbStart];
            Array.Copy(data, index, str.bStart, 0, str.cbStart);
            index += str.cbStart;

            StringMarshaller marshaller = StringMarshaller.Default;
            string str1;

            index += marshaller.Unmarshal(data, index, str.cbIdentity, out str1);
            str.szIdentity = str1;

            index += marshaller.Unmarshal(data, index, str.cbPwd, out str1);
            str.szPassword = str1;

            str.key = new byte[str.cbKey];
            Array.Copy(data, index, str.key, 0, str.cbKey);
            index += str.cbKey;

            index += marshaller.Unmarshal(data, index, str.cbHost, out str1);
            str.szHost = str1;

            return index - offset;
        }
    }

    /// <summary>
    /// Add Remote Route Request
    /// </summary>
    internal static class AdsSysAddRemoteMarshaller
    {
        /// <summary>
        /// Reads the fixed 44-byte header: a 6-byte net id, a 2-byte transport type, then nine
        /// 4-byte words. Then come the address and the name, of cbAddress and cbName bytes, and
        /// cbAddNetIds net-id records. A TLS section is read only if bytes remain after them.
        /// </summary>
        public static int Unmarshal(byte[] data, int offset, out AdsSysAddRemoteRequest obj)
        {
            obj = new AdsSysAddRemoteRequest();
            int index = offset;
            byte[] temp = new byte[6];
            Array.Copy(data, index, temp, 0, 6);
            obj.netId = new AmsNetId(temp);
            index += 6;
            obj.nTransType = (AdsTransportType)BitConverter.ToUInt16(data, index);
            index += sizeof(ushort);

            obj.dwFlags = (AdsSysAddRemoteFlag)BitConverter.ToUInt32(data, index);
            index += 4;
            obj.nTimeout = BitConverter.ToUInt32(data, index);
            index += sizeof(uint);
            obj.nMaxFragment = BitConverter.ToUInt32(data, index);
            index += sizeof(uint);
            obj.reserved2 = BitConverter.ToUInt32(data, index);
            index += sizeof(uint);
            obj.reserved3 = BitConverter.ToUInt32(data, index);
            index += sizeof(uint);
            obj.reserved4 = BitConverter.ToUInt32(data, index);
            index += sizeof(uint);
            obj.cbAddress = BitConverter.ToUInt32(data, index);
            index += sizeof(uint);
            obj.cbName = BitConverter.ToUInt32(data, index);
            index += sizeof(uint);
            obj.cbAddNetIds = BitConverter.ToUInt32(data, index);
            index += sizeof(uint);
            string temp1;
            index += StringMarshaller.Default.Unmarshal(data, index, (int)obj.cbAddress, out temp1);
            obj.address = temp1;
            index += StringMarshaller.Default.Unmarshal(data, index, (int)obj.cbName, out temp1);
            obj.name = temp1;

            obj.addNetIds = new AdsSysAddNetId[obj.cbAddNetIds];
            // Each extra net id is laid out as 6 net-id bytes, 10 reserved bytes, a 4-byte flag
            // word, a 4-byte name length, and the name itself.
            for (int i = 0; i < obj.cbAddNetIds; i++)
            {
                AdsSysAddNetId addNetId = new AdsSysAddNetId();
                temp = new byte[6];
                Array.Copy(data, index, temp, 0, 6);
                addNetId.netId = new AmsNetId(temp);
                index += 6;
                addNetId.reserved1 = new byte[10];
                Array.Copy(data, index, addNetId.reserved1, 0, 10);
                index += 10;
                addNetId.dwFlags = (AdsSysAddRemoteFlag)BitConverter.ToUInt32(data, index);
                index += 4;
                addNetId.cbName = BitConverter.ToUInt32(data, index);
                index += 4;
                string temp2 = null;
                index += StringMarshaller.Default.Unmarshal(data, index, (int)addNetId.cbName, out temp2);
                addNetId.name = temp2;

                obj.addNetIds[i] = addNetId;
            }

            // Any bytes past the net ids are parsed as TLS, so a buffer ending exactly at the last
            // net id leaves tls null.
            if (data.Length > index)
                index += AdsSysAddRemoteTlsMarshaller.Unmarshal(data, index, out obj.tls);
            else
                obj.tls = null;
            return index - offset;
        }

        public static int SizeOf(AdsSysAddRemoteRequest obj)
        {
            // Adds the 44-byte header to the stored cbName and cbAddress; for example, cbAddress
            // 12, cbName 8, no net ids and no TLS give 64.
            int rv = 44 + (int)obj.cbName + (int)obj.cbAddress;
            for (int i = 0; i < obj.cbAddNetIds; i++)
            {
                rv += AdsSysAddNetIdMarshaller.MarshalSize(obj.addNetIds[i]);
            }
            if (obj.tls != null)
            {
                rv += AdsSysAddRemoteTlsMarshaller.MarshalSize(obj.tls);
            }

            return rv;
        }

        /// <summary>
        /// Writes the header with the address and name sizes taken from the string lengths, then
        /// the address, the name and each net id. When tls is set, it then hashes the bytes written
        /// so far and appends the encoded TLS section.
        /// </summary>
        public static int Marshal(AdsSysAddRemoteRequest obj, byte[] data, int offset)
        {
            int index = offset;
            Array.Copy(obj.netId.ToBytes(), 0, data, index, 6);
            index += 6;
            BitConverter.GetBytes((ushort)obj.nTransType).CopyTo(data, index);
            index += sizeof(ushort);
            BitConverter.GetBytes((uint)obj.dwFlags).CopyTo(data, index);
            index += sizeof(uint);
            BitConverter.GetBytes(obj.nTimeout).CopyTo(data, index);
            index += sizeof(uint);
            BitConverter.GetBytes(obj.nMaxFragment).CopyTo(data, index);
            index += sizeof(uint);
            BitConverter.GetBytes(obj.reserved2).CopyTo(data, index);
            index += sizeof(uint);
            BitConverter.GetBytes(obj.reserved3).CopyTo(data, index);
            index += sizeof(uint);
            BitConverter.GetBytes(obj.reserved4).CopyTo(data, index);
            index += sizeof(uint);

            // The size includes the terminating zero, so a 7-character address writes 8.
            BitConverter.GetBytes((int)obj.address.Length + 1).CopyTo(data, index);
            index += 4;

            BitConverter.GetBytes((int)obj.name.Length + 1).CopyTo(data, index);
            index += 4;

            BitConverter.GetBytes(obj.cbAddNetIds).CopyTo(data, index);
            index += 4;
            byte[] str1 = StringMarshaller.MarshalAnsi(obj.name, StringConvertMode.AsciiNullTerminated);
            byte[] str2 = StringMarshaller.MarshalAnsi(obj.address, StringConvertMode.AsciiNullTerminated);

            // The address goes before the name, matching the order Unmarshal reads them, even
            // though the name was marshalled first.
            Array.Copy(str2, 0, data, index, str2.Length);
            index += str2.Length;
            Array.Copy(str1, 0, data, index, str1.Length);
            index += str1.Length;

            for (int i = 0; i < obj.cbAddNetIds; i++)
            {
                index += AdsSysAddNetIdMarshaller.Marshal(obj.addNetIds[i], data, index);
            }
            if (obj.tls != null)
            {
                int size1 = index;

                byte[] remoteHash = null;
                using (SHA256 sha256 = SHA256.Create())
                {
                    // The hash covers data from index 0 to the end of the net ids, not from
                    // offset; with a non-zero offset, the bytes in front of the request are hashed
                    // too.
                    remoteHash = sha256.ComputeHash(data, 0, size1); 
                }                
                index += AdsSysAddRemoteTlsMarshaller.Marshal(obj.tls, data, index, remoteHash);
            }
            return index - offset;
        }
    }
}
