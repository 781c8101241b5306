/*
 * Writes samples as one indented JSON array to a newly created file. The array is opened when the
 * writer is built and closed only in Dispose. Each Write builds one object with "Timestamp",
 * "Values" and an empty "Meta" object. The values come from walking the symbol tree in SymbolInfo,
 * and the object is inserted as a raw array element. Every 100 samples, FlushSamples pushes the
 * text to disk and records an index entry pairing the last timestamp with the byte offset.
 * FileTableEntries returns that index along with the name and time range.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.Helper;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.File
{
    public class TcIoTFileJsonDataWriter : IDisposable
    {
        private StreamWriter streamWriter;
        private System.IO.FileStream dataFileStream;
        private JsonTextWriter jsonMainWriter;

        /// <summary>
        /// Write needs symbolInfo, because ConvertObjectDataToString enumerates SymbolInfo.Symbols;
        /// if it is null, Write throws NullReferenceException.
        /// </summary>
        public TcIoTFileJsonDataWriter(string file, System.Text.Encoding fileEncoding = null, TcIoTSymbolStream symbolInfo = null)
        {
            this.FilePath = file;
            this.FileName = System.IO.Path.GetFileNameWithoutExtension(this.FilePath);
            this.SymbolInfo = symbolInfo;
            this.dataFileStream = System.IO.File.Open(file, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
            this.streamWriter = new StreamWriter(this.dataFileStream, fileEncoding ?? System.Text.Encoding.UTF8);
            this.InitJsonWriter();
        }

        private int FlushedSamples { get; set; }

        public int SampleCount => this.FlushedSamples + this.writtenSamples;
        public string FilePath { get; }
        public string FileName { get; }

        public long StreamPosition => this.dataFileStream?.Position ?? 0;

        public long FirstSampleTime { get; private set; }
        public long LastSampleTime { get; private set; }



        private void InitJsonWriter()
        {
            this.jsonMainWriter = new JsonTextWriter(this.streamWriter)
            {
                Formatting = Formatting.Indented
            };
            // The opening '[' is written here. Until Dispose runs CompleteJsonWriter, the file has
            // no closing ']'.
            this.jsonMainWriter.WriteStartArray();
        }
        private void CompleteJsonWriter()
        {
            this.jsonMainWriter.WriteEndArray();
            this.jsonMainWriter.Flush();
        }

        private int writtenSamples;
        private TcIoTSymbolStream SymbolInfo;

        public void Write(TcIoTJsonStreamSample sample)
        {
            //Write sample data
            var json = this.ConvertObjectDataToString(sample);
            // WriteRawValue inserts the already serialized text as one array element, and the main
            // JsonTextWriter adds the commas between elements.
            this.WriteToStream(json);
            this.writtenSamples++;
            if (this.FirstSampleTime == 0)
            {
                this.FirstSampleTime = sample.Timestamp;
            }
            this.LastSampleTime = sample.Timestamp;

            this.AutoFlush();

        }
        /// <summary>
        /// Calling this directly adds an array element without counting it or updating the sample
        /// times.
        /// </summary>
        public void WriteToStream(string json)
        {
            this.jsonMainWriter.WriteRawValue(json);
        }


        private void AutoFlush()
        {
            // The 100th unflushed sample triggers a flush, and the counter resets to 0.
            if (this.writtenSamples >= 100)
            {
                this.FlushSamples();
            }
        }

        private DataBase.IndexTable IndexTable;


        public void FlushSamples()
        {
            //After this give an index to the last sample flushed
            if (this.IndexTable == null)
            {
                this.IndexTable = new DataBase.IndexTable();
            }
            if (this.streamWriter != null && this.writtenSamples > 0)
            {
                this.FlushedSamples += this.writtenSamples;
                this.writtenSamples = 0;
                // The JSON writer is flushed first so its buffered text reaches the StreamWriter.
                // Only then does streamWriter.Flush move it into the file.
                this.jsonMainWriter.Flush();
                this.streamWriter.Flush();

                // The offset is the byte position just past the last flushed element, paired with
                // that sample's timestamp. Empty flushes add no entry.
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



        private string ConvertObjectDataToString(TcIoTJsonStreamSample sample)
        {
            using (var textWriter = new StringWriter())
            {
                using (var writer = new JsonTextWriter(textWriter))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartObject();

                    //Timestamp of the Data.
                    writer.WritePropertyName("Timestamp");
                    // The FILETIME value becomes a UTC DateTime, which the JSON writer emits as a
                    // date string.
                    writer.WriteValue(System.DateTime.FromFileTimeUtc(sample.Timestamp));

                    writer.WritePropertyName("Values");
                    writer.WriteStartObject();
                    foreach (var symbol in this.SymbolInfo.Symbols)
                    {
                        this.CreateJsonValues(writer, symbol, sample);
                    }
                    writer.WriteEndObject();

                    writer.WritePropertyName("Meta");
                    writer.WriteStartObject();
                    writer.WriteEndObject();

                    writer.WriteEndObject();
                }

                return textWriter.ToString();
            }
        }

        /// <summary>
        /// Walks one symbol recursively. A symbol with sub-symbols but no array dimensions
        /// contributes its children's properties directly to the current object, without its own
        /// name. An array symbol becomes a named JSON array holding its children. A leaf writes its
        /// value. Example: array "A" with leaf children valued 1 and 2 gives "A": [1, 2].
        /// </summary>
        private void CreateJsonValues(JsonTextWriter writer, TcIoTSymbol symbol, TcIoTJsonStreamSample sample)
        {
            if (symbol.HasSubSymbols)
            {
                var dims = symbol.GetArrayDimensions();
                if (dims.IsEmpty)
                {
                    foreach (var subSymbol in symbol.SubSymbols)
                    {
                        this.CreateJsonValues(writer, subSymbol, sample);
                    }

                }
                else
                {
                    writer.WritePropertyName(symbol.Name);
                    writer.WriteStartArray();

                    foreach (var subSymbol in symbol.SubSymbols)
                    {
                        this.CreateJsonValues(writer, subSymbol, sample);
                    }
                    writer.WriteEndArray();
                }
            }
            else
            {
                // Inside an array, elements have no property names, so the name is written only in
                // object context.
                if (!(writer.WriteState == WriteState.Array))
                {
                    writer.WritePropertyName(symbol.Name);
                }
                writer.WriteValue(sample.GetValueObject(symbol));
            }
        }



        #region IDisposable Support

        private bool disposedValue = false;


        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    // The array is closed and flushed before the writers are closed; if Dispose is
                    // skipped, the file is left as an unterminated array.
                    if (this.streamWriter != null && this.jsonMainWriter != null)
                    {
                        this.CompleteJsonWriter();
                        this.streamWriter.Flush();
                        this.jsonMainWriter.Close();
                        this.streamWriter.Dispose();
                    }
                    this.streamWriter = null;
                    this.dataFileStream.Dispose();
                    this.dataFileStream = null;
                }

                // Setting this flag makes a later Dispose call a no-op.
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
