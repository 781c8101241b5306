/*
 * Round-trips a packed four-member struct through the IoT communication formats and checks what
 * comes back: its symbol stream, a binary stream of samples, CSV streams, and the pair of symbol
 * and data files written by TcIoTFileWriter. MachineSymbols produces the symbol bytes and layout
 * GUID, WriteSamples fills three samples 10 ms apart from Start, and StreamBytes puts a header in
 * front of them. Expected and AssertSamples hold the values those samples must read back as,
 * whichever format they went through. Tests that write to disk create their own temp file or
 * folder and delete it in finally, while the JSON, extractor and dynamic-data tests work on
 * literal input.
 */
using System.Runtime.InteropServices;
using System.Text;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.File;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using Xunit;
using CompressionMethod = TwinCAT.IoT.Communication.Stream.TcIoTBinaryStreamHeader.AnalyticsCompressionMethod;
using HeaderFlags = TwinCAT.IoT.Communication.Stream.TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags;

namespace TF3520.Tests.Streams
{
    public class StreamTests
    {
        /// <summary>
        /// Pack = 1 leaves no padding, so the tests expect member offsets 0, 1, 3 and 7 and a total
        /// size of 1 + 2 + 4 + 8 = 15 bytes; any padding would break the size and offset assertions
        /// below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct Machine
        {
            public bool Running;
            public short Count;
            public int Total;
            public double Speed;
        }

        internal const uint CycleTime = 100_000; // 10 ms in 100 ns ticks
        /// <summary>
        /// Base time in 100 ns FILETIME ticks, the same unit as CycleTime, so Start + i * CycleTime
        /// is the time of sample i.
        /// </summary>
        internal static readonly long Start = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();

        /// <summary>The symbol stream of one "MAIN.stMachine" (15 bytes) and its layout.</summary>
        internal static byte[] MachineSymbols(out Guid layout)
        {
            using var factory = new TcIoTSymbolFactory(null, separateTypeSystemInstance: true);
            factory.AddNewStructSymbol<Machine>("MAIN.stMachine");
            // GetRawBytes returns the serialized symbol stream and hands out the layout GUID that
            // the binary headers and the file folder name are later expected to match.
            return factory.GetRawBytes(out layout);
        }

        /// <summary>Three samples written member by member, 10 ms apart, the count rising.</summary>
        static List<TcIoTBinaryStreamSample> WriteSamples(TcIoTSymbol machine)
        {
            var samples = new List<TcIoTBinaryStreamSample>();
            // Sized to the struct's 15 bytes, so each flushed sample holds one full Machine image.
            using var writer = new TcIoTBinaryStreamSampleWriter((uint)machine.Size);
            for (int i = 0; i < 3; i++)
            {
                // Sample i is stamped Start + i * CycleTime, so the three samples lie 0, 10 and 20
                // ms after Start.
                writer.Timestamp = Start + i * CycleTime;
                // Running gets byte 0 or 1 by parity, Count gets -1, 0, 1, Total stays 70000 and
                // Speed gets 0.0, 0.5, 1.0; for example, i = 1 gives (1, 0, 70000, 0.5).
                writer.Write(machine.SubSymbols[0], (byte)(i % 2));
                writer.Write(machine.SubSymbols[1], (short)(i - 1));
                writer.Write(machine.SubSymbols[2], 70000);
                writer.Write(machine.SubSymbols[3], 0.5 * i);
                // Flush comes after all four member writes and before writer.Sample is read, so
                // the stored sample is the completed one.
                writer.Flush();
                samples.Add((TcIoTBinaryStreamSample)writer.Sample.Copy());
            }
            return samples;
        }

        /// <summary>
        /// Values that sample i must yield, matching WriteSamples; the Running byte comes back as a
        /// bool, so i = 2 gives (false, 1, 70000, 1.0).
        /// </summary>
        static object[] Expected(int i) => new object[] { i % 2 == 1, (short)(i - 1), 70000, 0.5 * i };

        /// <summary>
        /// Builds one extractor per sub-symbol in SubSymbols order, so the results line up with
        /// Expected; BitOffset % 8 is the bit position inside the byte at Offset, which is 0
        /// whenever a member starts on a byte boundary.
        /// </summary>
        static IValueExtractor[] Extractors(TcIoTSymbol machine) =>
            machine.SubSymbols.Select(s => ValueExtractorFactory.CreateExtractor(s.GetTypeCode(), (int)s.Offset, (int)(s.BitOffset % 8))).ToArray();

