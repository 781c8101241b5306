/*
 * Parses one CSV data line with the settings of a TcIoTCsvStreamHeader. The line is split at the
 * separator, and the field at TimeColumnIdx is removed and converted to both a FILETIME value and
 * a DateTime. The remaining fields are kept in order and exposed through Values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// Implementation of a class to represent a TcIoT CSV stream sample item.
    /// </summary>
    public class TcIoTCsvStreamSample
    {
        #region CTOR:

        internal TcIoTCsvStreamSample(string sampleData, TcIoTCsvStreamHeader header)
        {
            ParseSampleData(sampleData, header);
        }

        #endregion

        #region PROPERTIES:

        private string[] SampleItems { get; set; }
        public DateTime DTTimestamp { get; private set; }
        public long Timestamp { get; private set; }

        public IEnumerable<string> Values
        {
            get
            {
                for (int i = 0; i < SampleItems.Length; i++)
                {
                    yield return SampleItems[i];
                }
            }
        }
        #endregion

        #region METHODS:

        /// <summary>
        /// Splitting ignores quoting. For example, with separator ';' and TimeColumnIdx 0, the line
        /// "t;1.5;abc" leaves Values {"1.5","abc"}. A line with fewer fields than TimeColumnIdx+1
        /// keeps all its fields and a Timestamp of 0.
        /// </summary>
        private void ParseSampleData(string data, TcIoTCsvStreamHeader header)
        {
            List<string> sampleItems = new List<string>(data.Split(header.Separator));
            if (sampleItems.Count > header.TimeColumnIdx)
            {
                ParseTimestamp(sampleItems.ElementAt(header.TimeColumnIdx), header.TimeFormatType, header.TimeFormat);
                sampleItems.RemoveAt(header.TimeColumnIdx);
            }

            SampleItems = sampleItems.ToArray();
            sampleItems.Clear();
        }

        /// <summary>
        /// A field that fails to parse leaves Timestamp 0 and DTTimestamp at its default.
        /// TcIoTCsvStream's indexed reading skips such samples.
        /// </summary>
        private void ParseTimestamp(string strTimestamp, CsvTimestampFormat timeFormatType, string timeFormat)
        {
            switch (timeFormatType)
            {
                case CsvTimestampFormat.FileTime:
                    // TryParse accepts negative numbers, for which DateTime.FromFileTimeUtc throws
                    // ArgumentOutOfRangeException.
                    if (long.TryParse(strTimestamp, out long t))
                    {
                        Timestamp = t;
                        DTTimestamp = DateTime.FromFileTimeUtc(t);
                    }
                    break;
                case CsvTimestampFormat.DateTimeString:
                    // Parsing uses the current culture, so month or day names in TimeFormat must
                    // match it. ToFileTimeUtc then gives Timestamp the same FILETIME units as the
                    // FileTime case.
                    if (DateTime.TryParseExact(strTimestamp, timeFormat, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime tmpDt))
                    {
                        DTTimestamp = tmpDt;
                        Timestamp = tmpDt.ToFileTimeUtc();
                    }
                    break;
            }
        }
        #endregion
    }
}
