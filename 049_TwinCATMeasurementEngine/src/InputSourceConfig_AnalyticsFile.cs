/*
 * Configures an input source that reads an analytics file. It adds a file path and a start and end
 * index to the title and cycle time that the base configuration keeps.
 */
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Helper;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Measurement.Engine
{
    public class InputSourceConfig_AnalyticsFile : InputSourceConfig_Base
    {
        public InputSourceConfig_AnalyticsFile(string title, long cycleTime, string filePath, long startIndex, long endIndex) : base(title, cycleTime)
        {
            FilePath = filePath;
            StartIndex = startIndex;
            EndIndex = endIndex;
        }
        public string FilePath { get; private set; }
        public long StartIndex { get; private set; }
        public long EndIndex { get; private set; }

        /// <summary>
        /// Only the file path and the index range are compared here. A config of any other derived
        /// type never matches.
        /// </summary>
        protected override bool _EqualTarget(InputSourceConfig_Base config)
        {
            return (config is InputSourceConfig_AnalyticsFile c &&
                FilePath == c.FilePath &&
                StartIndex == c.StartIndex && 
                EndIndex == c.EndIndex);
        }
    }
}
