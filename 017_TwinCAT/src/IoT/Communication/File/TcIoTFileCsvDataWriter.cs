/*
 * Creates a CSV file, writes the header lines from a TcIoTCsvStreamHeader straight away, then adds
 * one line per sample. Each line holds the FILETIME timestamp formatted with Header.TimeFormat,
 * followed by the values joined with Header.Separator. Written lines are counted. Every 100
 * samples, or on an explicit Flush, they are pushed to the file and recorded in an IndexTable as a
 * pair of last timestamp and byte offset. FileTableEntries packages the file name, time range and
 * that table. Dispose flushes what is pending and closes the file.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.File
{
    public class TcIoTFileCsvDataWriter : IDisposable
    {
        #region FIELDS:
        private bool ownWriter = false;
        private StreamWriter streamWriter = null;
        private FileStream dataFileStream = null;
        /// <summary>
        /// Created on the first FlushSamples call, with one entry for each flush that actually
        /// wrote samples; it stays null if FlushSamples never runs.
        /// </summary>
        IndexTable IndexTable = null;

        /// <summary>
        /// Lines handed to streamWriter since the last flush; FlushSamples moves them into
        /// FlushedSamples and resets this to 0.
        /// </summary>
        private int writtenSamples = 0;
        #endregion

        #region CTOR:

        public TcIoTFileCsvDataWriter(string file, TcIoTCsvStreamHeader header)
        {
            FilePath = file;
            FileName = Path.GetFileNameWithoutExtension(FilePath);
            Header = header;
            // FileMode.Create truncates an existing file of that name, and FileShare.Read lets
            // readers open the file while it is still being written.
            dataFileStream = System.IO.File.Open(file, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            streamWriter = new StreamWriter(dataFileStream, header.FileEncoding);
            header.GetHeaderString(streamWriter);
            // Flushing here puts the header in the file before any sample, so the file has a
            // parseable first line even when no samples follow.
            streamWriter.Flush();
        }
        #endregion

        #region PROPERTIES:

        private int FlushedSamples { get; set; }
        /// <summary>
        /// Counts both flushed lines and lines still buffered in the writer.
        /// </summary>
        public int SampleCount { get { return FlushedSamples + writtenSamples; } }
        public string FilePath { get; }
        public string FileName { get; }
        public TcIoTCsvStreamHeader Header { get; }
        /// <summary>
        /// The StreamWriter buffers text, so this position only moves when the writer flushes, for
        /// example after every 100th sample.
        /// </summary>
        public long StreamPosition { get { return dataFileStream == null ? 0 : dataFileStream.Position; } }
        public long FirstSampleTime { get; private set; }
        public long LastSampleTime { get; private set; }

        #endregion

        #region METHODS:

        public void Write(long timestamp, object[] sampleData)
        {
            var strSampleData = new string[sampleData.Length];
            for (int i = 0; i < strSampleData.Length; ++i)
            {
                strSampleData[i] = ConvertObjectDataToString(sampleData[i]);
            }
            WriteToStream(DateTime.FromFileTimeUtc(timestamp), strSampleData);
            // A FirstSampleTime of 0 means unset, so the first nonzero timestamp fixes it; a
            // timestamp of exactly 0 leaves it open for the next one.
            if (FirstSampleTime == 0)
                FirstSampleTime = timestamp;
            LastSampleTime = timestamp;
            AutoFlush();
        }

        public void Write(long timestamp, string[] sampleData)
        {
            WriteToStream(DateTime.FromFileTimeUtc(timestamp), sampleData);
            if (FirstSampleTime == 0)
                FirstSampleTime = timestamp;
            LastSampleTime = timestamp;
            AutoFlush();
        }

        private void WriteToStream(DateTime dateTime, string[] sampleData)
        {
            // Example: separator ';' and values {"1.5","abc"} give the line "<formatted
            // time>;1.5;abc"; the time is always written as the first column.
            streamWriter.WriteLine($"{dateTime.ToString(Header.TimeFormat)}{Header.Separator}{string.Join(Header.Separator, sampleData)}");
            writtenSamples++;
        }

        private void AutoFlush()
        {
            // Without explicit flushes, at most 99 samples wait in the writer buffer, and the
            // index gains one entry per 100 samples.
            if (writtenSamples >= 100)
            {
                FlushSamples();
            }
        }

        public void FlushSamples()
        {
            if (IndexTable == null)
                IndexTable = new IndexTable();

            if (streamWriter != null && writtenSamples > 0)
            {
                FlushedSamples += writtenSamples;
                writtenSamples = 0;
                streamWriter.Flush();
                // The position is read after Flush, so it is the byte offset just behind the last
                // written line, which is where the next sample line will start; it is paired with
                // LastSampleTime.
                IndexTable.Add(new IndexTableEntry(LastSampleTime, streamWriter.BaseStream.Position));
            }
        }

        public void Flush() => FlushSamples();

        public FileTableIndexEntry FileTableEntries(uint cycleTime)
        {
            // IndexTable is passed as it is, which is null if FlushSamples was never called, and a
            // cycleTime above int.MaxValue wraps to a negative number in the cast.
            return new FileTableIndexEntry(-1, FileName, FirstSampleTime, LastSampleTime, (int)cycleTime, IndexTable);
        }
        #endregion

        #region Private methods

        string ConvertObjectDataToString(object obj)
        {
            // Nested object arrays recurse, so {1, {2, 3}} with separator ';' becomes "[1,[2,3]]";
            // a byte[] is not an object[], so it falls through to the Base64 branch.
            if (obj is object[] array)
            {
                var sb = new StringBuilder();
                sb.Append('[');
                // With a comma separator the items are joined by ';', so the array stays in one column.
                if (array.Length > 0)
                {
                    sb.Append(ConvertObjectDataToString(array[0]));
                    for (int i = 1; i < array.Length; i++)
                    {
                        sb.Append(Header.Separator == ',' ? ';' : ',');
                        sb.Append(ConvertObjectDataToString(array[i]));
                    }
                }
                sb.Append(']');
                return sb.ToString();
            }
            else if (obj is double val)
            {
                // A ',' that the current culture uses as decimal separator becomes '.', so 3.14159
                // with DecimalPlaces 2 ("F2") is written as "3.14" rather than "3,14".
                return val.ToString(Header.FloatingPointFormat).Replace(",", ".");
            }
            else if (obj is float fval)
            {
                return fval.ToString(Header.FloatingPointFormat).Replace(",", ".");
            }
            else if (obj is byte[] bArray)
            {
                return Convert.ToBase64String(bArray);
            }
            else if (obj is string sObj)
            {
                // Separator characters inside text become '_', so "a;b" with separator ';' is
                // written as "a_b" and cannot split the line into extra columns.
                return ReplaceSpecialChars(sObj, new char[] { Header.Separator });
            }
            // Other values use their own ToString, and a null element throws a
            // NullReferenceException here.
            return obj.ToString();
        }

        string ReplaceSpecialChars(string data, char[] specialChars)
        {
            foreach (char c in specialChars)
            {
                data = data.Replace(c, '_');
            }
            return data;
        }
        #endregion

        #region IDisposable Support
        private bool disposedValue = false; // Dient zur Erkennung redundanter Aufrufe.

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // ownWriter is never set to true, so the writer is not disposed; pending
                    // samples are flushed first and dataFileStream is closed directly.
                    FlushSamples();
                    if (ownWriter && streamWriter != null)
                    {
                        streamWriter.Dispose();
                    }
                    streamWriter = null;

                    // Closing the file stream without disposing the writer loses no text: the
                    // header was flushed in the constructor and FlushSamples just emptied the
                    // writer of pending lines.
                    dataFileStream.Dispose();
                    dataFileStream = null;
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
