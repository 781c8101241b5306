using System;
using System.Globalization;


namespace TwinCAT.Utilities
{
    /// <summary>
    /// Byte/Bit-address base class
    /// </summary>
    public class ByteBitAddress
    {

        protected uint byteOffset = 0;
        protected uint bitOffset = 0;

        /// <summary>
        /// Initializes an instance of the <see cref="ByteBitAddress"/> class.
        /// </summary>
        public ByteBitAddress()
        {
        }

        /// <summary>
        /// Initializes an instance of the <see cref="ByteBitAddress"/> class with the <paramref name="byteOffset">byteOffset</paramref> byte and the <paramref name="bit">bit</paramref>
        /// bit address.
        /// </summary>
        /// <param name="byteOffset">The byte address</param>
        /// <param name="bit">The bit address</param>
        public ByteBitAddress(uint byteOffset, uint bit)
        {
            // A uint can never be negative, so this check always passes.
            if (byteOffset < 0)
            {
                throw new ArgumentOutOfRangeException("byteOffset");
            }
            // This accepts 0..8 inclusive, so a bit of 8 is stored as "n.8" rather than carried
            // into the next byte.
            if ((bit < 0) || (bit > 8))
            {
                throw new ArgumentOutOfRangeException("bit");
            }

            this.bitOffset = bit;
            this.byteOffset = byteOffset;
        }

        /// <summary>
        /// Initializes an instance of the <see cref="ByteBitAddress"/> class with bit address given by the <paramref name="bitAddress">bit address</paramref> 
        /// </summary>
        /// <param name="bitAddress">The bit address</param>
        public ByteBitAddress(int bitAddress)
        {
            // A negative bitAddress wraps to a large unsigned value before the division.
            this.Byte = (uint)bitAddress / 8;
            this.Bit = (uint)bitAddress % 8;
        }

        /// <summary>
        /// Gets or sets the Byte.
        /// </summary>
        public uint Byte
        {
            get
            {
                return this.byteOffset;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                this.byteOffset = value;
            }
        }

        /// <summary>
        /// Gets or sets the Bit.
        /// </summary>
        public uint Bit
        {
            get
            {
                return this.bitOffset;
            }
            set
            {
                if ((value < 0) || (value > 8))
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                this.bitOffset = value;
            }
        }

        /// <summary>
        /// Returns the address in the form byte.bit.
        /// </summary>
        /// <returns>Returns a string representation of the current object instance.</returns>
        override public string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", this.Byte, this.Bit);
        }

        /// <summary>
        /// Converts the string representation of a number to it's byte/bit address equivalent.
        /// </summary>
        /// <param name="str">A string containing a number to convert.</param>
        /// <returns>A instance of the <see cref="ByteBitAddress"/> class, equivalent to the number contained in s.</returns>
        public static ByteBitAddress Parse(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                throw new FormatException("str cannot be empty!");
            }
            ByteBitAddress result = new ByteBitAddress();

            string value = str.Trim();
            int pointIndex = value.IndexOf('.');
            // A dot at index 0 (".3") or a missing dot throws FormatException. Text after the dot
            // must be a uint within 0..8, otherwise uint.Parse or the Bit setter throws.
            if (pointIndex > 0)
            {
                string by = value.Substring(0, pointIndex);
                string bi = value.Substring(pointIndex + 1, value.Length - pointIndex - 1);

                result.Byte = uint.Parse(by, CultureInfo.InvariantCulture);
                result.Bit = uint.Parse(bi, CultureInfo.InvariantCulture);
            }
            else
            {
                throw new FormatException();
            }

            return result;
        }

        #region Overrides
        /// <summary>
        /// Determines whether the specified <see cref="Object"/> is equal to the current <see cref="Object"/>.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns><see langword="true"/> if the specified <see cref="Object"/> is equal to this instance; otherwise, <see langword="false"/>.
        /// </returns>
        override public bool Equals(object obj)
        {
            if (!(obj is ByteBitAddress))
            {
                return (false);
            }
            else
            {
                return Equals((ByteBitAddress)obj);
            }
        }

        /// <summary>
        /// Determines whether the specified <see cref="ByteBitAddress"/> is equal to the current instance.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns><see langword="true"/> if the specified object is equal to this instance; otherwise, <see langword="false"/>.
        /// </returns>
        public bool Equals(ByteBitAddress obj)
        {
            if (object.ReferenceEquals(obj, null))
            {
                return false;
            }
            // Exact runtime types must match, so a ByteBitSize never equals a ByteBitAddress with
            // the same offsets.
            if (this.GetType() != obj.GetType())
            {
                return false;
            }

            if (this.Byte.Equals(obj.Byte) == false)
            {
                return false;
            }

            if (this.Bit.Equals(obj.Bit) == false)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// operator ==
        /// </summary>
        /// <param name="v1">first instance of the <see cref="ByteBitAddress"/> class.</param>
        /// <param name="v2">Second instance of the <see cref="ByteBitAddress"/> The object to compare with the previous object.</param>
        /// <returns> <see langword="true"/> if the specified object is equal to the current object; otherwise, 
        /// <see langword="false"/>.</returns>
        public static bool operator ==(ByteBitAddress v1, ByteBitAddress v2)
        {
            if (object.ReferenceEquals(v1, null))
            {
                return object.ReferenceEquals(v2, null);
            }
            return (v1.Equals(v2));
        }

        /// <summary>
        /// operator !=
        /// </summary>
        /// <param name="v1">first instance of the <see cref="ByteBitAddress"/> class.</param>
        /// <param name="v2">Second instance of the <see cref="ByteBitAddress"/> The object to compare with the previous object.</param>
        /// <returns> <see langword="true"/> if the specified object is not equal to the current object; otherwise, 
        /// <see langword="false"/>.</returns>
        static public bool operator !=(ByteBitAddress v1, ByteBitAddress v2)
        {
            return !(v1 == v2);
        }

        /// <summary>
        /// Serves as a hash function for a particular type. <see cref="GetHashCode"/> is 
        /// suitable for use in hashing algorithms and data structures like a hash table.
        /// </summary>
        /// <returns>A hash code for the current <see cref="Object"/>.</returns>
        public override int GetHashCode()
        {
            int hash = 10;
            // Large offsets wrap around when cast to int. Unequal values may share a hash, but
            // equal values always hash the same.
            hash = 91 * hash + (int)(this.byteOffset);
            hash = 91 * hash + (int)(this.bitOffset);
            return (hash);
        }
        #endregion Overrides

    }
}
