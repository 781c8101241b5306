/*
 * Runs route, ping, device-state and I/O-device commands through a SystemServiceContext against
 * the shared test router, and judges each by ThrowOnError, ProcessingResult or the stored
 * Exception. Failures are expected in two places: inside Execute, where the command ends Failed,
 * and in a constructor, where it throws. The I/O test starts its own IOServer with two devices and
 * reads them over the R0_IO port. The last test checks version selection on a VersionManager whose
 * version table is set by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdsRouterHost;
using TF3520.Tests.Ads;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.IOService;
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
            // The fixture is not used here; taking it only places the class under the collection's
            // router.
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
            // ActualRoutes is read after the command finishes, so the route must already be live
            // in the system service.
            var added = _context.SystemService.ActualRoutes.Single(r => r.NetId == netId);
            Assert.Equal("ToolingTestRoute", added.Name);
            Assert.Equal("192.0.2.10", ((IRouteAddressed)added).Address);
            // With no device at the address, IsReachable here reflects the registered route.
            Assert.True(_context.SystemService.IsReachable(netId));

            using (var remove = new RemoveRouteCommand(route, RouteChangeMode.Single, _context))
            {
                remove.Execute(new NullProgress());
                remove.ThrowOnError();
            }
            Assert.DoesNotContain(_context.SystemService.ActualRoutes, r => r.NetId == netId);

            // A second removal fails inside Execute with DeviceNotFound instead of succeeding
            // silently.
            using var removeAgain = new RemoveRouteCommand(route, RouteChangeMode.Single, _context);
            removeAgain.Execute(new NullProgress());
            Assert.Equal(CommandResult.Failed, removeAgain.ProcessingResult);
            Assert.Equal(AdsErrorCode.DeviceNotFound, Assert.IsAssignableFrom<AdsErrorException>(removeAgain.Exception).ErrorCode);
        }

        [Fact]
        public void Ads_ping_by_NetId_reaches_the_system_service()
        {
            // An ADS ping from the local NetId to itself, where the system service answers.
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
            // A RouteTarget naming an unregistered NetId passes construction and fails only when
            // executed, with TargetNotRegisteredException.
            using var ping = new PingCommand(AmsNetId.Local, new RouteTarget("Unknown", unknown, AmsNetId.Local), PingStrategy.ADS, _context);

            ping.Execute(new NullProgress());

            Assert.Equal(CommandResult.Failed, ping.ProcessingResult);
            Assert.IsType<TargetNotRegisteredException>(ping.Exception);
            // Given the bare NetId instead, the constructor itself throws TargetNotFoundException.
            Assert.Throws<TargetNotFoundException>(() => new PingCommand(AmsNetId.Local, unknown, PingStrategy.ADS, _context));
        }

        [Fact]
        public void Device_state_of_the_target_is_read()
        {
            // Reads the state of the system service port with a 5000 timeout.
            using var getState = new AdsGetStateCommand(new AmsAddress(AmsNetId.Local, AmsPort.SystemService), 5000, false, _context);

            getState.Execute(new NullProgress());
            getState.ThrowOnError();

            // Either Run or Config is accepted, but the command's result must match the system
            // service's own view of the state.
            Assert.Contains(getState.ResultState, new[] { AdsState.Run, AdsState.Config });
            Assert.Equal(getState.ResultState, _context.SystemService.GetCurrentTargetState(AmsNetId.Local));
        }

        [Fact]
        public void Io_devices_are_read_with_their_boxes_all_or_one_by_id_on_the_io_port_only()
        {
            // Two devices; only the first has a box, at fieldbus address 1001.
            var devices = new List<IOServerDevice>
            {
                new() { Name = "Device 1 (EtherCAT)", Type = 94, NetId = "5.6.7.8.2.1", Boxes = { new() { Name = "Term 1", Type = 9099, Address = 1001 } } },
                new() { Name = "Device 2", Type = 34, NetId = "5.6.7.8.3.1" },
            };
            using var ioServer = new IOServer(devices, null);
            // The server is connected before the session on the I/O port, so the device queries
            // find it running.
            ioServer.ConnectServer();
            using var session = new AdsSession(new AmsAddress(AmsNetId.Local, AmsPort.R0_IO), SessionSettings.Default);
            session.Connect();

            using (var all = new GetIoDeviceInfoCommand(session, _context))
            {
                all.Execute(new NullProgress());
                all.ThrowOnError();
                // IDs follow list order, 1 and 2, and the device type is compared as its number.
                Assert.Equal(new[] { "1 Device 1 (EtherCAT) 94 5.6.7.8.2.1", "2 Device 2 34 5.6.7.8.3.1" },
                    all.ResultDevices.Select(d => $"{d.ID} {d.DeviceName} {(ushort)d.DeviceType} {d.DeviceNetId}"));
                var box = Assert.Single(all.ResultDevices[0].Boxes);
                // The box number starts at 1, and its AmsAddress combines the device NetId with
                // the fieldbus address 1001 as the port.
                Assert.Equal((1, "Term 1", 1001, new AmsAddress(AmsNetId.Parse("5.6.7.8.2.1"), 1001)), (box.BoxNumber, box.Name, box.FieldBusAddress, box.Address));
            }
            // Asking by ID 2, with a 5000 timeout, returns only the second device.
            using (var one = new GetIoDeviceInfoCommand(session, 2, 5000, _context))
            {
                one.Execute(new NullProgress());
                one.ThrowOnError();
                Assert.Equal("Device 2", Assert.Single(one.ResultDevices).DeviceName);
            }
            using var otherPort = new AdsSession(new AmsAddress(AmsNetId.Local, AmsPort.SystemService), SessionSettings.Default);
            // A session on the system service port is refused at construction with
            // SessionException.
            Assert.Throws<SessionException>(() => new GetIoDeviceInfoCommand(otherPort, _context));
        }

        [Fact]
        public void Best_2_11_version_above_build_2000_is_found_with_a_lower_build_installed_too()
        {
            // the manager's constructor reads a TwinCAT 2 installation; its version table is set here instead
            var manager = (TwinCAT.RemoteManager.VersionManager)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(TwinCAT.RemoteManager.VersionManager));
            // Two builds of 2.11 are installed, 1500 and 2100, keyed by Version in a SortedList.
            typeof(TwinCAT.RemoteManager.VersionManager).GetField("_dict", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .SetValue(manager, new SortedList<Version, IList<TwinCAT.RemoteManager.ApplicationVersionInfo>>
                {
                    [new Version(2, 11, 1500)] = new List<TwinCAT.RemoteManager.ApplicationVersionInfo>(),
                    [new Version(2, 11, 2100)] = new List<TwinCAT.RemoteManager.ApplicationVersionInfo>(),
                });

            // The request for 2.11.2100 must resolve to the 2100 build even with 1500 present.
            Assert.True(manager.TryGetBestProductVersion(new Version(2, 11, 2100), false, out var best));
            Assert.Equal(new Version(2, 11, 2100), best);
        }
    }
}
