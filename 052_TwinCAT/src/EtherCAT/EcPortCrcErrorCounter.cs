/*
 * Holds four unsigned per-port CRC error counts in an immutable struct with value equality. Two
 * counters are equal, hash alike and match with == only when all four counts match.
 */
using System;

namespace EtherCAT
{
    /// <summary>
    /// The CRC error counters of the four ports of a device. Counters compare by value.
    /// </summary>
    public readonly struct EcPortCrcErrorCounter : IEquatable<EcPortCrcErrorCounter>
    {
        public EcPortCrcErrorCounter(uint portA, uint portB, uint portC, uint portD)
        {
            PortA = portA;
            PortB = portB;
            PortC = portC;
            PortD = portD;
        }

        /// <summary>
        /// default sets all four counts to zero, so Empty equals new EcPortCrcErrorCounter(0, 0, 0,
        /// 0).
        /// </summary>
        public static EcPortCrcErrorCounter Empty => default;

        public uint PortA { get; }

        public uint PortB { get; }

        public uint PortC { get; }

        public uint PortD { get; }

        public bool Equals(EcPortCrcErrorCounter other) => PortA == other.PortA && PortB == other.PortB && PortC == other.PortC && PortD == other.PortD;

        public override bool Equals(object? obj) => obj is EcPortCrcErrorCounter other && Equals(other);

        /// <summary>
        /// HashCode.Combine is seeded per process, so the hash suits in-memory sets and
        /// dictionaries but is not stable across runs.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(PortA, PortB, PortC, PortD);

        public static bool operator ==(EcPortCrcErrorCounter left, EcPortCrcErrorCounter right) => left.Equals(right);

        public static bool operator !=(EcPortCrcErrorCounter left, EcPortCrcErrorCounter right) => !left.Equals(right);

        /// <summary>
        /// For counts 1, 0, 5, 0 this gives "A:1 B:0 C:5 D:0".
        /// </summary>
        public override string ToString() => $"A:{PortA} B:{PortB} C:{PortC} D:{PortD}";
    }
}
