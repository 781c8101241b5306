// Stand-in for an Apache IoTDB server (none runs here): serves the time series in memory on the given host and port
// until the input ends or a line "x" is read. Arguments: host port user password [precision]
// (defaults 127.0.0.1 6667 root root ms; precision is the TimestampPrecision it reports: ms, us or ns).
using IoTDBStandIn;

string host = args.Length > 0 ? args[0] : "127.0.0.1";
int port = args.Length > 1 ? int.Parse(args[1]) : 6667;
string user = args.Length > 2 ? args[2] : "root";
string password = args.Length > 3 ? args[3] : "root";
string precision = args.Length > 4 ? args[4] : "ms";

using var server = new IoTDBStandInServer(host, port, user, password, precision);
Console.WriteLine($"IoTDB stand-in on {host}:{port}, user '{user}', timestamp precision {precision}");
string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "x") { }
