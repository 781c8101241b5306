using System;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using Xunit;

namespace TF3520.Tests.Ads
{
    [Collection(AdsRouterFixture.Collection)]
    public class AdsSessionTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        public AdsSessionTests(AdsRouterFixture fixture)
        {
        }

        [Fact]
        public async Task Session_connects_through_the_router_and_reads_the_system_service_state()
        {
            using var session = new AdsSession(new AmsAddress(AmsNetId.Local, AmsPort.SystemService), SessionSettings.Default, this);

            var connection = (AdsConnection)session.Connect();
            var result = await connection.ReadStateAsync(CancellationToken.None).WaitAsync(Wait);

            Assert.True(session.IsConnected);
            Assert.Equal(AdsErrorCode.NoError, result.ErrorCode);
            Assert.Contains(result.State.AdsState, new[] { AdsState.Run, AdsState.Config });
            Assert.True(connection.IsActive);
        }

        [Fact]
        public async Task Session_to_an_unregistered_port_reports_the_routers_error_and_is_lost()
        {
            using var session = new AdsSession(new AmsAddress(AmsNetId.Local, 777), SessionSettings.Default, this);

            var connection = (AdsConnection)session.Connect();
            var result = await connection.ReadStateAsync(CancellationToken.None).WaitAsync(Wait);

            Assert.Equal(AdsErrorCode.TargetPortNotFound, result.ErrorCode);
            Assert.True(connection.IsLost);
            Assert.Equal(1, session.Statistics.CommunicationErrorsSinceLastSucceeded);
        }
    }
}
