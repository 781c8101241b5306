/*
 * Identifies an Obreren entry by area, module, table and subindex. It compares and hashes by those
 * four fields and prints them as a hex index plus subindex.
 */
using System;

namespace TwinCAT.Obreren
{
    public readonly struct ObrerenAddress : IEquatable<ObrerenAddress>
    {
        public readonly ObrerenArea Area;
        public readonly uint ModuleID;
        public readonly byte TableID;
        /// <summary>
        /// Flag is stored but left out of Equals and GetHashCode, so two addresses that differ only
        /// in Flag are equal.
        /// </summary>
        public readonly byte Flag;
        public readonly byte SubIndex;

        public ObrerenAddress(ObrerenArea area, uint moduleID, byte tableID, byte subIndex, byte flag = 0)
        {
            this.Area = area;
            this.ModuleID = moduleID;
            this.TableID = tableID;
            this.SubIndex = subIndex;
            this.Flag = flag;
        }

        public bool Equals(ObrerenAddress other)
        {
            return Area == other.Area
                && ModuleID == other.ModuleID
                && TableID == other.TableID
                && SubIndex == other.SubIndex;
        }

        public override bool Equals(object? obj)
        {
            if (obj is ObrerenAddress other)
                return Equals(other);
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes exactly the fields Equals compares, so equal addresses always get equal
            // hashes.
            int hash = 17;
            hash = hash * 31 + Area.GetHashCode();
            hash = hash * 31 + ModuleID.GetHashCode();
            hash = hash * 31 + TableID.GetHashCode();
            hash = hash * 31 + SubIndex.GetHashCode();
            return hash;
        }

        public override string ToString()
        {
            // Area fills bits 12 and up, ModuleID starts at bit 4, and TableID is ORed into the
            // low bits. The cast keeps only the low 16 bits. For example, Area 2, ModuleID 1,
            // TableID 3 and SubIndex 5 give "0x2013:05".
            var index = (ushort)(((byte)Area << 12) | (ModuleID << 4) | TableID);
            return $"0x{index:X4}:{SubIndex:X2}";
        }

        public static bool operator ==(ObrerenAddress left, ObrerenAddress right) => left.Equals(right);
        public static bool operator !=(ObrerenAddress left, ObrerenAddress right) => !left.Equals(right);
    }

}
