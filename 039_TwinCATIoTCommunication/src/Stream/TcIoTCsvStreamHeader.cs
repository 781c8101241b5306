using System;
using System.Linq;
using System.IO;
using System.Text;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// Implementation of a CSV IoT stream sample header.
    /// </summary>
    public class TcIoTCsvStreamHeader : IDisposable
    {
        private bool disposedValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTCsvStreamHeader"/> class.
        /// </summary>
        /// <param name="cycleTime">PLC cycle time.</param>
        /// <param name="separator">Csv separator.</param>
        /// <param name="timeColIdx">Column index of the time column.</param>
        /// <param name="timeFormatType">CSV file timestamp format type.</param>
        /// <param name="timeFormat">CSV time string format.</param>
        /// <param name="decimalPlaces">Amount of decimal places for floating point values.</param>
        /// <param name="fileEncoding">Encoding of the csv file.</param>
        /// <param name="columns">Name of the columns.</param>
        public TcIoTCsvStreamHeader(long cycleTime, char separator, int timeColIdx = 0,  CsvTimestampFormat timeFormatType = CsvTimestampFormat.DateTimeString, string timeFormat = "dd.MM.yyyy HH:mm:ss.fff z", int decimalPlaces = -1, string fileEncoding = "ANSI", string[]? columns = null)
        {
            this.Version = new Version(1, 1);
            this.CycleTime = cycleTime;
            this.Separator = separator;
            // -1 means there is no column-name line. The line index and the header count go from
            // 0/1 to 1/2 once column names are given.
            this.ColumnLineIdx = -1;
            this.TimeColumnIdx = timeColIdx;
            this.TimeFormatType = timeFormatType;
            this.TimeFormat = timeFormat;
            this.FileEncoding_Str = fileEncoding;
            this.FileEncoding = ParseEncoding(fileEncoding);
            this.DecimalPlaces = decimalPlaces;

            this.HeadLines = 1;
            this.ColumnNames = columns;
            if (this.ColumnNames != null)
            {
                this.ColumnLineIdx = 1;
                this.HeadLines = 2;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTCsvStreamHeader"/> class.
        /// </summary>
        /// <param name="stream">Stream which contains the data.</param>
        public TcIoTCsvStreamHeader(System.IO.Stream stream)
        {
            // Detects the encoding from a byte order mark first, then rereads from the start with
            // that encoding.
            var fileEncoding = CheckFileEncoding(stream);
            stream.Seek(0, SeekOrigin.Begin);

            using var reader = new StreamReader(stream, fileEncoding, false, -1, leaveOpen: true);
            ReadHeader(reader);
        }

        /// <summary>
        /// Gets the CSV file format version.
        /// </summary>
        public Version Version { get; private set; }

        /// <summary>
        /// Gets the column separator.
        /// </summary>
        public char Separator { get; private set; }

        /// <summary>
        /// Gets the PLC cycle time.
        /// </summary>
        public long CycleTime { get; private set; }

        /// <summary>
        /// Gets the amount of lines in the header.
        /// </summary>
        public int HeadLines { get; private set; }

        /// <summary>
        /// Gets the index for the line containing the column names.
        /// </summary>
        public int ColumnLineIdx { get; private set; }

        /// <summary>
        /// Gets the column names.
        /// </summary>
        public string[] ColumnNames { get; private set; }

        /// <summary>
        /// Gets the column index of the timestamp.
        /// </summary>
        public int TimeColumnIdx { get; private set;  }

        /// <summary>
        /// Gets the Timeformatting type <see cref="CsvTimestampFormat"/>.
        /// </summary>
        public CsvTimestampFormat TimeFormatType { get; private set; } = CsvTimestampFormat.DateTimeString;

        /// <summary>
        /// Gets the Time format string used to parse the timestamp as
        /// <see cref="DateTime.ParseExact(string, string, System.IFormatProvider?)"/> time string.
        /// </summary>
        public string TimeFormat { get; private set;  }

        /// <summary>
        /// Gets the text encoding of the file.
        /// </summary>
        public Encoding FileEncoding { get; private set; } = Encoding.Default;

        private string FileEncoding_Str { get; set; } = "ANSI";

        /// <summary>
        /// Gets the decimal places for floating point values.
        /// </summary>
        public int DecimalPlaces { get; private set; } = -1;

        private string? _FloatingPointFormat;

        /// <summary>
        /// Gets the floating point format based on the decimal places.
        /// </summary>
        public string FloatingPointFormat
        {
            get
            {
                if (string.IsNullOrEmpty(_FloatingPointFormat))
                {
                    if (this.DecimalPlaces < 0)
                    {
                        // A negative count of decimal places means general formatting; for
                        // example, 2 gives "F2". The result is cached after the first call.
                        _FloatingPointFormat = "G";
                    }
                    else
                    {
                        _FloatingPointFormat = "F" + this.DecimalPlaces.ToString();
                    }
                }

                return _FloatingPointFormat;
            }
        }

        /// <summary>
        /// Checks whether the file version matches the specified one.
        /// </summary>
        /// <param name="Major">Major version number.</param>
        /// <param name="Minor">Minor version number.</param>
        /// <returns><c>True</c> when the versions match, <c>false</c> otherwise.</returns>
        public bool IsVersion(byte Major, byte Minor)
        {
            if (this.Version == null)
            {
                return false;
            }

            return (this.Version.Major == Major) && (this.Version.Minor == Minor);
        }

        /// <summary>
        /// Checks whether this version is compatible with the specified one.
        /// </summary>
        /// <param name="Major">Major version number.</param>
        /// <param name="Minor">Minor version number.</param>
        /// <returns><c>True</c> when the versions match, <c>false</c> otherwise.</returns>
        public bool IsCompatibleVersion(byte Major, byte Minor)
        {
            if (this.Version == null)
            {
                return false;
            }

            // The major version must match exactly and the minor may be newer; for example, 1.3 is
            // compatible with a request for 1.1 but 2.0 is not.
            return (this.Version.Major == Major) && (this.Version.Minor >= Minor);
        }

        /// <summary>
        /// Returns the header string to be printed.
        /// </summary>
        /// <returns>Complete string to be printed.</returns>
        public string GetHeaderString()
        {
            if (ColumnNames == null)
            {
                return ToString();
            }
            else
            {
                return $"{ToString()}\r\n{string.Join(this.Separator.ToString(), this.ColumnNames)}";
            }
        }

        /// <summary>
        /// Writes the header string to be printed.
        /// </summary>
        /// <param name="writer">Writer to print to.</param>
        public void GetHeaderString(StreamWriter writer)
        {
            writer.WriteLine(ToString());
            if (this.ColumnNames != null)
            {
               writer.WriteLine(string.Join(Separator.ToString(), ColumnNames));
            }
        }

        /// <summary>
        /// Returns header meta data string.
        /// </summary>
        /// <returns>Meta data string.</returns>
        public override string ToString()
        {
            // The layout must match what ReadHeader parses: keys after '#', each followed by '='
            // and its value. A TimeFormat or separator holding '#' or '=' would not read back the
            // same.
            var sb = "::CSVInfo";
            sb += "#Version=" + Version.ToString(2);
            sb += $"#Separator={Separator}";
            sb += $"#TimeColumnIdx={TimeColumnIdx}";
            sb += $"#TimeFormatType={TimeFormatType}";
            sb += "#TimeFormat=" + TimeFormat;
            sb += $"#DecimalPlaces={DecimalPlaces}";
            sb += "#ENCODING=" + FileEncoding_Str;
            sb += $"#HeadLines={HeadLines}";
            sb += $"#ColumnLineIdx={ColumnLineIdx}";
            sb += $"#CycleTime={CycleTime}";

            return sb;
        }

        private void ReadHeader(StreamReader reader)
        {
            var linesRead = 0;
            var metaDataLine = reader.ReadLine();
            linesRead++;
            // A file without the ::CSVInfo line keeps the default property values. Its first line
            // is still used up here, and the caller skips HeadLines again, which stays at 0.
            if (metaDataLine.StartsWith("::CSVInfo"))
            {
                var csvHeader = metaDataLine.Split(new char[] { '#' });
                for (int i = 1; i < csvHeader.Length; i++)
                {
                    var splitProp = csvHeader[i].Split(new char[] { '=' });
                    // A value that contains '=' is cut at the first one, since only splitProp[1]
                    // is used.
                    switch (splitProp[0].ToUpper())
                    {
                        case "VERSION":
                            Version = new Version(splitProp[1]);
                            break;

                        case "SEPARATOR":
                            Separator = splitProp[1].ToCharArray().First();
                            break;

                        case "TIMECOLUMNIDX":
                            TimeColumnIdx = int.Parse(splitProp[1]);
                            break;

                        case "TIMEFORMATTYPE":
                            TimeFormatType = (CsvTimestampFormat)Enum.Parse(typeof(CsvTimestampFormat), splitProp[1]);
                            break;

                        case "TIMEFORMAT":
                            TimeFormat = splitProp[1];
                            break;

                        case "DECIMALPLACES":
                            DecimalPlaces = int.Parse(splitProp[1]);
                            break;

                        case "ENCODING":
                            FileEncoding_Str = splitProp[1];
                            FileEncoding = ParseEncoding(FileEncoding_Str);
                            break;

                        case "HEADLINES":
                            HeadLines = int.Parse(splitProp[1]);
                            break;

                        case "COLUMNLINEIDX":
                            ColumnLineIdx = int.Parse(splitProp[1]);
                            break;

                        case "CYCLETIME":
                            // Parsed as int, so cycle times above int.MaxValue fail here even
                            // though the property is long.
                            CycleTime = int.Parse(splitProp[1]);
                            break;

                        default:
                            break;
                    }
                }

                // Read column line
                if (ColumnLineIdx >= 0 && HeadLines > 1)
                {
                    var columnNamesHeader = reader.ReadLine();
                    linesRead++;
                    ColumnNames = columnNamesHeader.Split(Separator);
                }

                // Lines past HeadLines are left unread, so the reader is positioned at the first
                // sample.
                for (; linesRead < HeadLines; linesRead++)
                {
                    // Ignore remaining header lines
                    reader.ReadLine();
                }
            }
        }

        private Encoding ParseEncoding(string fileEncoding)
        {
            // Any other name, "ANSI" included, falls back to the platform default encoding; on
            // .NET 8 that is UTF-8.
            return fileEncoding switch
            {
                "UTF8" => Encoding.UTF8,
                "UTF16" => Encoding.Unicode,
                _ => Encoding.Default,
            };
        }

        private Encoding CheckFileEncoding(System.IO.Stream stream)
        {
            stream.Seek(0, SeekOrigin.Begin);
            using var reader = new StreamReader(stream, Encoding.Default, true, -1, true);

            if (reader.Peek() >= 0)
            {
                // StreamReader only detects the byte order mark on its first read, so one
                // character is read before CurrentEncoding is queried.
                reader.Read();
            }

            return reader.CurrentEncoding;
        }

        /// <summary>
        /// Dipose this instance.
        /// </summary>
        /// <param name="disposing"><c>True</c> is finalizing, <c>false</c> otherwise.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        /// <summary>
        /// Dipose this instance.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