        /// <summary>An uncompressed binary stream of the three samples, each with its timestamp.</summary>
        internal static byte[] StreamBytes(TcIoTSymbol machine, Guid layout, out TcIoTBinaryStreamHeader header)
        {
            // The header names no compression, sets only per-sample timestamps (no head
            // timestamp), and gives the 15-byte data size, CycleTime, and the layout GUID that
            // ties the data to the symbol stream.
            header = new TcIoTBinaryStreamHeader(1, 1, (uint)machine.Size, CompressionMethod.Analytics_Compression_None,
                HeaderFlags.SampleTimeStamp, CycleTime, layout);
            var data = new MemoryStream();
            // The header is written before the samples, so a reader finds it at offset 0 of the
            // buffer.
            header.WriteToStream(data);
            using var writer = new TcIoTBinaryStreamWriter();
            WriteSamples(machine).ForEach(writer.Write);
            // Flush is given both the target stream and the header; the array is taken only
            // afterwards, so it holds the samples as well.
            writer.Flush(data, header);
            return data.ToArray();
        }

        /// <summary>
        /// Shared by the in-memory test and the file test: it expects exactly three samples,
        /// stamped Start, Start + CycleTime and Start + 2 * CycleTime, each carrying its Expected
        /// values.
        /// </summary>
        internal static void AssertSamples(IEnumerable<TcIoTBinaryStreamSample> samples, TcIoTSymbol machine)
        {
            var read = samples.ToList();
            Assert.Equal(3, read.Count);
            for (int i = 0; i < read.Count; i++)
            {
                Assert.Equal(Start + i * CycleTime, read[i].Timestamp);
                // Extractors are rebuilt from the symbol passed in, so in the file test the
                // offsets come from the symbol file that was read back.
                Assert.Equal(Expected(i), read[i].ExtractValues(Extractors(machine)));
            }
        }

        [Fact]
        public void SymbolStreamOfAStructIsParsedBack()
        {
            byte[] raw = MachineSymbols(out Guid layout);

            using var stream = new TcIoTSymbolStream(raw, separateTypeSystemInstance: true);
            // The stream header's hash must equal the layout GUID handed out when the bytes were
            // made.
            Assert.Equal(layout, stream.Header.Hash);
            TcIoTSymbol machine = Assert.Single(stream.Symbols);
            // Only the struct is a top-level symbol; its members are reached through SubSymbols
            // under full dotted names.
            Assert.Equal(("MAIN.stMachine", 0u, 15), (machine.Name, machine.Offset, machine.Size));
            // The expected PLC types follow the packed layout: BOOL, 1 byte at 0; INT, 2 at 1;
            // DINT, 4 at 3; LREAL, 8 at 7.
            Assert.Equal(new[]
            {
                ("MAIN.stMachine.Running", "BOOL", 0u, 1, TypeCode.Boolean),
                ("MAIN.stMachine.Count", "INT", 1u, 2, TypeCode.Int16),
                ("MAIN.stMachine.Total", "DINT", 3u, 4, TypeCode.Int32),
                ("MAIN.stMachine.Speed", "LREAL", 7u, 8, TypeCode.Double),
            }, machine.SubSymbols.Select(s => (s.Name, s.DataType, s.Offset, s.Size, s.GetTypeCode())));
            // Lookup by dotted name must return the very same sub-symbol instance, not merely an
            // equal one.
            Assert.Same(machine.SubSymbols[2], stream.Symbols.FindSymbol("MAIN.stMachine.Total"));
        }

        [Fact]
        public void BinaryStreamIsReadBackValueByValue()
        {
            using var symbols = new TcIoTSymbolStream(MachineSymbols(out Guid layout), separateTypeSystemInstance: true);
            TcIoTSymbol machine = symbols.Symbols[0];

            using var stream = new TcIoTBinaryStream(StreamBytes(machine, layout, out _));
            // With SampleTimeStamp set, the test expects an 8-byte per-sample head, which is the
            // size of the long timestamp each sample carries.
            Assert.Equal((15u, CycleTime, layout, 8u), (stream.Header.DataSize, stream.Header.CycleTime, stream.Header.GUID, stream.Header.SampleHeadSize));
            AssertSamples(stream.StreamSamples.Cast<TcIoTBinaryStreamSample>(), machine);
        }

