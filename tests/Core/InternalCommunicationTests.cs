/*
 * Tests the internal communication between the master and the per-storage slave channels, end to
 * end. StartMaster saves the connection parameters with a free port, gets the master for the
 * internal broker type, initializes it and waits until it is online; Stop disconnects and disposes
 * it. Each exchange test builds a server channel on the master and a client channel for the same
 * storage Guid, then connects both. It sends a start-record command one way and a recordings
 * answer the other way. Each finally block releases the channels and stops the master last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TF3520.Tests.Mqtt;
using TwinCAT.Analytics.StorageProvider.InternalComm;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Settings;
using Xunit;

namespace TF3520.Tests.Core
{
    /// <summary>
    /// 024's internal communication with the 037 transport that CommunicationRegistry loads from
    /// out/Service/InternalCommunications: the master starts the distributor program (040) on the port of
    /// ConnectionParameters.xml in the test data folder. One class: the tests share that file.
    /// </summary>
    [Collection("InternalCommunication")]
    public class InternalCommunicationTests
    {
        static async Task<InternalCommunication_Master> StartMaster()
        {
            // The parameters are saved before the master is obtained, because the master takes its
            // port from this file.
            Assert.True(new ASPConnParamSettings { Internal_Port = MqttBroker.FreePort() }.Save());
            var master = InternalCommunication_Master.GetCommunication(Enums.CommunicationType.InternalMQTTBroker);
            Assert.NotNull(master);
            Assert.Equal(Enums.CommunicationType.InternalMQTTBroker, master.communicationType);
            // the master the scan built registered itself: the next one comes from the registry
            Assert.True(CommunicationRegistry.IsRegistered<InternalCommunication_Master>(Enums.CommunicationType.InternalMQTTBroker));
            master.InitInternalCommunication();
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                await master.WaitTillOnline(cts.Token);
            return master;
        }

        static async Task Stop(InternalCommunication_Master master)
        {
            await master.Disconnect();
            // The state is read before Dispose, so the assertion reflects Disconnect alone.
            bool distributorRunning = master.CommunicationInitialized;
            master.Dispose();
            // Disconnect stops the distributor program
            Assert.False(distributorRunning);
        }

        [Fact]
        public async Task MasterStartsTheDistributorComesOnlineAndConnects()
        {
            // no transport for an unknown type
            Assert.Null(InternalCommunication_Master.GetCommunication(Enums.CommunicationType.None));
            var master = await StartMaster();
            try
            {
                Assert.True(master.CommunicationInitialized);
                Assert.True(await master.Connect());
                Assert.True(master.Connected);
                // The settings string that is handed to slaves is expected to contain the loopback
                // address.
                Assert.Contains("127.0.0.1", master.CommunicationSettings);
            }
            finally
            {
                await Stop(master);
            }
        }

        [Fact]
        public async Task SlaveServerAndSlaveClientExchangeACommandAndItsAnswer()
        {
            var master = await StartMaster();
            Guid storageGuid = Guid.NewGuid();
            // the service's side of one storage, and the slave's side as the slave process builds it from its arguments
            SlaveComm_Server server = master.CreateSlaveCommunication(storageGuid);
            // Uses the same storage Guid as the server. InitializeCommunication below gives the
            // client the master's settings string before it connects.
            SlaveComm_Client client = SlaveComm_Client.GetCommunication(storageGuid, ProviderSetting.DebugLogmodes.None, Enums.CommunicationType.InternalMQTTBroker);
            try
            {
                Assert.NotNull(client);
                client.InitializeCommunication(master.CommunicationSettings);
                Assert.True(await server.Connect());
                Assert.True(await client.Connect());

                // Both sources are hooked up before the send, so an event that fires quickly is
                // not missed; awaiting code runs off the event's thread.
                var command = new TaskCompletionSource<RecordingCmdEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                client.RecordStreamCmdReceived += (s, e) => command.TrySetResult(e);
                var answer = new TaskCompletionSource<ActiveRecordingsEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Only a non-empty list completes the answer; any recordings update with an empty
                // list is skipped.
                server.ReceivedactiveRecordings += (s, e) => { if (e.RecordList.Count > 0) answer.TrySetResult(e); };

                Guid recordDataGuid = Guid.NewGuid();
                // The second argument is the settings string for the slave; the test expects it
                // back unchanged as CommSettings.
                server.SendStartRecordData(new TcIoTAlySPRecordData_Cmd { Topic = "Machine/Stream1", Alias = "Stream1" }, "broker settings", recordDataGuid);
                RecordingCmdEventArgs received = await command.Task.WaitAsync(TimeSpan.FromSeconds(20));
                Assert.Equal(recordDataGuid, received.RecordDataGuid);
                Assert.Equal("Machine/Stream1", received.Cmd.Topic);
                Assert.Equal("broker settings", received.CommSettings);

                var record = new TcIoTAlySPRecordData_Desc.Record { RecordDataGuid = recordDataGuid, RecordName = "Record1", Cmd = received.Cmd };
                // The expected return value is 0, and the update type should arrive unchanged on
                // the server side.
                Assert.Equal(0, client.SendRecordDataDescription(new List<TcIoTAlySPRecordData_Desc.Record> { record }, Enums.RecordDataUpdateType.Changed_addedOrRemoved));
                ActiveRecordingsEventArgs recordings = await answer.Task.WaitAsync(TimeSpan.FromSeconds(20));
                Assert.Equal(Enums.RecordDataUpdateType.Changed_addedOrRemoved, recordings.UpdateType);
                Assert.Equal(recordDataGuid, recordings.RecordList.Single().RecordDataGuid);
                Assert.Equal("Record1", recordings.RecordList.Single().RecordName);
            }
            finally
            {
                // This null check keeps the cleanup from raising a NullReferenceException that
                // would replace the assertion failure for a missing client.
                if (client != null)
                {
                    await client.Disconnect();
                    client.Dispose();
                }
                await server.Disconnect();
                server.Dispose();
                await Stop(master);
            }
        }

        [Fact]
        public async Task SlaveClientConnectedAgainAfterDisconnectStillReceivesCommands()
        {
            var master = await StartMaster();
            Guid storageGuid = Guid.NewGuid();
            SlaveComm_Server server = master.CreateSlaveCommunication(storageGuid);
            SlaveComm_Client client = SlaveComm_Client.GetCommunication(storageGuid, ProviderSetting.DebugLogmodes.None, Enums.CommunicationType.InternalMQTTBroker);
            try
            {
                client.InitializeCommunication(master.CommunicationSettings);
                Assert.True(await server.Connect());
                Assert.True(await client.Connect());
                await client.Disconnect();
                // The handler is attached only after this second Connect, so a command that
                // arrives shows the client receives again after reconnecting.
                Assert.True(await client.Connect());

                var command = new TaskCompletionSource<RecordingCmdEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                client.RecordStreamCmdReceived += (s, e) => command.TrySetResult(e);
                Guid recordDataGuid = Guid.NewGuid();
                server.SendStartRecordData(new TcIoTAlySPRecordData_Cmd { Topic = "Machine/Stream1", Alias = "Stream1" }, "broker settings", recordDataGuid);
                Assert.Equal(recordDataGuid, (await command.Task.WaitAsync(TimeSpan.FromSeconds(20))).RecordDataGuid);
            }
            finally
            {
                await client.Disconnect();
                client.Dispose();
                await server.Disconnect();
                server.Dispose();
                await Stop(master);
            }
        }
    }
}
