using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace TwinCAT.Ads
{
    /// <summary>
    /// The AMS NetId: six bytes that name an ADS device, written as "a.b.c.d.e.f".
    /// </summary>
    [TypeConverter(typeof(AmsNetIdConverter))]
    public class AmsNetId : IEquatable<AmsNetId>, IComparable<AmsNetId>
    {
        /// <summary>Count of bytes of a NetId.</summary>
        public const int Length = 6;

        private readonly byte[] _bytes = new byte[Length];

        private static readonly object s_sync = new object();
        private static AmsNetId? s_local;

        public AmsNetId(byte[] bytes) : this(new ReadOnlySpan<byte>(bytes ?? throw new ArgumentNullException(nameof(bytes))))
        {
        }

        public AmsNetId(ReadOnlySpan<byte> bytes)
        {
            if (bytes.Length < Length)
            {
                throw new ArgumentOutOfRangeException(nameof(bytes), "An AmsNetId needs 6 bytes!");
            }
            bytes.Slice(0, Length).CopyTo(_bytes);
        }

        public AmsNetId(string netId)
        {
            if (!TryParseBytes(netId, _bytes))
            {
                throw new FormatException($"'{netId}' is not a valid AmsNetId!");
            }
        }

        public AmsNetId(AmsNetId netId) : this(netId?._bytes ?? throw new ArgumentNullException(nameof(netId)))
        {
        }

        /// <summary>The NetId of the local system (set by the router connection), else <see cref="LocalHost"/>.</summary>
        public static AmsNetId Local
        {
            get
            {
                lock (s_sync)
                {
                    return s_local ?? LocalHost;
                }
            }
        }

        /// <summary>The loopback NetId 127.0.0.1.1.1.</summary>
        public static AmsNetId LocalHost => new AmsNetId(new byte[] { 127, 0, 0, 1, 1, 1 });

        /// <summary>The empty NetId 0.0.0.0.0.0.</summary>
        public static AmsNetId Empty => new AmsNetId(new byte[Length]);

        /// <summary>Sets the NetId of the local system. An already set NetId is only replaced when <paramref name="force"/> is set.</summary>
        public static void SetLocalNetId(AmsNetId? netId, bool force)
        {
            if (netId is null || netId.IsEmpty)
            {
                return;
            }
            lock (s_sync)
            {
                if (s_local is null || force)
                {
                    s_local = new AmsNetId(netId);
                }
            }
        }

        public static void SetLocalNetId(AmsNetId? netId) => SetLocalNetId(netId, true);

        public bool IsEmpty => _bytes.All(b => b == 0);

        /// <summary>127.0.0.1.1.1 addresses the local system.</summary>
        public bool IsLoopback => _bytes[0] == 127 && _bytes[1] == 0 && _bytes[2] == 0 && _bytes[3] == 1 && _bytes[4] == 1 && _bytes[5] == 1;

        /// <summary>The NetId addresses the local system (loopback or the local NetId).</summary>
        public bool IsLocal => IsLoopback || Equals(Local);

        /// <summary>Both NetIds address the same system (the loopback NetId and the local NetId are the same target).</summary>
        public static bool IsSameTarget(AmsNetId? a, AmsNetId? b)
        {
            if (a is null || b is null)
            {
                return ReferenceEquals(a, b);
            }
            return a.Equals(b) || (a.IsLocal && b.IsLocal);
        }

        /// <summary>Both NetIds address the same system (see <see cref="IsSameTarget(AmsNetId?, AmsNetId?)"/>).</summary>
        public bool IsSameTarget(AmsNetId? other) => IsSameTarget(this, other);

        /// <summary>The NetId addresses a sub system: its last two bytes are not 1.1.</summary>
        public bool IsSubAddress => !(_bytes[4] == 1 && _bytes[5] == 1);

        /// <summary>A copy of this NetId with the last two bytes (the sub address) replaced.</summary>
        public AmsNetId ChangeSubAddress(byte subAddress1, byte subAddress2)
        {
            var bytes = ToBytes();
            bytes[4] = subAddress1;
            bytes[5] = subAddress2;
            return new AmsNetId(bytes);
        }

        public byte[] ToBytes() => (byte[])_bytes.Clone();

        public ReadOnlySpan<byte> AsSpan() => _bytes;

        /// <summary>The NetId as hex string of its 6 bytes (e.g. "7F0000010101").</summary>
        public string ToBinHex() => Convert.ToHexString(_bytes);

        public static AmsNetId FromBinHexString(string binHex) => new AmsNetId(Convert.FromHexString(binHex.Trim()));

        public static AmsNetId Parse(string netId) => new AmsNetId(netId);

        public static bool TryParse(string? netId, [NotNullWhen(true)] out AmsNetId? result)
        {
            var bytes = new byte[Length];
            if (TryParseBytes(netId, bytes))
            {
                result = new AmsNetId(bytes);
                return true;
            }
            result = null;
            return false;
        }

        private static bool TryParseBytes(string? netId, byte[] target)
        {
            if (string.IsNullOrWhiteSpace(netId))
            {
                return false;
            }
            var parts = netId.Trim().Split('.');
            if (parts.Length != Length)
            {
                return false;
            }
            for (int i = 0; i < Length; i++)
            {
                if (!byte.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out target[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public bool Equals(AmsNetId? other) => other is not null && _bytes.AsSpan().SequenceEqual(other._bytes);

        /// <summary>Orders by the bytes, first byte first (null first).</summary>
        public int CompareTo(AmsNetId? other) => other is null ? 1 : _bytes.AsSpan().SequenceCompareTo(other._bytes);

        public override bool Equals(object? obj) => obj is AmsNetId other && Equals(other);

        public override int GetHashCode() => BitConverter.ToInt32(_bytes, 0) ^ (_bytes[4] << 8 | _bytes[5]);

        public static bool operator ==(AmsNetId? a, AmsNetId? b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(AmsNetId? a, AmsNetId? b) => !(a == b);

        public override string ToString() => string.Join(".", _bytes);
    }
}
