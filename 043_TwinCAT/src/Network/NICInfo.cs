namespace TwinCAT.Network
{
    using System;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// One IP address of a network interface, with its subnet mask.
    /// </summary>
    public class NICInfo : IEquatable<NICInfo>
    {
        private readonly IPAddress _ip;
        private readonly IPAddress _mask;

        public NICInfo(IPAddress ip, IPAddress mask)
        {
            _ip = ip ?? throw new ArgumentNullException(nameof(ip));
            _mask = mask ?? IPAddress.None;
        }

        public IPAddress IP => _ip;

        public IPAddress Mask => _mask;

        /// <summary>Network part of the address (address AND mask); IPv6 addresses stand for themselves.</summary>
        public IPAddress NetworkIP
        {
            get
            {
                if (_ip.AddressFamily != AddressFamily.InterNetwork || _mask.AddressFamily != AddressFamily.InterNetwork)
                    return _ip;
                byte[] ip = _ip.GetAddressBytes();
                byte[] mask = _mask.GetAddressBytes();
                for (int i = 0; i < ip.Length; i++)
                    ip[i] &= mask[i];
                return new IPAddress(ip);
            }
        }

        /// <summary>
        /// The address lies in the subnet of this interface. A mask of 255.255.255.255 (or none)
        /// only matches the address itself.
        /// </summary>
        public bool SameSubNet(IPAddress ip)
        {
            if (ip == null) throw new ArgumentNullException(nameof(ip));
            if (ip.AddressFamily != _ip.AddressFamily) return false;
            if (_ip.AddressFamily != AddressFamily.InterNetwork || _mask.AddressFamily != AddressFamily.InterNetwork)
                return _ip.Equals(ip);
            byte[] a = _ip.GetAddressBytes();
            byte[] b = ip.GetAddressBytes();
            byte[] mask = _mask.GetAddressBytes();
            for (int i = 0; i < a.Length; i++)
            {
                if ((a[i] & mask[i]) != (b[i] & mask[i]))
                    return false;
            }
            return true;
        }

        /// <summary>Both interfaces lie in the same subnet (of this interface's mask).</summary>
        public bool SameSubNet(NICInfo other) => SameSubNet((other ?? throw new ArgumentNullException(nameof(other))).IP);

        public bool Equals(NICInfo? other) => other is not null && _ip.Equals(other._ip) && _mask.Equals(other._mask);

        public override bool Equals(object? obj) => Equals(obj as NICInfo);

        public override int GetHashCode() => _ip.GetHashCode();

        public override string ToString() => _ip.ToString();
    }
}
