// Stand-in for a controller publishing an analytics stream (a device, not rebuilt here): publishes the stream of
// StreamPublisher to a broker until it is stopped (Ctrl+C or the end of input).
// Arguments: [broker host, default 127.0.0.1] [port, default 1883] [main topic, default StandIn/Controller/Stream1]
using System;
using System.Threading;
using AnalyticsStreamPublisher;

string host = args.Length > 0 ? args[0] : "127.0.0.1";
int port = args.Length > 1 ? int.Parse(args[1]) : 1883;
string topic = args.Length > 2 ? args[2] : "StandIn/Controller/Stream1";

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

using var publisher = new StreamPublisher(host, port, topic);
Console.WriteLine($"Publishing {StreamPublisher.SymbolName} (layout {publisher.Layout}) to {host}:{port} under {topic}; Ctrl+C or the end of input stops it");
var run = publisher.RunAsync(stop.Token);
_ = System.Threading.Tasks.Task.Run(() => { Console.In.ReadToEnd(); stop.Cancel(); });
await run;
Console.WriteLine($"{publisher.Published} samples published");
