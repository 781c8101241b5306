namespace TwinCAT
{
    using System;

    /// <summary>
    /// void* pointer representation for 32 bit address space
    /// </summary>
    public struct UInt32Ptr
    {
        /// <summary>
        /// The only state. Equality, hashing and every conversion use this 32-bit value alone.
        /// </summary>
        private uint _value;

        /// <summary>
        /// Represents the zero uint pointer
        /// </summary>
        public static readonly UInt32Ptr Zero = new UInt32Ptr(0);

        /// <summary>
        /// Initializes a new instance of the <see cref="UInt32Ptr"/> struct.
        /// </summary>
        public UInt32Ptr()
            : this(0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UInt32Ptr"/> struct.
        /// </summary>
        /// <param name="pVoid">The address as uint</param>
        public UInt32Ptr(uint pVoid)
        {
            this._value = pVoid;
        }

        /// <summary>
        /// Gets a value indicating whether the pointer is zero.
        /// </summary>
        public bool IsNull => this._value == 0;

        /// <summary>
        /// Gets the sizeof() the pointer type
        /// </summary>
        public static int Size => 4;

        /// <summary>
        /// Initializes a new instance of the <see cref="UInt32Ptr"/> struct. 
        /// </summary>
        /// <param name="value">The address</param>
        public unsafe UInt32Ptr(void* value)
        {
            // Keeps the address itself, as the void* conversion operator does. In a 64-bit
            // process the upper half of the address is dropped.
            this._value = (uint)value;
        }

        /// <summary>
        /// Adds the specified pointer.
        /// </summary>
        /// <param name="pointer">The pointer.</param>
        /// <param name="offset">The offset.</param>
        /// <returns>UInt32Ptr.</returns>
        public static UInt32Ptr Add(UInt32Ptr pointer, int offset)
        {
            // The offset is cast to uint, so in an unchecked context a negative offset wraps
            // modulo 2^32: 0x10 plus -4 gives 0xC. Sums above 0xFFFFFFFF wrap as well.
            return new UInt32Ptr(pointer._value + (uint)offset);
        }

        /// <summary>
        /// Determines whether the specified <see cref="object"/>, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object"/> to compare with this instance.</param>
        /// <returns><c>true</c> if the specified <see cref="object"/> is equal to this instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            // A boxed null or any other type fails this test, so both give false.
            if (!(obj is UInt32Ptr))
            {
                return false;
            }

            if (obj == null)
            {
                return false;
            }

            UInt32Ptr o = (UInt32Ptr)obj;
            return this._value == o._value;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.</returns>
        public override int GetHashCode()
        {
            int hash = 10;
            // Constant seed, so the hash is 910 plus the hash of the value; value 5 gives 915.
            return (91 * hash) + this._value.GetHashCode();
        }

        /// <summary>
        /// Implements the +.
        /// </summary>
        /// <param name="pointer">The pointer.</param>
        /// <param name="offset">The offset.</param>
        /// <returns>The result of the operator.</returns>
        public static UInt32Ptr operator +(UInt32Ptr pointer, int offset)
        {
            // Same wrapping as Add: 0xFFFFFFFF plus 1 gives zero.
            return new UInt32Ptr(pointer._value + (uint)offset);
        }

        /// <summary>
        /// Implements the ==.
        /// </summary>
        /// <param name="value1">The value1.</param>
        /// <param name="value2">The value2.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator ==(UInt32Ptr value1, UInt32Ptr value2)
        {
            return value1._value == value2._value;
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="System.UInt64"/> to <see cref="UInt32Ptr"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static explicit operator UInt32Ptr(ulong value)
        {
            // The upper 32 bits are dropped: 0x1_0000_0010 becomes 0x10.
            return new UInt32Ptr((uint)value);
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="System.UInt32"/> to <see cref="UInt32Ptr"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static explicit operator UInt32Ptr(uint value)
        {
            return new UInt32Ptr(value);
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="UInt64Ptr"/> to <see cref="UInt32Ptr"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static explicit operator UInt32Ptr(UInt64Ptr value)
        {
            // Goes through ToUInt32, so only the low 32 bits of the 64-bit address survive.
            return new UInt32Ptr(value.ToUInt32());
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="UInt32Ptr"/> to <see cref="System.UInt32"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static explicit operator uint(UInt32Ptr value)
        {
            return value._value;
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="UInt32Ptr"/> to <see cref="System.UInt64"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static explicit operator ulong(UInt32Ptr value)
        {
            return value._value;
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="UInt32Ptr"/> to <see cref="System.Void"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static unsafe explicit operator void*(UInt32Ptr value)
        {
            // Zero-extended to 64 bits before becoming a pointer, so the address keeps its value
            // in a 64-bit process.
            return (void*)(ulong)value._value;
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="System.Void*"/> to <see cref="UInt32Ptr"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static unsafe explicit operator UInt32Ptr(void* value)
        {
            // In a 64-bit process the upper half of the address is dropped.
            return new UInt32Ptr((uint)value);
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="UInt32Ptr"/> to <see cref="System.UIntPtr"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static explicit operator UIntPtr(UInt32Ptr value)
        {
            return new UIntPtr(value._value);
        }

        /// <summary>
        /// Implements the !=.
        /// </summary>
        /// <param name="value1">The value1.</param>
        /// <param name="value2">The value2.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator !=(UInt32Ptr value1, UInt32Ptr value2)
        {
            return value1._value != value2._value;
        }

        /// <summary>
        /// Implements the -.
        /// </summary>
        /// <param name="pointer">The pointer.</param>
        /// <param name="offset">The offset.</param>
        /// <returns>The result of the operator.</returns>
        public static UInt32Ptr operator -(UInt32Ptr pointer, int offset)
        {
            // Same wrapping rule as addition: 0x4 minus 8 gives 0xFFFFFFFC.
            return new UInt32Ptr(pointer._value - (uint)offset);
        }

        /// <summary>
        /// Subtracts the specified pointer.
        /// </summary>
        /// <param name="pointer">The pointer.</param>
        /// <param name="offset">The offset.</param>
        /// <returns>The result of subtraction</returns>
        public static UInt32Ptr Subtract(UInt32Ptr pointer, int offset)
        {
            // Identical to the minus operator, including the wrap below zero.
            return new UInt32Ptr(pointer._value - (uint)offset);
        }

        /// <summary>
        /// Converts this instance to a pointer.
        /// </summary>
        /// <returns>Untyped pointer</returns>
        public unsafe void* ToPointer()
        {
            return (void*)(ulong)this._value;
        }

        /// <summary>
        ///Converts this instance to a hex string.
        /// </summary>
        /// <returns>The hex string representation of the address</returns>
        public override string ToString()
        {
            // Lower-case hex with no prefix or padding: 4096 gives "1000", zero gives "0".
            return this._value.ToString("x");
        }

        /// <summary>
        /// Converts this instance to an uint
        /// </summary>
        /// <returns>number</returns>
        public uint ToUInt32()
        {
            return this._value;
        }

        /// <summary>
        /// Converts the instace to an ulong
        /// </summary>
        /// <returns>ulong</returns>
        public ulong ToUInt64()
        {
            return this._value;
        }
    }
}
