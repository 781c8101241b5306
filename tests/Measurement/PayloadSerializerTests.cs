using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Serializer;
using Xunit;

namespace TF3520.Tests.Measurement
{
    /// <summary>
    /// The payloads as the clients (051) send them: binary on the wire, JSON for the runtime configuration the
    /// rule engine hands to the engine.
    /// </summary>
    public class PayloadSerializerTests
    {
        [Fact]
        public void Pipeline_indication_survives_the_binary_round_trip()
        {
            var indication = new CreatePipelineIndication(new Pipeline
            {
                Type = (uint)TwinCAT.Measurement.Server.Common.PipelineType.MultiTask,
                CycleTime = 10_000_000,
                MaxContexts = 4,
            })
            {
                Name = "Rule_1",
                TaskId = 7,
                ObjectState = ObjectState.Op,
            };
            indication.Pipeline.Properties.Add(new Property { Name = "Alias", Value = "Päd" });

            var serializer = SerializerFactory.Create(SerializerType.Bin)!;
            byte[] data = serializer.SerializeBinary(indication);
            var back = serializer.Deserialize<CreatePipelineIndication>(data);

            Assert.Equal("Rule_1", back.Name);
            Assert.Equal(7u, back.TaskId);
            Assert.Equal(ObjectState.Op, back.ObjectState);
            Assert.Equal(10_000_000, back.Pipeline.CycleTime);
            Assert.Equal(4u, back.Pipeline.MaxContexts);
            Assert.Equal("Päd", Assert.Single(back.Pipeline.Properties).Value);
            // the same payload writes the same bytes again
            Assert.Equal(data, serializer.SerializeBinary(back));
        }

        [Fact]
        public void Runtime_configuration_written_as_the_rule_engine_does_reads_back_as_json()
        {
            var runtime = new Runtime
            {
                RtMemory = DataSize.FromMB(512).Bytes,
                OsMemory = DataSize.FromMB(128).Bytes,
                Name = "Engine_StorageProvider_00000000_UM",
                Flags = 0x300,
                Protocol = ProtocolTypes.Ams,
                Ams = new Ams { QueueSize = 64, BufferSize = 4096, Address = "", PortName = "" },
                Mqtt = null,
                Http = null,
                LicenseModel = 3,
            };
            runtime.Properties.Add(new Property { Name = "RntTcOsSysDir", Value = "/opt/ruleengine/Bin" });

            string json = new PayloadJsonSerializer().SerializeToString(runtime, null);
            var back = SerializerFactory.Create(SerializerType.Json)!.Deserialize<Runtime>(json, null);

            Assert.DoesNotContain("\"Mqtt\"", json);
            Assert.Equal(512L * 1024 * 1024, back.RtMemory);
            Assert.Equal(64u, back.Ams.QueueSize);
            Assert.Null(back.Mqtt);
            Assert.Equal(3u, back.LicenseModel);
            Assert.Equal("/opt/ruleengine/Bin", Assert.Single(back.Properties).Value);
        }
    }
}