        [Fact]
        public void JsonSampleWithArraysOfStructsAndArraysIsParsedIntoTheArrays()
        {
            // Values holds an array of objects, an array of arrays and a scalar, and MetaData
            // holds one entry, for count.
            var json = new TcJson("{\"Timestamp\":\"2024-03-01T12:00:00Z\",\"Values\":{\"axes\":[{\"pos\":1,\"on\":true},{\"pos\":2,\"on\":false}],"
                + "\"grid\":[[1,2],[3,4]],\"count\":7},\"MetaData\":{\"count\":{\"Unit\":\"pcs\"}}}");

            Assert.False(json.Error);
            Assert.Equal(new[] { "axes", "grid", "count" }, json.Values.Select(v => v.Name));
            var axes = json.Values[0].ChildValues.ToList();
            // Array elements become children named by their index in brackets.
            Assert.Equal(new[] { "[0]", "[1]" }, axes.Select(a => a.Name));
            // JSON integers come back as long, so the expected values are 1L and 2L rather than
            // int.
            Assert.Equal(new object[] { 1L, true, 2L, false }, axes.SelectMany(a => a.ChildValues).Select(v => v.Value));
            // Each row of grid is itself an element whose children are the numbers; flattened,
            // they give 1, 2, 3, 4.
            Assert.Equal(new object[] { 1L, 2L, 3L, 4L }, json.Values[1].ChildValues.SelectMany(r => r.ChildValues).Select(v => v.Value));
            Assert.Single(json.MetaData);
        }

        [Fact]
        public void SampleAfterOneWithDynamicDataHoldsOnlyItsStaticData()
        {
            // The static part is 8 bytes: an int at 0 and a 4-byte slot at 4 for the dynamic
            // value.
            using var writer = new TcIoTBinaryStreamSampleWriter(8);
            writer.Write(0u, BitConverter.GetBytes(1));
            // The 12 UTF-8 bytes of the text go after the static part, so the first sample is 8 +
            // 12 = 20 bytes long.
            writer.WriteDynamic(4u, 4, System.Text.Encoding.UTF8.GetBytes("dynamic text"));
            writer.Flush();
            Assert.Equal(8 + 12, writer.Sample.SampleData.Length);

            // The second sample writes only static data, so it must be exactly 8 bytes, with no
            // tail left over from the first sample's dynamic bytes.
            writer.Write(0u, BitConverter.GetBytes(2));
            writer.Write(4u, new byte[4]);
            writer.Flush();
            Assert.Equal(new byte[] { 2, 0, 0, 0, 0, 0, 0, 0 }, writer.Sample.SampleData);
        }

        [Fact]
        public void JsonSampleOfRawBytesGivesNoOtherSymbolsValueForAName()
        {
            // Eight raw bytes: int 1 at offset 0 and int 2 at offset 4.
            var sample = new TcIoTJsonStreamSample(Start, new byte[] { 1, 0, 0, 0, 2, 0, 0, 0 });
            // Although offset 4 holds 2, the test expects 0 for this name.
            Assert.Equal(0, sample.GetValue<int>("second", 4));
        }

        [Fact]
        public void BitShiftedValueInTheLastByteOfASampleIsExtracted()
        {
            // four bits at bit offset 4 of the sample's last byte
            IValueExtractor extractor = ValueExtractorFactory.CreateExtractor(TypeCode.Byte, 1, 4);
            // 0xA0 is binary 1010 0000; its upper four bits shifted down by 4 give 0x0A.
            Assert.Equal((byte)0x0A, extractor.Extract(new byte[] { 0x00, 0xA0 }));
        }

        [Fact]
        public void DownSampledCsvQueryEndsAtTheIndexEntryOfTheFileEnd()
        {
            // 150 lines in blocks of 100, indexed as the CSV data writer does: each entry holds the
            // block's last timestamp and the position where the block ends, the last one the file end.
            var text = new StringBuilder(new TcIoTCsvStreamHeader(CycleTime, ';', 0, CsvTimestampFormat.FileTimeUtc) + "\n");
            var index = new IndexTable();
            for (int i = 0; i < 150; i++)
            {
                // Each line reads ticks;i, so i = 0 gives Start followed by ;0.
                text.Append($"{Start + i * CycleTime};{i}\n");
                if (i == 99 || i == 149)
                    index.Add(new IndexTableEntry(Start + i * CycleTime, Encoding.UTF8.GetByteCount(text.ToString())));
            }
            using var csv = new TcIoTCsvStream(new MemoryStream(Encoding.UTF8.GetBytes(text.ToString())), readOnlyHeader: true);

            // The query runs from cycle 120 to 200 in steps of 10 cycles, but the data ends at
            // cycle 149 at the file-end entry, so only 120, 130 and 140 come back.
            var read = csv.GetIndexedSamples(Start + 120 * CycleTime, Start + 200 * CycleTime, index, 10 * CycleTime).ToList();
            Assert.Equal(new[] { 120L, 130L, 140L }, read.Select(s => (s.Timestamp - Start) / CycleTime));
        }

