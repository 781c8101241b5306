// Stand-in for the maker's Logging library (not served): called members only, written from the callers.
using System.IO;
using Logging.Helper;

namespace Logging.Logger
{
    /// <summary>Writes each accepted entry as one line to folder/fileName.</summary>
    public class Logger_TextFile : ILogger
    {
        readonly string path;
        readonly bool append;
        readonly object sync = new object();
        StreamWriter? writer;

        public Logger_TextFile(string folder, string fileName, bool append, string[] category)
        {
            path = Path.Combine(folder ?? "", fileName);
            this.append = append;
            Category = category ?? new string[0];
        }

        public bool IsOpen => writer != null;
        public string Name => "TextFile Logger: " + path;
        public string[] Category { get; }
        public Severity TraceLevel { get; set; } = Severity.All;

        public bool Open()
        {
            lock (sync)
            {
                if (writer != null) return true;
                string? dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                writer = new StreamWriter(new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
                return true;
            }
        }

        public bool Close()
        {
            lock (sync)
            {
                writer?.Dispose();
                writer = null;
                return true;
            }
        }

        public bool Log(ILog log)
        {
            if (!LogHelper.Accepts(this, log)) return false;
            lock (sync)
            {
                if (writer == null) return false;
                writer.WriteLine(LogHelper.Format(log));
                return true;
            }
        }
    }
}
