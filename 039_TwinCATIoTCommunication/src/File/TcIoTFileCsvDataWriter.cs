/*
 * Writes timestamped samples as delimited text lines to a newly created file, with the header text
 * written and flushed before any sample. Each Write turns one sample into a line that starts with
 * a UTC time taken from a FILETIME value, followed by the separated values. It also updates the
 * first and last sample times and a running byte count. After 100 unflushed lines, FlushSamples
 * pushes them to disk and adds an index entry pairing the last timestamp with the file offset.
 * FileTableEntries packages the name, time range, cycle time and that index.
 */
using System;
using System.Text;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.File
{
    public class TcIoTFileCsvDataWriter : IDisposable
    {
        private System.IO.StreamWriter streamWriter;
        private System.IO.FileStream dataFileStream;

        public TcIoTFileCsvDataWriter(string file, TcIoTCsvStreamHeader header)
        {
            this.FilePath = file;
            this.FileName = System.IO.Path.GetFileNameWithoutExtension(this.FilePath);
            this.Header = header;
            // FileMode.Create truncates any existing file, and FileShare.Read lets other readers
            // open it while it is still being written.
            this.dataFileStream = System.IO.File.Open(file, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
            streamWriter = new System.IO.StreamWriter(dataFileStream, header.FileEncoding);
            this.ownWriter = true;

            header.GetHeaderString(this.streamWriter);
            this.streamWriter.Flush();
            // The position after the header flush is the header's byte length, including any
            // encoding preamble, so FileSize starts from there.
            this.fileSize = this.dataFileStream.Position;
        }

        private readonly System.Text.StringBuilder lineBuilder = new System.Text.StringBuilder(1024);
        private int FlushedSamples { get; set; }
        /// <summary>
        /// This includes lines still buffered in the StreamWriter and not yet flushed.
        /// </summary>
        public int SampleCount => this.FlushedSamples + this.writtenSamples;
        public string FilePath { get; }
        public string FileName { get; }

        public TcIoTCsvStreamHeader Header { get; }

        private readonly bool ownWriter;
        private int writtenSamples;
        private long fileSize;
        public long FileSize => this.fileSize;

        /// <summary>
        /// This counts only bytes the writer has handed to the FileStream, so it can lag FileSize,
        /// which also counts buffered lines.
        /// </summary>
        public long StreamPosition => this.dataFileStream?.Position ?? 0;

        public long FirstSampleTime { get; private set; }
        public long LastSampleTime { get; private set; }

        public void Write(long timestamp, object[] sampleData)
        {
            //Write sample data
            this.lineBuilder.Clear();
            for (var dataIndex = 0; dataIndex < sampleData.Length; dataIndex++)
            {
                if (dataIndex > 0)
                {
                    this.lineBuilder.Append(this.Header.Separator);
                }
                this.lineBuilder.Append(this.ConvertObjectDataToString(sampleData[dataIndex]));
            }
            // The timestamp is read as a Windows FILETIME in 100 ns ticks since 1601 UTC; a
            // negative value makes FromFileTimeUtc throw ArgumentOutOfRangeException.
            this.WriteLineToStream(DateTime.FromFileTimeUtc(timestamp), this.lineBuilder.ToString());
            // Zero marks "not set yet", so if the first sample has timestamp 0, the next sample
            // becomes FirstSampleTime.
            if (this.FirstSampleTime == 0)
            {
                this.FirstSampleTime = timestamp;
            }
            this.LastSampleTime = timestamp;

            this.AutoFlush();

        }

        /// <summary>
        /// Unlike the object overload, these strings are joined as given, with no float formatting
        /// and no separator replacement.
        /// </summary>
        public void Write(long timestamp, string[] sampleData)
        {
            //Write sample data
            this.WriteLineToStream(DateTime.FromFileTimeUtc(timestamp), string.Join(this.Header.Separator.ToString(), sampleData));
            if (this.FirstSampleTime == 0)
            {
                this.FirstSampleTime = timestamp;
            }
            this.LastSampleTime = timestamp;

            this.AutoFlush();
        }

        private void WriteLineToStream(DateTime dateTime, string stringLine)
        {
            string line = $"{dateTime.ToString(this.Header.TimeFormat)}{this.Header.Separator}{stringLine}";
            this.streamWriter.WriteLine(line);
            // The byte count is tracked by hand because the buffered lines are not yet in the
            // stream. Example: the line "12:00,1.5" in UTF-8 with NewLine "\r\n" adds 9 + 2 = 11
            // bytes.
            this.fileSize += this.Header.FileEncoding.GetByteCount(line) + this.Header.FileEncoding.GetByteCount(this.streamWriter.NewLine);
            this.writtenSamples++;
        }

        private void AutoFlush()
        {
            // The 100th unflushed line triggers a flush, and writtenSamples drops back to 0.
            if (this.writtenSamples >= 100)
            {
                this.FlushSamples();
            }
        }

        /// <summary>
        /// This stays null until the first FlushSamples call, so calling FileTableEntries before
        /// any flush passes null.
        /// </summary>
        private DataBase.IndexTable IndexTable;
        public void FlushSamples()
        {
            //After this give an index to the last sample flushed
            if (this.IndexTable == null)
            {
                this.IndexTable = new DataBase.IndexTable();
            }
            // Nothing is indexed when no new lines exist, so repeated Flush calls add no duplicate
            // entries.
            if (this.streamWriter != null && this.writtenSamples > 0)
            {
                this.FlushedSamples += this.writtenSamples;
                this.writtenSamples = 0;
                this.streamWriter.Flush();

                // After the flush, the base stream position is the byte offset just past the last
                // written line, and it is stored under that line's timestamp.
                this.IndexTable.Add(new DataBase.IndexTableEntry(this.LastSampleTime, this.streamWriter.BaseStream.Position));
            }
        }

        public void Flush()
        {
            this.FlushSamples();
        }

        public TwinCAT.IoT.Communication.DataBase.FileTableIndexEntry FileTableEntries(uint cycleTime)
        {
            // Index includes the firstTimeStamp so signal should only go in record if sample is complete (two or more timestamp for same record)
            return new DataBase.FileTableIndexEntry(-1, this.FileName, FirstSampleTime, LastSampleTime, (int)cycleTime, this.IndexTable);
        }

        /// <summary>
        /// Nested object arrays become "[a,b,...]" recursively; an empty array becomes "[]". With a
        /// comma separator the items are joined by ';' ("[a;b;...]"), so the array stays in one column.
        /// </summary>
        private string ConvertObjectDataToString(object obj)
        {
            if (obj is object[] objects)
            {
                var objStringBuilder = new StringBuilder();
                objStringBuilder.Append('[');
                if (objects.Length > 0)
                {
                    objStringBuilder.Append(this.ConvertObjectDataToString(objects[0]));
                    for (int index = 1; index < objects.Length; index++)
                    {
                        objStringBuilder.Append(this.Header.Separator == ',' ? ';' : ',');
                        objStringBuilder.Append(this.ConvertObjectDataToString(objects[index]));
                    }
                }
                objStringBuilder.Append(']');
                return objStringBuilder.ToString();
            }
            else
            {
                if (obj is double)
                {
                    var value = (double)obj;
                    // The value is formatted in the current culture, then a decimal comma becomes
                    // a dot, e.g. 1,5 is written as 1.5.
                    return value.ToString(this.Header.FloatingPointFormat).Replace(",", ".");
                }
                else if (obj is float)
                {
                    var valueFloat = (float)obj;
                    return valueFloat.ToString(this.Header.FloatingPointFormat).Replace(",", ".");
                }
                else if (obj is byte[] bytes)
                {
                    // Base64 text holds only letters, digits, '+', '/' and '='.
                    return Convert.ToBase64String(bytes);
                }
                else if (obj is string)
                {
                    // Separator characters inside text are replaced by '_', e.g. "a,b" becomes
                    // "a_b" with a comma separator, so the value stays in one column.
                    return this.ReplaceSpecialChars(obj as string, new char[] { this.Header.Separator });
                }
            }
            // A null element throws NullReferenceException here.
            return obj.ToString();
        }

        private string ReplaceSpecialChars(string data, char[] specialChars)
        {
            foreach (var c in specialChars)
            {
                data = data.Replace(c, '_');
            }
            return data;
        }

        #region IDisposable Support

        private bool disposedValue = false;

        /// <summary>
        /// disposedValue makes a second Dispose a no-op. The StreamWriter is released before the
        /// FileStream it wraps, so its buffered lines are written out first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    if (this.ownWriter && this.streamWriter != null)
                    {
                        this.streamWriter.Dispose();
                    }
                    this.streamWriter = null;
                    this.dataFileStream.Dispose();
                    this.dataFileStream = null;
                }

                this.disposedValue = true;
            }
        }


        public void Dispose()
        {
            this.Dispose(true);
        }
        #endregion
    }
}