        [Fact]
        public void CsvArrayValueStaysInItsColumnWithACommaSeparator()
        {
            string file = Path.GetTempFileName();
            try
            {
                // Comma separator, DateTimeString timestamps with millisecond format, and the
                // column names Timestamp, Axes and Count.
                var header = new TcIoTCsvStreamHeader(CycleTime, ',', 0, CsvTimestampFormat.DateTimeString, "yyyy-MM-dd HH:mm:ss.fff", -1, "UTF-8", new[] { "Timestamp", "Axes", "Count" });
                // The writer's using block ends before the file is opened again for reading.
                using (var writer = new TcIoTFileCsvDataWriter(file, header))
                    writer.Write(Start, new object[] { new object[] { 1, 2 }, 7 });
                using var csv = new TcIoTCsvStream(File.OpenRead(file), readOnlyHeader: false);
                // The nested array is written as [1;2], with semicolons inside, so the line still
                // splits into exactly the Axes value and the Count value.
                Assert.Equal(new[] { "[1;2]", "7" }, Assert.Single(csv.GetCsvStreamSamples()).Values);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void FilePairIsWrittenAndReadBack()
        {
            // A unique folder per run keeps runs from colliding; it is deleted recursively in
            // finally.
            string root = Path.Combine(Path.GetTempPath(), "tf3520-streams-" + Guid.NewGuid().ToString("N"));
            try
            {
                using var symbols = new TcIoTSymbolStream(MachineSymbols(out Guid layout), separateTypeSystemInstance: true);
                TcIoTSymbol machine = symbols.Symbols[0];
                string folder;
                using (var fileWriter = new TcIoTFileWriter(root, symbols))
                {
                    // Folder is read while the writer is alive and is used for the checks after
                    // the writer is disposed.
                    folder = fileWriter.Folder;
                    // Sets a head timestamp at Start plus per-sample timestamps; the expected data
                    // file name carries Start's time and the record name Run1.
                    var header = new TcIoTBinaryStreamHeader(1, 1, (uint)machine.Size, CompressionMethod.Analytics_Compression_None,
                        HeaderFlags.HeadTimeStamp | HeaderFlags.SampleTimeStamp, CycleTime, layout, Start);
                    using var dataWriter = fileWriter.CreateDataFileCompressWriter(header, "Run1");
                    WriteSamples(machine).ForEach(dataWriter.Write);
                    dataWriter.Flush();
                }
                // The writer names the folder after the layout GUID in upper case.
                Assert.Equal(layout.ToString().ToUpper(), Path.GetFileName(folder));
                // Ordinal order puts the .tay file first, because after the common Analytics
                // prefix '-' (0x2D) sorts before '.' (0x2E).
                Assert.Equal(new[] { "Analytics-2024-03-01T12-00-00-000#Run1.tay", "Analytics.tas" },
                    Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));

                using var file = new TcIoTFile(folder, readData: true, createRecordInfo: true, recordGenerationMargin_ns: 0);
                TcIoTSymbol readMachine = Assert.Single(file.SymbolInfo.Symbols);
                Assert.Equal(machine.SubSymbols.Select(s => (s.Name, s.Offset, s.Size)), readMachine.SubSymbols.Select(s => (s.Name, s.Offset, s.Size)));
                // Written through CreateDataFileCompressWriter, the stored header is expected to
                // report compression, although the header passed in names none.
                Assert.True(file.GetFirstHeader().IsCompressed());
                AssertSamples(file.GetBinaryStreamSamples(), readMachine);
                var record = Assert.Single(file.Records);
                // The record spans the first to the last sample, Start to Start + 2 * CycleTime,
                // which is 20 ms.
                Assert.Equal(("Run1", Start, Start + 2 * CycleTime), (record.RecordName, record.StartTimestamp, record.EndTimestamp));
            }
            finally
            {
                // Exists is checked because the test may fail before the writer creates anything
                // under root.
                if (Directory.Exists(root))
                    Directory.Delete(root, true);
            }
        }

        [Fact]
        public void RangeQueryStartingBetweenFileNamesReleasesTheFilesItProbes()
        {
            string root = Path.Combine(Path.GetTempPath(), "tf3520-streams-" + Guid.NewGuid().ToString("N"));
            try
            {
                using var symbols = new TcIoTSymbolStream(MachineSymbols(out Guid layout), separateTypeSystemInstance: true);
                string folder;
                using (var fileWriter = new TcIoTFileWriter(root, symbols))
                {
                    folder = fileWriter.Folder;
                    var header = new TcIoTBinaryStreamHeader(1, 1, (uint)symbols.Symbols[0].Size, CompressionMethod.Analytics_Compression_None,
                        HeaderFlags.HeadTimeStamp | HeaderFlags.SampleTimeStamp, CycleTime, layout, Start);
                    using var dataWriter = fileWriter.CreateDataFileCompressWriter(header, "Run1");
                    WriteSamples(symbols.Symbols[0]).ForEach(dataWriter.Write);
                    dataWriter.Flush();
                }
                // a second file named 10 s later, so a range from 5 s to 6 s starts between the two names
                File.Copy(Path.Combine(folder, "Analytics-2024-03-01T12-00-00-000#Run1.tay"), Path.Combine(folder, "Analytics-2024-03-01T12-00-10-000#Run1.tay"));

                using var file = new TcIoTFile(folder, readData: false, createRecordInfo: false, recordGenerationMargin_ns: 0);
                // Reads the private _DataDict of TcIoTFileBase by reflection, to see which data
                // files the instance still holds after the queries.
                var openFiles = (System.Collections.IDictionary)typeof(TcIoTFileBase)
                    .GetField("_DataDict", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(file)!;
                // Two rounds, so a repeated query over the same files must also leave nothing
                // behind.
                for (int query = 0; query < 2; query++)
                {
                    // 50_000_000 and 60_000_000 ticks are 5 s and 6 s after Start; the range lies
                    // between the two file names, yet both files are expected back.
                    var files = file.GetSubDataList(Start + 50_000_000, Start + 60_000_000).ToList();
                    Assert.Equal(2, files.Count);
                    files.ForEach(f => f.Dispose());
                }
                // Once every returned file is disposed, the dictionary must be empty, including
                // any file the query only probed.
                Assert.Empty(openFiles);
            }
            finally
            {
                if (Directory.Exists(root))
                    Directory.Delete(root, true);
            }
        }

        [Fact]
        public void TimeRangeQueryOnACsvFolderSkipsTheCsvFiles()
        {
            string root = Path.Combine(Path.GetTempPath(), "tf3520-streams-" + Guid.NewGuid().ToString("N"));
            try
            {
                using var symbols = new TcIoTSymbolStream(MachineSymbols(out _), separateTypeSystemInstance: true);
                string folder;
                using (var fileWriter = new TcIoTFileWriter(root, symbols))
                {
                    folder = fileWriter.Folder;
                    // Creates a CSV data file with no name, starting at Start and holding one
                    // line.
                    using var csvWriter = fileWriter.CreateCsvDataFileWriter(new TcIoTCsvStreamHeader(CycleTime, ';', 0, CsvTimestampFormat.FileTimeUtc), null, Start);
                    csvWriter.Write(Start, new object[] { 7 });
                }

                // dataFileType Csv makes the folder's CSV file count as its single data file.
                using var file = new TcIoTFile(folder, readData: false, createRecordInfo: false, recordGenerationMargin_ns: 0, dataFileType: TcIoTFile_DataFileType.Csv);
                Assert.Equal(1, file.DataFileCount);
                // A binary-sample time query over CSV data yields nothing instead of failing.
                Assert.Empty(file.GetBinaryStreamSamples(Start, Start + CycleTime));
            }
            finally
            {
                if (Directory.Exists(root))
                    Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// ThrowsAny accepts any exception type; the test requires only that constructing on the
        /// drive root fails.
        /// </summary>
        [Fact]
        public void FolderThatCannotBeOpenedFailsInsteadOfLookingEmpty()
        {
            // the root folder has no parent folder, so the folder cannot be set up
            Assert.ThrowsAny<Exception>(() => new TcIoTFile(Path.GetPathRoot(Path.GetTempPath())!, readData: false, createRecordInfo: false, recordGenerationMargin_ns: 0));
        }
    }
}
