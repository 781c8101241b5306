namespace TwinCAT.Ads
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// AmsAddr holds address information how a target can be reached (AMS-Id and AMS-Port)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct AmsAddr
    {
        /// <summary>
        /// 6 byte NetId
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType=UnmanagedType.U1, SizeConst = 6)]
        public byte[] netId;
        /// <summary>
        /// two byte port
        /// </summary>
        [MarshalAs(UnmanagedType.U2)]
        public ushort port;

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <remarks>
        /// <see cref="GetHashCode"/> is suitable for use in hashing algorithms and data structures such as a hash table.
        /// </remarks>
        /// <returns>A hash code for the current <see cref="T:System.Object"/>.</returns>
        public override int GetHashCode()
        {
            // Folds the six NetId bytes and the port with factor 91 from a seed of 10; overflow
            // wraps because arithmetic is unchecked by default. Example: a first byte of 5 gives
            // 91 * 10 + 5 = 915.
            int hash = 10;

            // netId must hold at least six bytes; a default AmsAddr has a null netId and throws
            // here.
            for (int n = 0; n < 6; n++)
                hash = 91 * hash + this.netId[n].GetHashCode();

            hash = 91 * hash + this.port.GetHashCode();

            return hash;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="T:System.Object"/>.</param>
        /// <returns>
        /// true if the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            // Any object that is not an AmsAddr, including null, is unequal; a boxed AmsAddr is
            // unboxed and compared by value.
            if (!(obj is AmsAddr))
            {
                return false;
            }

            return this.Equals((AmsAddr)obj);
        }

        /// <summary>
        /// Determines whether this AmsAddr is equal to a specified AmsAddr object.
        /// </summary>
        /// <param name="other">The AmsAddr to compare with the current AmsAddr object.</param>
        /// <returns>
        /// true if the AmsAddr structs have the same values for the net id and the port; otherwise, false
        /// </returns>
        public bool Equals(AmsAddr other)
        {
            // Compares byte by byte, then the port, so separate arrays holding the same bytes are
            // equal; both arrays need at least six bytes.
            for (int n = 0; n < 6; n++)
                if (!this.netId[n].Equals(other.netId[n]))
                    return false;

            if (this.port != other.port)
                return false;

            return true;
        }

        /// <summary>
        /// Returns a boolean indicating if the two objects are equal.
        /// </summary>
        /// <param name="point1">The first AmsAddr to compare.</param>
        /// <param name="point2">The second AmsAddr to compare.</param>
        /// <returns>
        /// true if the AmsAddr structs have the same values for the id and the port properties; otherwise, false
        /// </returns>
        public static bool operator == (AmsAddr point1, AmsAddr point2)
        {
            // Value comparison over the same six bytes and port that GetHashCode uses, so equal
            // addresses hash alike.
            return point1.Equals(point2);
        }

        /// <summary>
        /// Returns a boolean indicating if the two objects are not equal.
        /// </summary>
        /// <param name="point1">The first AmsAddr to compare.</param>
        /// <param name="point2">The second AmsAddr to compare.</param>
        /// <returns>
        /// true if the AmsAddr structs do not have the same values for the id and the port properties; otherwise, false
        /// </returns>
        public static bool operator != (AmsAddr point1, AmsAddr point2)
        {
            return !point1.Equals(point2);
        }
    }
}
