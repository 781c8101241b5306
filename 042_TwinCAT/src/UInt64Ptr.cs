namespace TwinCAT
{
    using System;

    /// <summary>
    /// void* pointer representation for 64 architectures
    /// </summary>
    public struct UInt64Ptr
    {
        /// <summary>
        /// The only state. Equality, hashing and every conversion use this 64-bit value alone.
        /// </summary>
        private ulong _value;

        /// <summary>
        /// Represents the zero uint pointer
        /// </summary>
        public static readonly UInt64Ptr Zero = new UInt64Ptr(0);

        /// <summary>
        /// Initializes a new instance of the <see cref="UInt64Ptr"/> struct.
        /// </summary>
        /// <param name="value">The address</param>
        public UInt64Ptr(ulong value)
        {
            this._value = value;
        }

        /// <summary>
        /// Gets a value indicating whether the pointer is zero.
        /// </summary>
        public bool IsNull => this._value == 0;

        /// <summary>
        /// Gets the sizeof() the pointer type
        /// </summary>
        public static int Size => 8;

        /// <summary>
        /// Initializes a new instance of the <see cref="UInt64Ptr"/> struct.
        /// </summary>
        /// <param name="value">The value.</param>
        public unsafe UInt64Ptr(void* value)
        {
            this._value = (ulong)value;
        }

        /// <summary>
        /// Adds the specified pointer.
        /// </summary>
        /// <param name="pointer">The pointer.</param>
        /// <param name="offset">The offset.</param>
        /// <returns>UInt64Ptr.</returns>
        public static UInt64Ptr Add(UInt64Ptr pointer, int offset)
        {
            // The ulong cast sign-extends a negative offset, and the sum wraps modulo 2^64, so
            // 0x10 plus -4 gives 0xC.
            return new UInt64Ptr(pointer._value + (ulong)offset);
        }

        /// <summary>
        /// Determines whether the specified <see cref="object"/>, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object"/> to compare with this instance.</param>
        /// <returns><c>true</c> if the specified <see cref="object"/> is equal to this instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            // A boxed null or any other type fails this test, so both give false.
            if (!(obj is UInt64Ptr))
            {
                return false;
            }

            if (obj == null)
            {
                return false;
            }

            UInt64Ptr o = (UInt64Ptr)obj;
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
        public static UInt64Ptr operator +(UInt64Ptr pointer, int offset)
        {
            // Same wrapping as Add.
            return new UInt64Ptr(pointer._value + (ulong)offset);
        }

        /// <summary>
        /// Implements the ==.
        /// </summary>
        /// <param name="value1">The value1.</param>
        /// <param name="value2">The value2.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator ==(UInt64Ptr value1, UInt64Ptr value2)
        {
            return value1._value == value2._value;
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="UInt64Ptr"/> to <see cref="UIntPtr"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static explicit operator UIntPtr(UInt64Ptr value)
        {
            // In a 32-bit process UIntPtr cannot hold values above 0xFFFFFFFF, and this
            // constructor throws OverflowException for them.
            return new UIntPtr(value._value);
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="System.UInt64"/> to <see cref="UInt64Ptr"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static explicit operator UInt64Ptr(ulong value)
        {
            return new UInt64Ptr(value);
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="System.UInt32"/> to <see cref="UInt64Ptr"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static explicit operator UInt64Ptr(uint value)
        {
            return new UInt64Ptr(value);
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="UInt32Ptr"/> to <see cref="UInt64Ptr"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static explicit operator UInt64Ptr(UInt32Ptr value)
        {
            return new UInt64Ptr(value.ToUInt64());
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="UInt64Ptr"/> to <see cref="System.UInt32"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static explicit operator uint(UInt64Ptr value)
        {
            // Keeps only the low 32 bits, the same as ToUInt32.
            return (uint)value._value;
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="UInt64Ptr"/> to <see cref="System.UInt64"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static explicit operator ulong(UInt64Ptr value)
        {
            return value._value;
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="UInt64Ptr"/> to <see cref="System.Void"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static unsafe explicit operator void*(UInt64Ptr value)
        {
            return (void*)value._value;
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="System.Void*"/> to <see cref="UInt64Ptr"/>.
        /// </summary>
        /// <param name="pVoid">The p void.</param>
        /// <returns>The result of the conversion.</returns>
        public static unsafe explicit operator UInt64Ptr(void* pVoid)
        {
            // The full pointer width is kept; nothing is truncated.
            return new UInt64Ptr((ulong)pVoid);
        }

        /// <summary>
        /// Implements the !=.
        /// </summary>
        /// <param name="value1">The value1.</param>
        /// <param name="value2">The value2.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator !=(UInt64Ptr value1, UInt64Ptr value2)
        {
            return value1._value != value2._value;
        }

        /// <summary>
        /// Implements the -.
        /// </summary>
        /// <param name="pointer">The pointer.</param>
        /// <param name="offset">The offset.</param>
        /// <returns>The result of the operator.</returns>
        public static UInt64Ptr operator -(UInt64Ptr pointer, int offset)
        {
            // Subtraction wraps below zero: 0x4 minus 8 gives 0xFFFFFFFFFFFFFFFC.
            return new UInt64Ptr(pointer._value - (ulong)offset);
        }

        /// <summary>
        /// Subtracts the specified pointer.
        /// </summary>
        /// <param name="pointer">The pointer.</param>
        /// <param name="offset">The offset.</param>
        /// <returns>The result of subtraction</returns>
        public static UInt64Ptr Subtract(UInt64Ptr pointer, int offset)
        {
            return new UInt64Ptr(pointer._value - (ulong)offset);
        }

        /// <summary>
        /// Converts this instance to a pointer.
        /// </summary>
        /// <returns>Untyped pointer</returns>
        public unsafe void* ToPointer()
        {
            return (void*)_value;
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
        /// Converts this instance to an uint. The upper bits of the address may be lost.
        /// </summary>
        /// <returns>number</returns>
        public uint ToUInt32()
        {
            // Example: 0x1_0000_0010 gives 0x10.
            return (uint)this._value;
        }

        /// <summary>
        /// Converts this instace to an ulong
        /// </summary>
        /// <returns>ulong</returns>
        public ulong ToUInt64()
        {
            return this._value;
        }
    }
}
