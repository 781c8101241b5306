/*
 * Turns one CSV text line into a sample by splitting it on the header's separator, parsing the
 * time column into both a DateTime and a long file-time value, and keeping the other fields in
 * order as string values. Separator, time column index, format type and format string all come
 * from the header, so a sample is only meaningful with the header it was built from.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// Stream sample for csv files.
    /// </summary>
    public class TcIoTCsvStreamSample
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTCsvStreamSample"/> class.
        /// </summary>
        /// <param name="sampleData">data of the stream sample.</param>
        /// <param name="header">Format header of the sample data.</param>
        internal TcIoTCsvStreamSample(string sampleData, TcIoTCsvStreamHeader header)
        {
            ParseSampleData(sampleData, header);
        }

        private string[] SampleItems { get; set; }

        /// <summary>
        /// Gets the timestamp of the sample.
        /// </summary>
        public DateTime DTTimestamp { get; private set; }

        /// <summary>
        /// Gets the timestamp of the sample.
        /// </summary>
        public long Timestamp { get; private set; }

        /// <summary>
        /// Gets the values as collection.
        /// </summary>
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

        private void ParseSampleData(string data, TcIoTCsvStreamHeader header)
        {
            // The fields go into a list so the time column can be removed by index; with separator
            // ',' and TimeColumnIdx 0, the line "T,1.5,2" leaves Values "1.5" and "2".
            var splitSampleData = new List<string>(data.Split(header.Separator));
            // If the line has too few fields, no timestamp is parsed and every field stays in the
            // values; Timestamp then remains 0.
            if (splitSampleData.Count > header.TimeColumnIdx)
            {
                ParseTimestamp(splitSampleData.ElementAt(header.TimeColumnIdx), header.TimeFormatType, header.TimeFormat);
                splitSampleData.RemoveAt(header.TimeColumnIdx);
            }

            SampleItems = splitSampleData.ToArray();
            splitSampleData.Clear();
        }

        private void ParseTimestamp(string strTimestamp, CsvTimestampFormat timeFormatType, string timeFormat)
        {
            switch (timeFormatType)
            {
                case CsvTimestampFormat.FileTimeUtc:
                    {
                        // A value that fails to parse leaves Timestamp at 0, and TcIoTCsvStream's
                        // indexed read drops samples whose Timestamp is not positive.
                        if (long.TryParse(strTimestamp, out long tsVal))
                        {
                            Timestamp = tsVal;
                            this.DTTimestamp = DateTime.FromFileTimeUtc(tsVal);
                        }

                        break;
                    }

                case CsvTimestampFormat.DateTimeString:
                    {
                        // The exact format is matched against the current culture, so
                        // culture-dependent parts of TimeFormat follow the machine's settings.
                        if (DateTime.TryParseExact(strTimestamp, timeFormat, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out DateTime resultDT))
                        {
                            this.DTTimestamp = resultDT;
                            Timestamp = resultDT.ToFileTimeUtc();
                        }

                        break;
                    }

                // Any other format type also leaves Timestamp at 0.
                default:
                    break;
            }
        }
    }
}
