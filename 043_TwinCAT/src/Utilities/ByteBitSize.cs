using System;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.Utilities
{
    /// <summary>
    /// Byte/Bit-size base class
    /// </summary>
    public class ByteBitSize : ByteBitAddress
    {

        /// <summary>
        /// 13 bits becomes 1 byte and 5 bits, written "1.5".
        /// </summary>
        public ByteBitSize(int bitSize)
            : base(bitSize)
        {
        }

        public ByteBitSize(uint by, uint bit)
            : base(by, bit)
        {
        }


        /// <summary>
        /// Converts the string representation of a number to it's byte/bit size equivalent.
        /// </summary>
        /// <param name="str">A string containing a number to convert.</param>
        /// <returns>A instance of the <see cref="ByteBitSize"/> class, equivalent to the number contained in s.</returns>
        public static new ByteBitSize Parse(string str)
        {
            ByteBitAddress result = ByteBitAddress.Parse(str);
            return new ByteBitSize(result.Byte, result.Bit);
        }

        /// <summary>
        /// Gets or sets the size in bits.
        /// </summary>
        public uint BitSize
        {
            get
            {
                // For example, 2.3 gives 2*8+3 = 19 bits.
                return (this.byteOffset * 8) + this.bitOffset;
            }
            set
            {
                Byte = value / 8;
                Bit = value % 8;
            }
        }
    }
}
