/*
 * Holds the address of an ADS target, a NetId plus a port kept within 0..65535, and converts it to
 * and from "netId:port" text. Every public constructor ends in the (AmsNetId, int) one, which
 * checks both parts. Derived types start from the empty address and set the parts through SetNetId
 * and SetPort, which apply the same checks. Equality compares the port and the NetId by value.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace TwinCAT.Ads
{
    /// <summary>
    /// The address of an ADS device: <see cref="AmsNetId"/> and port, written as "netId:port".
    /// </summary>
    public class AmsAddress : IEquatable<AmsAddress>
    {
        private AmsNetId _netId;
        private int _port;

        /// <summary>
        /// An empty address, for derived types that set NetId and port afterwards (<see cref="SetNetId"/>, <see cref="SetPort"/>).
        /// </summary>
        protected AmsAddress() : this(AmsNetId.Empty, 0)
        {
        }

        public AmsAddress(AmsNetId netId, int port)
        {
            _netId = netId ?? throw new ArgumentNullException(nameof(netId));
            // The range check keeps Port inside the ushort that AmsAddressMarshaller writes: 851
            // passes, while -1 or 70000 throws ArgumentOutOfRangeException.
            if (port < 0 || port > ushort.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(port));
            }
            _port = port;
        }

        public AmsAddress(AmsNetId netId, AmsPort port) : this(netId, (int)port)
        {
        }

        public AmsAddress(byte[] netId, ushort port) : this(new AmsNetId(netId), port)
        {
        }

        public AmsAddress(string netId, int port) : this(AmsNetId.Parse(netId), port)
        {
        }

        public AmsAddress(string netId, AmsPort port) : this(netId, (int)port)
        {
        }

        public AmsAddress(byte[] netId, AmsPort port) : this(new AmsNetId(netId), (int)port)
        {
        }

        /// <summary>Address of the local system with the given port.</summary>
        public AmsAddress(int port) : this(AmsNetId.Local, port)
        {
        }

        /// <summary>
        /// A null address throws before its Port is read. The copy takes over the same NetId object
        /// rather than a new one.
        /// </summary>
        public AmsAddress(AmsAddress address) : this(address?.NetId ?? throw new ArgumentNullException(nameof(address)), address.Port)
        {
        }

        protected void SetNetId(AmsNetId netId) => _netId = netId ?? throw new ArgumentNullException(nameof(netId));

        protected void SetPort(int port)
        {
            if (port < 0 || port > ushort.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(port));
            }
            _port = port;
        }

        public AmsNetId NetId => _netId;

        public int Port => _port;

        /// <summary>
        /// Builds a new instance on each call. IsEmpty is true for it because the NetId bytes are
        /// all zero and the port is 0.
        /// </summary>
        public static AmsAddress Empty => new AmsAddress(AmsNetId.Empty, 0);

        public bool IsEmpty => _netId.IsEmpty && _port == 0;

        public AmsAddress Clone() => new AmsAddress(this);

        public static AmsAddress Parse(string address)
        {
            if (!TryParse(address, out var result))
            {
                throw new FormatException($"'{address}' is not a valid AmsAddress!");
            }
            return result;
        }

        public static bool TryParse(string? address, [NotNullWhen(true)] out AmsAddress? result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(address))
            {
                return false;
            }
            // Only the whole string is trimmed. The port part is parsed with NumberStyles.None, so
            // "5.1.2.3.1.1:851" gives port 851, but "5.1.2.3.1.1: 851" or a port of "70000" fails
            // and returns false.
            var parts = address.Trim().Split(':');
            if (parts.Length != 2 || !AmsNetId.TryParse(parts[0], out var netId)
                || !ushort.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var port))
            {
                return false;
            }
            result = new AmsAddress(netId, port);
            return true;
        }

        /// <summary>
        /// Compares the NetId bytes rather than the NetId reference, so two addresses built from
        /// separately parsed text are equal.
        /// </summary>
        public bool Equals(AmsAddress? other) => other is not null && _port == other._port && _netId.Equals(other._netId);

        public override bool Equals(object? obj) => obj is AmsAddress other && Equals(other);

        /// <summary>
        /// Equal addresses have equal NetId hashes and ports, so their XOR is also equal, as
        /// dictionary keys require.
        /// </summary>
        public override int GetHashCode() => _netId.GetHashCode() ^ _port;

        /// <summary>
        /// Handles null on either side: two nulls are equal, and null never equals an address.
        /// </summary>
        public static bool operator ==(AmsAddress? a, AmsAddress? b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(AmsAddress? a, AmsAddress? b) => !(a == b);

        public override string ToString() => $"{_netId}:{_port}";
    }
}
