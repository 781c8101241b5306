/*
 * Turns strings and small values into byte arrays. Strings go through the platform default
 * encoding with an optional zero terminator, numbers go through BitConverter in machine byte
 * order, and a bool becomes one byte of 1 or 0.
 */
using System;
using System.Text;

namespace TwinCAT.Ads
{
    public static class AdsEncoding
    {
        /// <summary>
        /// Counts the encoded bytes plus one for the terminator, so "abc" with trailingZero gives 4
        /// when the default encoding uses one byte per character.
        /// </summary>
        public static int GetByteCount(string s, bool trailingZero)
        {
            int count = Encoding.Default.GetByteCount(s);
            if (trailingZero)
            {
                count++;
            }
            return count;
        }

        public static byte[] GetBytes(string s, bool trailingZero)
        {
            byte[] bytes = Encoding.Default.GetBytes(s);
            if (trailingZero)
            {
                // A new array is zero-filled, so after the copy the extra last slot holds the
                // terminator.
                byte[] array =
                    new byte[bytes.Length + 1];
                bytes.CopyTo(array, 0);
                array[array.GetLength(0) - 1] = 0;

                return array;
            }

            return bytes;
        }
        public static byte[] GetBytes(int i)
        {
            return BitConverter.GetBytes(i);
        }

        public static byte[] GetBytes(short s)
        {
            return BitConverter.GetBytes(s);
        }

        public static byte[] GetBytes(bool b)
        {
            return new[] {(byte)(b ? 1u : 0)};
        }
    }
}
