/*
 * Round-trips a CreatePipelineIndication through the binary serializer from SerializerFactory. It
 * checks the name, task id and object state, the nested pipeline's cycle time and max contexts,
 * and a property value with a non-ASCII character. The last check serializes the deserialized copy
 * again and compares bytes, so a field that is dropped or read back differently changes the
 * output.
 */
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Serializer;
using Xunit;

namespace TF3520.Tests.Measurement
{
    /// <summary>The payloads as the clients (051) send them: binary on the wire.</summary>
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

            // Create returns a nullable result. The ! claims that SerializerType.Bin yields a
            // serializer, and a null would throw at the next line.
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
    }
}
