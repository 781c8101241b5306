namespace TwinCAT.Core
{
    using System;

    /// <summary>
    /// Helper class to convert from a byte array to a string and vice versa
    /// </summary>
    public static class HexStringConverter
    {
        /// <summary>
        /// Converts a byte array to a string
        /// </summary>
        /// <param name="ba">Array of bytes to convert</param>
        /// <param name="sep">Separator character</param>
        /// <returns>returns string representing the bytearray</returns>
        public static string ByteArrayToString(byte[] ba, char? sep)
        {
            // Converts the whole array; a null array throws here because Length is read.
            return ByteArrayToString(ba, 0, ba.Length, sep);
        }

        /// <summary>
        /// Converts a byte array to a string
        /// </summary>
        /// <param name="ba">Array of bytes to convert</param>
        /// <param name="startIndex">Start index of conversion</param>
        /// <param name="length">Length of conversion</param>
        /// <param name="sep">Separator character</param>
        /// <returns>returns string representing the bytearray</returns>
        public static string ByteArrayToString(byte[] ba, int startIndex, int length, char? sep)
        {
            if (sep.HasValue)
            {
                // BitConverter gives upper-case pairs joined by '-', e.g. {0x0A,0xFF} gives
                // "0A-FF", which becomes "0A:FF" with ':'.
                return BitConverter.ToString(ba, startIndex, length).Replace('-', sep.Value);
            }
            else
            {
                // With no separator the pairs are joined directly, e.g. "0AFF".
                return BitConverter.ToString(ba, startIndex, length).Replace("-", "");
            }
        }

        /// <summary>
        /// Converts a string to a byte array
        /// </summary>
        /// <param name="hex">string to convert</param>
        /// <param name="sep">Separator character</param>
        /// <returns>Returns the converted byte array</returns>
        public static byte[] StringToByteArray(string hex, char? sep)
        {
            // The step between hex pairs: two digits, plus one separator character when one is
            // used.
            int nSepNum;

            // Only whether a separator is given matters here; its character is never compared, so
            // any single character works.
            if (sep.HasValue)
            {
                nSepNum = 3;
            }
            else
            {
                nSepNum = 2;
            }

            int chars = hex.Length;
            // Rounds up for a missing trailing separator, e.g. "0A:FF" has 5 chars, so (5+1)/3 = 2
            // bytes; "0AFF" has 4 chars, so 4/2 = 2.
            byte[] bytes = new byte[(chars + nSepNum - 2) / nSepNum];

            // i+1 < chars stops before a lone trailing digit, which is then ignored.
            for (int i = 0; i + 1 < chars; i += nSepNum)
            {
                // Convert.ToByte throws FormatException on a non-hex pair.
                bytes[i / nSepNum] = Convert.ToByte(hex.Substring(i, 2), 16);
            }

            return bytes;
        }
    }
}
