using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace TwinCAT.SystemService.IO
{
    /// <summary>
    /// Find-data record of the target's file search, laid out as the Win32 ANSI WIN32_FIND_DATA:
    /// attributes (4), creation, last access and last write time (3 × 8, FILETIME), size high and low
    /// (2 × 4), two reserved words (2 × 4), the file name (260) and the 8.3 name (14), padded to 320 bytes.
    /// </summary>
    internal class WIN32_FIND_DATA
    {
        private const int FileNameOffset = 44;
        private const int FileNameLength = 260;

        private string _fileName;

        internal WIN32_FIND_DATA(byte[] data, int offset, Encoding? encoding)
        {
            var span = data.AsSpan(offset);
            FileAttributes = (FileAttributes)BinaryPrimitives.ReadUInt32LittleEndian(span);
            CreationTime = ReadFileTime(span.Slice(4));
            LastAccessTime = ReadFileTime(span.Slice(12));
            LastWriteTime = ReadFileTime(span.Slice(20));
            FileSize = ((long)BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(28)) << 32) | BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(32));
            var name = span.Slice(FileNameOffset, FileNameLength);
            int end = name.IndexOf((byte)0);
            _fileName = (encoding ?? Encoding.Latin1).GetString(end < 0 ? name : name.Slice(0, end));
        }

        internal static int MarshalSize => 320;

        public FileAttributes FileAttributes { get; }

        public DateTime CreationTime { get; }

        public DateTime LastAccessTime { get; }

        public DateTime LastWriteTime { get; }

        public long FileSize { get; }

        public string FileName => _fileName;

        internal void SetFileName(string fileName) => _fileName = fileName;

        private static DateTime ReadFileTime(ReadOnlySpan<byte> span)
        {
            long fileTime = BinaryPrimitives.ReadInt64LittleEndian(span);
            return fileTime > 0 && fileTime <= DateTime.MaxValue.ToFileTimeUtc() ? DateTime.FromFileTimeUtc(fileTime) : DateTime.MinValue;
        }
    }
}
