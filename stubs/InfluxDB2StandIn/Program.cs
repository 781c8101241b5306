// Stand-in for an InfluxDB 2 server (none runs here): serves one organisation with its buckets on 127.0.0.1 until
// the input ends or a line "x" is read. Arguments: port org token [bucket ...] (defaults 8086 org token bucket).
using InfluxDB2StandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 8086;
string org = args.Length > 1 ? args[1] : "org";
string token = args.Length > 2 ? args[2] : "token";
string[] buckets = args.Length > 3 ? args[3..] : new[] { "bucket" };

using var server = new InfluxDB2Server(port, org, token, buckets);
Console.WriteLine($"InfluxDB 2 stand-in on {server.Url}, organisation '{org}', buckets {string.Join(", ", buckets)}");
string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "x") { }
