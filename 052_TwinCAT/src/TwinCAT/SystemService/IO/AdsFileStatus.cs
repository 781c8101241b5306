/*
 * Decodes a fixed 36-byte file status record into a file size, three file times and an attribute
 * word, and exposes them as .NET types.
 */
using System;
using System.IO;

namespace TwinCAT.SystemService.IO
{
    internal class AdsFileStatus
    {
        private ulong ulFileSize;
        private Int64 ulCreateTime;
        private Int64 ulModifiedTime;
        private Int64 ulReadTime;
        private UInt32 dwAttribute;
        public ulong FileSize => this.ulFileSize;
        /// <summary>
        /// FromFileTime reads the stored value as a Windows file time and converts it to local
        /// time.
        /// </summary>
        public DateTime CreateTime => DateTime.FromFileTime(this.ulCreateTime);
        public DateTime ModifiedTime => DateTime.FromFileTime(this.ulModifiedTime);
        public DateTime ReadTime => DateTime.FromFileTime(this.ulReadTime);
        public FileAttributes FileAttributes => (FileAttributes)this.dwAttribute;
        /// <summary>
        /// Equals the widths the constructor reads: 8+8+8+8+4 = 36 bytes.
        /// </summary>
        internal static int MarshalSize => 36;

        /// <summary>
        /// Reads the fields in order with BitConverter, in the machine's byte order. The buffer
        /// needs at least offset+36 bytes, or BitConverter throws.
        /// </summary>
        internal AdsFileStatus(byte[] span, int offset)
        {
            ulFileSize = BitConverter.ToUInt64(span, offset);
            offset += 8;
            ulCreateTime = BitConverter.ToInt64(span, offset);
            offset += 8;
            ulModifiedTime = BitConverter.ToInt64(span, offset);
            offset += 8;
            ulReadTime = BitConverter.ToInt64(span, offset);
            offset += 8;
            dwAttribute = BitConverter.ToUInt32(span, offset);
            offset += 4;
        }

    }
}
