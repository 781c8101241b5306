// Stand-in for the maker's Logging library (not served): called members only, written from the callers.
using System;
using System.IO;
using System.Text;
using Logging.Helper;

namespace Logging.Logger
{
    /// <summary>
    /// Writes accepted entries as binary records into a file that never grows past maxFileSize:
    /// when a record does not fit behind the last one, writing wraps to the start of the record
    /// area. The 16-byte header holds the offset of the next record and the count of wraps.
    /// A record is: int32 length of the rest, int64 UTC ticks, int32 severity, then category,
    /// message and stack as length-prefixed UTF-8 strings.
    /// </summary>
    public class Logger_BinaryRingbuffer : ILogger
    {
        const int HeaderSize = 16;
        readonly string path;
        readonly bool append;
        readonly long maxFileSize;
        readonly int bufferSize;
        readonly object sync = new object();
        FileStream? file;
        long next;
        long wraps;

        /// <param name="bufferSizeKB">size of the write buffer in KB</param>
        public Logger_BinaryRingbuffer(string folder, string fileName, bool append, long maxFileSize, int bufferSizeKB)
        {
            path = Path.Combine(folder ?? "", fileName);
            this.append = append;
            this.maxFileSize = Math.Max(maxFileSize, HeaderSize + 64);
            bufferSize = Math.Max(bufferSizeKB, 1) * 1024;
        }

        public bool IsOpen => file != null;
        public string Name => "Binary Ringbuffer Logger: " + path;
        public string[] Category { get; } = new string[0];
        public Severity TraceLevel { get; set; } = Severity.All;

        public bool Open()
        {
            lock (sync)
            {
                if (file != null) return true;
                string? dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                file = new FileStream(path, append ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.ReadWrite, FileShare.Read, bufferSize);
                next = HeaderSize;
                wraps = 0;
                if (file.Length >= HeaderSize)
                {
                    var reader = new BinaryReader(file, Encoding.UTF8, true);
                    long stored = reader.ReadInt64();
                    long storedWraps = reader.ReadInt64();
                    if (stored >= HeaderSize && stored <= maxFileSize) { next = stored; wraps = storedWraps; }
                }
                WriteHeader();
                return true;
            }
        }

        public bool Close()
        {
            lock (sync)
            {
                file?.Dispose();
                file = null;
                return true;
            }
        }

        public bool Log(ILog log)
        {
            if (!LogHelper.Accepts(this, log)) return false;
            byte[] record = Encode(log);
            lock (sync)
            {
                if (file == null) return false;
                if (record.Length > maxFileSize - HeaderSize) return false;
                if (next + record.Length > maxFileSize)
                {
                    // Drop the stale tail so that a reader stops at the last record written.
                    file.SetLength(next);
                    next = HeaderSize;
                    wraps++;
                }
                file.Position = next;
                file.Write(record, 0, record.Length);
                next += record.Length;
                WriteHeader();
                return true;
            }
        }

        void WriteHeader()
        {
            file!.Position = 0;
            var writer = new BinaryWriter(file, Encoding.UTF8, true);
            writer.Write(next);
            writer.Write(wraps);
            writer.Flush();
        }

        static byte[] Encode(ILog log)
        {
            using var body = new MemoryStream();
            using (var writer = new BinaryWriter(body, Encoding.UTF8, true))
            {
                writer.Write(log.Timestamp.ToUniversalTime().Ticks);
                writer.Write((int)log.Severity);
                writer.Write(log.Category ?? "");
                writer.Write(log.Message ?? "");
                writer.Write(log.Stack ?? "");
            }
            byte[] record = new byte[4 + body.Length];
            BitConverter.GetBytes((int)body.Length).CopyTo(record, 0);
            body.ToArray().CopyTo(record, 4);
            return record;
        }
    }
}
