/*
 * Holds the metadata of a TwinCAT-IoT CSV file and converts it to and from the single
 * "::CSVInfo#Key=Value#..." line at the top of such a file. The parameter constructor builds it
 * for writing, and GetHeaderString emits that line plus an optional column-name line. The stream
 * constructor detects the byte-order mark and parses the first line back with ReadHeader, then
 * reads the column line and skips any further head lines. Separator, TimeColumnIdx,
 * TimeFormatType, TimeFormat and FileEncoding drive how sample lines are formatted and parsed, and
 * FloatingPointFormat is derived from DecimalPlaces.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// TcIoT CSV data header entry
    /// </summary>
    public class TcIoTCsvStreamHeader : IDisposable
    {
        #region FIELDS:

        private bool disposedValue = false;
        private string _FloatingPointFormat;

        #endregion
        #region PROPERTIES:

        public CsvTimestampFormat TimeFormatType { get; private set; } = CsvTimestampFormat.DateTimeString;

        /// <summary>
        /// Kept when no ENCODING key is read or when its value is neither "UTF8" nor "UTF16".
        /// </summary>
        public Encoding FileEncoding { get; private set; } = Encoding.Default;

        /// <summary>
        /// Kept verbatim so ToString writes back the name it was given, such as "ANSI", even though
        /// that maps to Encoding.Default.
        /// </summary>
        private string FileEncoding_Str { get; set; } = "ANSI";

        /// <summary>
        /// -1 selects the general "G" number format in FloatingPointFormat; 0 or more selects a
        /// fixed number of decimals.
        /// </summary>
        public int DecimalPlaces { get; private set; } = -1;

        #endregion

        #region CTOR:

        /// <summary>
        /// Without columns the header is one line with ColumnLineIdx -1 and HeadLines 1; with
        /// columns such as {"a","b"}, ColumnLineIdx becomes 1 and HeadLines 2, so the "a;b" line
        /// follows the info line.
        /// </summary>
        public TcIoTCsvStreamHeader(long cycleTime, char separator, int timeColIdx = 0, CsvTimestampFormat timeFormatType = CsvTimestampFormat.DateTimeString, string timeFormat = "dd.MM.yyyy HH:mm:ss.fff z", int decimalPlaces = -1, string fileEncoding = "ANSI", string[] columns = null)
        {
            Version = new Version(1, 1);
            CycleTime = cycleTime;
            Separator = separator;
            ColumnLineIdx = -1;
            TimeColumnIdx = timeColIdx;
            TimeFormatType = timeFormatType;
            TimeFormat = timeFormat;
            FileEncoding_Str = fileEncoding;
            FileEncoding = ParseEncoding(fileEncoding);
            DecimalPlaces = decimalPlaces;
            HeadLines = 1;
            ColumnNames = columns;
            if (ColumnNames != null)
            {
                ColumnLineIdx = 1;
                HeadLines = 2;
            }
        }

        /// <summary>
        /// Properties whose keys are missing, or every property if the first line does not start
        /// with "::CSVInfo", keep their defaults: Version null, Separator '\0', HeadLines 0. The
        /// reader buffers ahead, so the stream position afterwards is not the first data line, and
        /// callers must seek themselves.
        /// </summary>
        public TcIoTCsvStreamHeader(System.IO.Stream stream)
        {
            Encoding encoding = CheckFileEncoding(stream);
            stream.Seek(0, SeekOrigin.Begin);
            using (var reader = new StreamReader(stream, encoding, false, -1, true))
            {
                ReadHeader(reader);
            }
        }
        #endregion

        #region PROPERTIES:

        /// <summary>
        /// Version for this file
        /// </summary>
        /// <value></value>
        public Version Version { get; private set; }

        /// <summary>
        ///Column separator
        /// </summary>
        /// <value></value>
        public char Separator { get; private set; }

        /// <summary>
        /// optional: cycle time of the IoT device
        /// </summary>
        /// <value></value>
        public long CycleTime { get; private set; }

        /// <summary>
        /// number of head line fields
        /// </summary>
        /// <value></value>
        public int HeadLines { get; private set; }

        /// <summary>
        /// index of line with column information
        /// </summary>
        /// <value></value>
        public int ColumnLineIdx { get; private set; }

        /// <summary>
        /// Names of the columns
        /// </summary>
        /// <value></value>
        public string[] ColumnNames { get; private set; }

        /// <summary>
        /// Zero based index position of the timestamp column.
        /// </summary>
        public int TimeColumnIdx { get; private set; }

        /// <summary>
        /// Format string used to format timestamp or DateTimeString time columns.
        /// </summary>
        public string TimeFormat { get; private set; }

        /// <summary>
        /// Computed on first access and cached; DecimalPlaces only changes inside the constructors,
        /// so the cache matches it. Example: DecimalPlaces 3 gives "F3", and -1 gives "G".
        /// </summary>
        public string FloatingPointFormat 
        { 
            get
            { 
                if(String.IsNullOrEmpty(_FloatingPointFormat))
                {
                    if(DecimalPlaces < 0)
                        _FloatingPointFormat = "G"; //DefaultFormat
                    else
                        _FloatingPointFormat = $"F{DecimalPlaces}";
                }
                return _FloatingPointFormat;
            }
        }
        #endregion

        #region METHODS:

        public bool IsVersion(byte Major, byte Minor)
        {
            if (Version == null)
                return false;
            return Version.Major == Major && Version.Minor == Minor;
        }

        /// <summary>
        /// Same major version and at least the given minor: a 1.1 file passes (1,0) and (1,1) but
        /// fails (1,2) and (2,0).
        /// </summary>
        public bool IsCompatibleVersion(byte Major, byte Minor)
        {
            if (Version == null)
                return false;
            return Version.Major == Major && Version.Minor >= Minor;
        }

        public bool IsDcTime()
        {
            return false;
        }

        /// <summary>
        /// Joins the two lines with a fixed "\r\n", while the StreamWriter overload uses the
        /// writer's own line ending.
        /// </summary>
        public string GetHeaderString()
        {
            if (ColumnNames != null)
                return $"{ToString()}\r\n{string.Join(Separator.ToString(), ColumnNames)}";
            return ToString();
        }

        public void GetHeaderString(StreamWriter writer)
        {
            writer.WriteLine(ToString());
            if (ColumnNames != null)
               writer.WriteLine(string.Join(Separator.ToString(), ColumnNames));
        }

        #endregion

        #region Private methods
        /// <summary>
        /// ReadHeader splits this line at '#' and then '=', so a value such as TimeFormat must
        /// contain neither character to be read back whole; Version.ToString(2) writes only major
        /// and minor, for example "1.1".
        /// </summary>
        public override string ToString() =>
            "::CSVInfo" +
            $"#Version={Version.ToString(2)}" +
            $"#Separator={Separator}" +
            $"#TimeColumnIdx={TimeColumnIdx}" +
            $"#TimeFormatType={TimeFormatType}" +
            $"#TimeFormat={TimeFormat}" +
            $"#DecimalPlaces={DecimalPlaces}" +
            $"#ENCODING={FileEncoding_Str}" +
            $"#HeadLines={HeadLines}" +
            $"#ColumnLineIdx={ColumnLineIdx}" +
            $"#CycleTime={CycleTime}";

        /// <summary>
        /// Keys are matched case-insensitively and unknown keys are ignored; on an empty stream
        /// ReadLine returns null and StartsWith throws.
        /// </summary>
        private void ReadHeader(StreamReader reader)
        {
            int headLineCount = 0;
            string line = reader.ReadLine();
            headLineCount++;
            if (line.StartsWith("::CSVInfo"))
            {
                var infos = line.Split('#');
                // Starts at 1 because infos[0] is the "::CSVInfo" marker itself.
                for (int i = 1; i < infos.Length; i++)
                {
                    var info = infos[i].Split('=');
                    switch (info[0].ToUpper())
                    {
                        case "VERSION":
                            Version = new Version(info[1]);
                            break;
                        case "SEPARATOR":
                            // Only the first character of the value is used, so a value "ab" gives
                            // separator 'a'.
                            Separator = info[1].ToCharArray().First();
                            break;
                        case "TIMECOLUMNIDX":
                            TimeColumnIdx = int.Parse(info[1]);
                            break;
                        case "TIMEFORMATTYPE":
                            TimeFormatType = (CsvTimestampFormat)Enum.Parse(typeof(CsvTimestampFormat), info[1]);
                            break;
                        case "TIMEFORMAT":
                            TimeFormat = info[1];
                            break;
                        case "DECIMALPLACES":
                            DecimalPlaces = int.Parse(info[1]);
                            break;
                        case "ENCODING":
                            FileEncoding_Str = info[1]; 
                            FileEncoding = ParseEncoding(FileEncoding_Str);
                            break;
                        case "HEADLINES":
                            HeadLines = int.Parse(info[1]);
                            break;
                        case "COLUMNLINEIDX":
                            ColumnLineIdx = int.Parse(info[1]);
                            break;
                        case "CYCLETIME":
                            // Parsed as int, so only cycle times within the int range can be read
                            // back, although the property is long.
                            CycleTime = int.Parse(info[1]);
                            break;
                        default:
                            break;
                    }
                }

                // The column line is taken as the line directly after the info line; the value of
                // ColumnLineIdx only gates this step and is not used as a line position.
                if (ColumnLineIdx >= 0 && HeadLines > 1)
                {
                    string columnNames = reader.ReadLine();
                    headLineCount++;
                    ColumnNames = columnNames.Split(Separator);
                }

                // Consumes any remaining declared head lines, so HeadLines 3 with a column line
                // reads one more line here.
                while (headLineCount < HeadLines)
                {
                    reader.ReadLine();
                    headLineCount++;
                }
            }
        }

        /// <summary>
        /// The match is exact and case-sensitive: "UTF16" gives Encoding.Unicode (UTF-16 little
        /// endian), while "utf8" or "ANSI" fall back to Encoding.Default.
        /// </summary>
        private Encoding ParseEncoding(string fileEncoding)
        {
            switch(fileEncoding)
            {
                case "UTF8":
                    return Encoding.UTF8;
                case "UTF16":
                    return Encoding.Unicode;
                default:
                    return Encoding.Default;
            }
        }

        /// <summary>
        /// Reading one character makes the StreamReader fill its buffer and check for a byte-order
        /// mark, so CurrentEncoding then reports a UTF-8, UTF-16 or UTF-32 mark if present, or else
        /// stays Encoding.Default; leaveOpen keeps the caller's stream usable.
        /// </summary>
        private Encoding CheckFileEncoding(System.IO.Stream stream)
        {
            Encoding enc = null;
            stream.Seek(0, SeekOrigin.Begin);
            using (var tmpReader = new StreamReader(stream, Encoding.Default, true, -1, true))
            {
                if (tmpReader.Peek() >= 0)
                    tmpReader.Read();
                enc = tmpReader.CurrentEncoding;
            }
            return enc;
        }
        #endregion

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
