/*
 * Checks that constructing an Engine throws when no measurement core answers on the configured AMS
 * port, and that the exception message names TcMeasurementCore. The test runs in the
 * AdsRouterFixture collection, so the router is up, and it works in a temporary directory that it
 * deletes afterwards.
 */
using System;
using System.IO;
using TF3520.Tests.Ads;
using TwinCAT.Measurement.Engine;
using Xunit;

namespace TF3520.Tests.Measurement
{
    /// <summary>The engine facade (049) where no measurement core runs.</summary>
    [Collection(AdsRouterFixture.Collection)]
    public class EngineTests
    {
        public EngineTests(AdsRouterFixture fixture)
        {
        }

        [Fact]
        public void Engine_without_a_measurement_core_fails_with_a_hint_at_the_core()
        {
            var workDir = Directory.CreateTempSubdirectory("engine").FullName;
            var messages = 0;
            try
            {
                // no server is registered on this AMS port
                var config = new EngineConfig { WorkDir = workDir, ServerPort = 35299, MessageHandler = (_, _) => messages++ };

                // ThrowsAny accepts any exception type, derived types included, so the test pins
                // only the hint in the message and not the type.
                var ex = Assert.ThrowsAny<Exception>(() => new Engine(config));

                Assert.Contains("TcMeasurementCore", ex.Message);
            }
            finally
            {
                Directory.Delete(workDir, true);
            }
        }
    }
}
