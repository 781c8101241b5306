/*
 * Starts a MeasurementCore server on a fixed AMS port and drives the Engine against it through the
 * shared router. The first test creates a job pool and a pipeline, starts and runs the pipeline,
 * and checks states, port, status and real-time memory. It then checks that ShutDown leaves the
 * core with no sessions, runtimes or objects. The second test checks the cycle time of a pipeline
 * created without one. Each test has its own port (35201, 35202) and its own temporary work
 * directory.
 */
using System;
using System.IO;
using TcMeasurementCore;
using TF3520.Tests.Ads;
using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Server.Client;
using Xunit;

namespace TF3520.Tests.Measurement
{
    /// <summary>The clients (051) and the engine (049) against the stand-in of the measurement core, through the router.</summary>
    [Collection(AdsRouterFixture.Collection)]
    public class MeasurementCoreTests
    {
        public MeasurementCoreTests(AdsRouterFixture fixture)
        {
        }

        /// <summary>
        /// The port in the AMS address must equal the ServerPort later given to EngineConfig. Start
        /// has to run before the Engine is constructed, because the constructor already needs a
        /// core on that port and fails otherwise.
        /// </summary>
        private static MeasurementCore StartCore(ushort port, string workDir)
        {
            var core = new MeasurementCore(new Server
            {
                Name = "Engine_StorageProvider_00000000_UM",
                WorkDir = workDir,
                BaseTime = 1000,
                Ams = new Ams { Address = $"127.0.0.1.1.1:{port}" },
            });
            core.Start();
            return core;
        }

        [Fact]
        public void Engine_runs_a_pipeline_at_the_core_and_removes_everything_on_shut_down()
        {
            var workDir = Directory.CreateTempSubdirectory("core").FullName;
            try
            {
                using var core = StartCore(35201, workDir);
                // the runtime configuration as the rule engine hands it over
                var runtime = new Runtime { RtMemory = DataSize.FromMB(64).Bytes, OsMemory = DataSize.FromMB(128).Bytes, Flags = 0x300 };
                string runtimeJson = new TwinCAT.Measurement.Server.Client.Serializer.PayloadJsonSerializer().SerializeToString(runtime, null);
                var engine = new Engine(new EngineConfig { WorkDir = workDir, ServerPort = 35201, RuntimeConfigJson = runtimeJson });

                var pool = engine.CreateJobPool(new JobPoolConfig("MainJobPool", 2));
                var pipeline = engine.CreatePipeline(new PipelineConfig("Rule_1"));
                Assert.True(pipeline.Start());
                Assert.True(pipeline.Run());

                Assert.Equal(TwinCAT.Measurement.Engine.ObjectState.Op, pool.State);
                Assert.Equal(TwinCAT.Measurement.Engine.ObjectState.Op, pipeline.State);
                Assert.NotEqual(0, pipeline.Port);
                // the status comes as a notification of the pipeline's port
                for (int i = 0; i < 50 && pipeline.PipelineStatus != PipelineStatus.Started; i++) System.Threading.Thread.Sleep(100);
                Assert.Equal(PipelineStatus.Started, pipeline.PipelineStatus);
                // The engine reports the RtMemory passed in the runtime JSON: 64L << 20 is
                // 67,108,864 bytes, the value that DataSize.FromMB(64) produced above.
                Assert.Equal(64L << 20, engine.AvailableMemory().RT.Bytes);
                // One engine makes one session and one runtime at the core. The objects include at
                // least the job pool and the pipeline, so only a lower bound of 2 is checked.
                Assert.Equal((1, 1), (core.Count.Sessions, core.Count.Runtimes));
                Assert.True(core.Count.Objects >= 2);

                engine.ShutDown();

                // Count compares as a tuple of sessions, runtimes and objects, so all three must
                // be back at zero after ShutDown.
                Assert.Equal((0, 0, 0), core.Count);
            }
            finally
            {
                Directory.Delete(workDir, true);
            }
        }

        [Fact]
        public void Pipeline_with_no_cycle_time_in_its_config_runs_at_the_default_cycle_time()
        {
            var workDir = Directory.CreateTempSubdirectory("core").FullName;
            try
            {
                using var core = StartCore(35202, workDir);
                var engine = new Engine(new EngineConfig { WorkDir = workDir, ServerPort = 35202 });

                var pipeline = engine.CreatePipeline(new PipelineConfig("Rule_2"));

                // a cycle time of 0 in the config stands for the pipeline's default of 10 ms
                Assert.Equal(10_000_000, pipeline.CycleTime);
                engine.ShutDown();
            }
            finally
            {
                Directory.Delete(workDir, true);
            }
        }
    }
}
