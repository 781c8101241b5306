using System.Diagnostics.CodeAnalysis;

namespace System.Net
{
    /// <summary>
    /// Represents a network address. Properties are set when an instance is created
    /// and cannot be changed thereafter.
    /// </summary>
    public class IPNetwork
    {

        IPAddress _subNet;
        int _prefix;

        /// <summary>
        /// Use the constructor to create a sub net with the (sub)net and the prefix specified
        /// fully qualify here the IPAddress that is a subnet, i.e. must start from 0
        /// eg if mask 255.255.255.0 specified, (sub)net must start from "xxx.xxx.xxx.0"
        /// </summary>
        public IPNetwork(
            IPAddress cidrPrefix,
            int cidrSuffix)
        {
            _subNet = cidrPrefix;
            _prefix = cidrSuffix;
        }

        /// <summary>
        /// Tries to parse the given input in CIDR notation in to an IPNetwork object.
        /// </summary>
        /// <param name="cidr">
        /// A network address expressed as a string in CIDR notation.
        /// </param>
        /// <returns>
        /// A bool indicating if parsing was successful, and the result of the parse in the out parameter.
        /// </returns>
        public static bool TryParse(string cidr,
            [NotNullWhen(true)] out IPNetwork? ipNetwork)
        {
            bool ret = false;
            ipNetwork = null;
            int idx = cidr.IndexOf("/");
            IPAddress? subNet = null;
            int prefix = 0;
            // A slash at position 0 or no slash at all fails, because the address part must be
            // non-empty.
            if (idx > 0)
            {
                string prefStr = cidr.Substring(0, idx);
                string prefCount = cidr.Substring(idx + 1);
                ret = IPAddress.TryParse(prefStr, out subNet);
                // Both parts must parse. Any integer is accepted as the prefix, with no range
                // checked.
                ret &= int.TryParse(prefCount, out prefix);
            }
            if (ret)
            {
                // ret is only true here if IPAddress.TryParse succeeded, so subNet is set.
                ipNetwork = new IPNetwork(subNet!, prefix);
            }
            return ret;
        }
        /// <summary>
        /// Parses the given input in CIDR notation in to an IPNetwork object.
        /// </summary>
        /// <param name="cidr">
        /// A network address expressed as a string in CIDR notation.
        /// </param>
        /// <returns>
        /// IPNetwork class.
        /// </returns>
        public static IPNetwork Parse(string cidr)
        {
            IPNetwork? ret = null;
            bool fmtOK = TryParse(cidr, out ret);
            if (!fmtOK)
            {
                throw new FormatException("The CIDR string has wrong format!");
            }
            return ret;
        }


        /// <summary>
        /// Get the "net" part of CIDR
        /// </summary>
        public IPAddress SubNet
        {
            get { return _subNet; }
        }

        /// <summary>
        /// Get the "suffix" part of CIDR
        /// </summary>
        public int Prefix
        {
            get { return _prefix; }
        }

        /// <summary>
        /// Get the network mask bytes derived from the prefix.
        /// </summary>
        public byte[] Mask
        {
            get
            {
                // The array has one entry per prefix bit, but only the leading full and partial
                // bytes are filled and the rest stay zero. For example, prefix 20 gives 255, 255,
                // 240, then zeros.
                byte[] bMask = new byte[_prefix];
                int cnt = _prefix;
                int idx = 0;
                while (cnt >= 8)
                {
                    bMask[idx] = 255;
                    idx++;
                    cnt -= 8;
                }
                if (cnt > 0)
                {
                    // The shift keeps the top cnt bits. With cnt 4, 255 << 4 is 0xFF0, and the
                    // byte cast keeps 0xF0, which is 240.
                    bMask[idx] = (byte)(255 << (8 - cnt));
                }

                return bMask;
            }

        }

        /// <summary>
        /// Check if an IP address is in the prefix of the CIDR.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        public bool Contains(IPAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }
            byte[] adrBytes = address.GetAddressBytes();
            byte[] subNetBytes = _subNet.GetAddressBytes();
            byte[] maskBytes = Mask;
            // Address byte lengths differ between families, so a mismatched address can never
            // match.
            if (_subNet.AddressFamily != address.AddressFamily)
            {
                return false;
            }
            for (int i = 0; i < _prefix; i++)
            {
                // A zero mask byte ends the masked part, so the remaining bytes are not compared.
                if (maskBytes[i] == 0)
                {
                    break;
                }
                // The subnet bytes are compared unmasked, so any host bits set in the subnet make
                // every address fail here.
                if (subNetBytes[i] != (adrBytes[i] & maskBytes[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override string ToString()
        {
            return _subNet + "/" + _prefix;
        }
    }
}
