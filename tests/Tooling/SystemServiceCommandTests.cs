using System;
using System.Linq;
using TF3520.Tests.Ads;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.Management;
using TwinCAT.PlugInFramework;
using TwinCAT.SystemService;
using TwinCAT.SystemService.Commands;
using Xunit;
using PingStrategy = TwinCAT.PingStrategy;

namespace TF3520.Tests.Tooling
{
    /// <summary>
    /// The system service commands (052) through the plug-in's own SystemServiceClass against the
    /// router (010) with the system service (029).
    /// </summary>
    [Collection(AdsRouterFixture.Collection)]
    public class SystemServiceCommandTests
    {
        private readonly SystemServiceContext _context;

        public SystemServiceCommandTests(AdsRouterFixture fixture)
        {
            _context = new SystemServiceContext(SingletonPlugIn<SystemServiceClass>.GetInstanceOrThrow());
        }

        [Fact]
        public void Added_route_is_read_back_in_the_route_list_and_removed_only_once()
        {
            var netId = AmsNetId.Parse("5.6.7.8.1.1");
            var route = new RegisteredRoute("ToolingTestRoute", netId, AdsSecureSettings.None, string.Empty, "192.0.2.10",
                RouteProtocolType.TcpIp, string.Empty, AmsNetId.Local);

            using (var add = new AddRouteCommand(route, AdsSecureSettings.None, Credentials.Empty, AmsNetId.Local, Credentials.Empty,
                RouteChangeMode.Single, RoutePersistanceType.Temporary, _context))
            {
                add.Execute(new NullProgress());
                add.ThrowOnError();
            }
            var added = _context.SystemService.ActualRoutes.Single(r => r.NetId == netId);
            Assert.Equal("ToolingTestRoute", added.Name);
            Assert.Equal("192.0.2.10", ((IRouteAddressed)added).Address);
            Assert.True(_context.SystemService.IsReachable(netId));

            using (var remove = new RemoveRouteCommand(route, RouteChangeMode.Single, _context))
            {
                remove.Execute(new NullProgress());
                remove.ThrowOnError();
            }
            Assert.DoesNotContain(_context.SystemService.ActualRoutes, r => r.NetId == netId);

            using var removeAgain = new RemoveRouteCommand(route, RouteChangeMode.Single, _context);
            removeAgain.Execute(new NullProgress());
            Assert.Equal(CommandResult.Failed, removeAgain.ProcessingResult);
            Assert.Equal(AdsErrorCode.DeviceNotFound, Assert.IsAssignableFrom<AdsErrorException>(removeAgain.Exception).ErrorCode);
        }

        [Fact]
        public void Ads_ping_by_NetId_reaches_the_system_service()
        {
            using var ping = new PingCommand(AmsNetId.Local, AmsNetId.Local, PingStrategy.ADS, _context);

            ping.Execute(new NullProgress());

            Assert.Equal(CommandResult.Succeeded, ping.ProcessingResult);
            Assert.True(ping.Result.Succeeded);
            Assert.True(ping.Result.Latency < TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void Ping_of_an_unknown_NetId_ends_in_the_commands_error()
        {
            var unknown = AmsNetId.Parse("9.9.9.9.1.1");
            using var ping = new PingCommand(AmsNetId.Local, new RouteTarget("Unknown", unknown, AmsNetId.Local), PingStrategy.ADS, _context);

            ping.Execute(new NullProgress());

            Assert.Equal(CommandResult.Failed, ping.ProcessingResult);
            Assert.IsType<TargetNotRegisteredException>(ping.Exception);
            Assert.Throws<TargetNotFoundException>(() => new PingCommand(AmsNetId.Local, unknown, PingStrategy.ADS, _context));
        }

        [Fact]
        public void Device_state_of_the_target_is_read()
        {
            using var getState = new AdsGetStateCommand(new AmsAddress(AmsNetId.Local, AmsPort.SystemService), 5000, false, _context);

            getState.Execute(new NullProgress());
            getState.ThrowOnError();

            Assert.Contains(getState.ResultState, new[] { AdsState.Run, AdsState.Config });
            Assert.Equal(getState.ResultState, _context.SystemService.GetCurrentTargetState(AmsNetId.Local));
        }
    }
}
