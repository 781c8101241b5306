using Xunit;
using static TF3520.Tests.Slave.SlaveProcesses;

namespace TF3520.Tests.Slave
{
    /// <summary>
    /// The storage slave program (044 on 022), started as the service starts it. Its jobs (record, list,
    /// replay, delete, cleanup through its cleanup program) are tested through the service (tests/Service).
    /// </summary>
    [Collection("InternalCommunication")]
    public class StorageSlaveTests
    {
        [Fact]
        public async Task SlaveOfAStorageWithoutSettingsEnds()
        {
            var master = await StartMaster();
            var server = master.CreateSlaveCommunication(Guid.NewGuid());
            Assert.True(await server.Connect());
            var slave = StartSlave(server);
            try
            {
                // no store can be made: the slave logs it and its process ends
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                await slave.WaitForExitAsync(cts.Token);
            }
            finally
            {
                await Stop(slave, server, master);
            }
        }
    }
}
