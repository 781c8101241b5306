// Stand-in for the ADS device (the maker's router and system service, not available here): runs the project's own
// AMS/TCP router (010 AmsTcpIpRouter) on loopback with the system service (029 SystemServiceServer, port 10000), the
// router server (029 AdsRouterServer, port 1) and the I/O server (IOServer, port 300) until it is stopped (Ctrl+C / SIGTERM).
// Settings (environment variables AmsRouter__<Key> or command line --AmsRouter:<Key>=<value>): NetId, Name,
// LoopbackPort (default 48898), TcpPort (default 48898), UdpDiscoveryPort (default 48899); the I/O server's devices
// (--IODevices:<n>:<Key>=<value>, see IOServer.cs).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using AdsRouterHost;
using TwinCAT.Ads;
using TwinCAT.Ads.SystemService;
using TwinCAT.Ads.TcpRouter;
using TwinCAT.Router;

var netId = LocalNetIdResearcher.TryGetNetIdFromEnvironment(null, out var configured) ? configured : AmsNetId.Parse("1.1.1.1.1.1");
var configuration = new ConfigurationBuilder()
    .AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["AmsRouter:Name"] = Environment.MachineName,
        ["AmsRouter:NetId"] = netId.ToString(),
        ["AmsRouter:ChannelPortType"] = nameof(ChannelPortType.Loopback),
    })
    .AddEnvironmentVariables()
    .AddCommandLine(args)
    .Build();

using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole().SetMinimumLevel(LogLevel.Information));
var logger = loggerFactory.CreateLogger("AdsRouterHost");

var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();

var router = new AmsTcpIpRouter(configuration, loggerFactory);
var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
router.RouterStatusChanged += (_, e) => { if (router.IsRunning) started.TrySetResult(); };
var routerTask = router.StartAsync(CancellationToken.None);
await Task.WhenAny(started.Task, routerTask);
if (routerTask.IsCompleted)
{
    await routerTask;
    return 1;
}

using var systemService = new SystemServiceServer(router, logger);
using var routerServer = new AdsRouterServer(router, logger);
using var ioServer = new IOServer(configuration.GetSection("IODevices").Get<List<IOServerDevice>>() ?? new(), logger);
systemService.ConnectServer();
routerServer.ConnectServer();
ioServer.ConnectServer();
logger.LogInformation("AMS router {NetId} running on {EndPoint} (system service port {Port}); Ctrl+C stops it", router.NetId, TwinCAT.Ams.AmsConfiguration.RouterLoopbackEndPoint, systemService.ServerPort);

try
{
    await Task.Delay(Timeout.Infinite, stop.Token);
}
catch (OperationCanceledException)
{
}
ioServer.Disconnect();
routerServer.Disconnect();
systemService.Disconnect();
router.Stop();
await routerTask;
return 0;
