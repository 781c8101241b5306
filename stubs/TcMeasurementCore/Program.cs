// Stand-in for the maker's native measurement core (TcMeasurementCore, not served): the program 041's
// MeaSrvProcessHandler starts as `TcMeasurementCore --config="<RuleEngineServerConfig.json>" --syslog="<log>"`.
// It registers at the AMS router on loopback (port 48898, or AmsRouter__LoopbackPort / --AmsRouter:LoopbackPort=…
// as the router host) and runs until it is stopped (Ctrl+C, SIGTERM, kill).
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using TcMeasurementCore;
using TwinCAT.Ams;
using TwinCAT.Measurement.Server.Client;

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
foreach (var arg in args)
{
    var text = arg.TrimStart('-');
    int eq = text.IndexOf('=');
    if (eq > 0) options[text[..eq]] = text[(eq + 1)..].Trim('"');
}

var routerPort = options.TryGetValue("AmsRouter:LoopbackPort", out var port) ? port : Environment.GetEnvironmentVariable("AmsRouter__LoopbackPort");
if (int.TryParse(routerPort, out var loopbackPort))
    AmsConfiguration.RouterLoopbackEndPoint = new IPEndPoint(IPAddress.Loopback, loopbackPort);

options.TryGetValue("syslog", out var logPath);
MeasurementCore core;
try
{
    core = options.TryGetValue("config", out var configPath)
        ? MeasurementCore.FromFile(configPath, logPath)
        : new MeasurementCore(new Server(), logPath);
    core.Start();
}
catch (Exception ex)
{
    Console.Error.WriteLine($"TcMeasurementCore: {ex.Message}");
    return 1;
}

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
Console.WriteLine($"TcMeasurementCore stand-in running on {core.Address}");
stop.Wait();
core.Dispose();
return 0;
