using System;
using System.Threading;
using System.Threading.Tasks;
using TF3520.Tests.Mqtt;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.Settings;
using Xunit;

namespace TF3520.Tests.Core
{
    /// <summary>
    /// 024's internal communication with the 037 transport that CommunicationRegistry loads from
    /// out/Service/InternalCommunications: the master starts the distributor program (040) on the port of
    /// ConnectionParameters.xml in the test data folder. One class: the tests share that file.
    /// </summary>
    public class InternalCommunicationTests
    {
        static async Task<InternalCommunication_Master> StartMaster()
        {
            Assert.True(new ASPConnParamSettings { Internal_Port = MqttBroker.FreePort() }.Save());
            var master = InternalCommunication_Master.GetCommunication(Enums.CommunicationType.InternalMQTTBroker);
            Assert.NotNull(master);
            Assert.Equal(Enums.CommunicationType.InternalMQTTBroker, master.communicationType);
            master.InitInternalCommunication();
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                await master.WaitTillOnline(cts.Token);
            return master;
        }

        static async Task Stop(InternalCommunication_Master master)
        {
            await master.Disconnect();
            // Disconnect stops the distributor program
            Assert.False(master.CommunicationInitialized);
            master.Dispose();
        }

        [Fact]
        public async Task MasterStartsTheDistributorComesOnlineAndConnects()
        {
            var master = await StartMaster();
            try
            {
                Assert.True(master.CommunicationInitialized);
                Assert.True(await master.Connect());
                Assert.True(master.Connected);
                Assert.Contains("127.0.0.1", master.CommunicationSettings);
            }
            finally
            {
                await Stop(master);
            }
        }
    }
}
