/*
 * Checks that LoggerConfig_AnalyticsFile has value equality: configs built from the same arguments
 * are equal with the same FilePath and unequal with a different one.
 */
using TwinCAT.Measurement.Engine;
using Xunit;

namespace TF3520.Tests.Measurement
{
    /// <summary>The logger configurations of the engine (049).</summary>
    public class LoggerConfigTests
    {
        [Fact]
        public void Analytics_file_logger_configs_compare_by_their_settings()
        {
            LoggerConfig_AnalyticsFile Make(string path) => new("Log", 1, 0, 1000, 0, null, null) { FilePath = path };

            Assert.True(Make("a.tas").Equals(Make("a.tas")));
            Assert.False(Make("a.tas").Equals(Make("b.tas")));
        }
    }
}
