/*
 * Starts an in-process ADS router on loopback, with ports chosen when the fixture is built. It
 * waits until the router reports running, then attaches a system service server to it. Dispose
 * tears these down in the reverse order. The configuration is an in-memory section, so nothing is
 * read from disk for the router. xUnit builds one instance for all classes in the named collection
 * and runs those classes one after another.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using TwinCAT.Ads;
using TwinCAT.Ads.SystemService;
using TwinCAT.Ads.TcpRouter;
using Xunit;

namespace TF3520.Tests.Ads
{
    /// <summary>
    /// Runs the router (010) with the system service (029) on loopback, on free ports, as the router host does.
    /// It points the process wide AMS settings (AmsConfiguration) at this router, so every test that talks ADS
    /// belongs to its collection.
    /// </summary>
    public sealed class AdsRouterFixture : IDisposable
    {
        /// <summary>
        /// The same string links the CollectionDefinition below with each test class's Collection
        /// attribute; it must match exactly for the fixture to be shared.
        /// </summary>
        public const string Collection = "AMS router";

        public AdsRouterFixture()
        {
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?>
                {
                    ["AmsRouter:Name"] = "test",
                    ["AmsRouter:NetId"] = "1.2.3.4.1.1",
                    ["AmsRouter:ChannelPortType"] = nameof(ChannelPortType.Loopback),
                    ["AmsRouter:LoopbackPort"] = FreeTcpPort().ToString(),
                    ["AmsRouter:TcpPort"] = FreeTcpPort().ToString(),
                    ["AmsRouter:UdpDiscoveryPort"] = FreeUdpPort().ToString(),
                })
                .Build();
            Router = new AmsTcpIpRouter(configuration, null);
            var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler can run on any status change, so it completes the source only once
            // IsRunning is true; TrySetResult ignores any repeat.
            Router.RouterStatusChanged += (_, _) => { if (Router.IsRunning) started.TrySetResult(); };
            RouterTask = Router.StartAsync(CancellationToken.None);
            // Continues once the router is running or StartAsync's task has ended, whichever comes
            // first. It gives up after ten seconds without throwing, and construction goes on
            // either way.
            Task.WhenAny(started.Task, RouterTask).Wait(TimeSpan.FromSeconds(10));
            SystemService = new SystemServiceServer(Router, null);
            // The service is created and connected only after that wait, so it normally attaches
            // to a running router.
            SystemService.ConnectServer();
        }

        public AmsTcpIpRouter Router { get; }

        public Task RouterTask { get; }

        public SystemServiceServer SystemService { get; }

        private static int FreeTcpPort()
        {
            // Binding port 0 makes the operating system pick a free port, which is read from the
            // local endpoint before the listener is stopped.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static int FreeUdpPort()
        {
            // The using declaration closes the socket on return, which frees the port it was
            // given.
            using var client = new UdpClient(0);
            return ((IPEndPoint)client.Client.LocalEndPoint!).Port;
        }

        public void Dispose()
        {
            SystemService.Dispose();
            // The service is disposed first, while the router still runs; then the router is
            // stopped and its task gets up to ten seconds to end.
            Router.Stop();
            RouterTask.Wait(TimeSpan.FromSeconds(10));
        }
    }

    /// <summary>
    /// xUnit creates one AdsRouterFixture for every class in this collection and disposes it after
    /// the last class has run.
    /// </summary>
    [CollectionDefinition(AdsRouterFixture.Collection)]
    public class AdsRouterCollection : ICollectionFixture<AdsRouterFixture>
    {
    }
}
