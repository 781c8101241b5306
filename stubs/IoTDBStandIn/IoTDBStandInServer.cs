// Stand-in for an Apache IoTDB server (none runs here): keeps the time series in memory and answers the statements
// the IoTDB store (021) sends - SHOW VARIABLES / VERSION / CLUSTER, SELECT * FROM <device> [ORDER BY Time] [LIMIT n],
// raw data queries, DELETE FROM <path> [WHERE time ...], deletes of series, data ranges and databases. The client
// stand-in's session pool (stubs/Apache.IoTDB) reaches it over TCP on the host and port it is given, signing in with
// its user and password, in a wire form of their own (StandInWire), not IoTDB's RPC protocol.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Apache.IoTDB;
using Apache.IoTDB.DataStructure;

namespace IoTDBStandIn
{
    public sealed class IoTDBStandInServer : IDisposable
    {
        /// <summary>Path (root.device.measurement) to its values by time.</summary>
        readonly Dictionary<string, SortedDictionary<long, object>> series = new(StringComparer.Ordinal);
        readonly object sync = new();
        readonly string user, password, precision;
        readonly TcpListener listener;
        readonly List<TcpClient> clients = new();

        /// <summary>A server at host:port; precision is the TimestampPrecision it reports (ms, us, ns).</summary>
        public IoTDBStandInServer(string host, int port, string user = "root", string password = "root", string precision = "ms")
        {
            this.user = user; this.password = password; this.precision = precision;
            listener = new TcpListener(IPAddress.TryParse(host, out var address) ? address : Dns.GetHostAddresses(host)[0], port);
            listener.Start();
            _ = Task.Run(Accept);
        }

        async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                lock (clients) clients.Add(client);
                _ = Task.Run(() => Serve(client));
            }
        }

        /// <summary>Answers one session pool's requests; the first must sign in with the user and password.</summary>
        void Serve(TcpClient client)
        {
            using (client)
            {
                var reader = new BinaryReader(client.GetStream());
                var writer = new BinaryWriter(client.GetStream());
                bool signedIn = false;
                try
                {
                    while (true)
                    {
                        string command = reader.ReadString();
                        Action<BinaryWriter> answer;
                        try
                        {
                            answer = Handle(command, reader, ref signedIn);
                        }
                        catch (Exception ex) when (ex is not IOException)
                        {
                            writer.Write(false);
                            writer.Write(ex.Message);
                            writer.Flush();
                            if (!signedIn) return;
                            continue;
                        }
                        writer.Write(true);
                        answer(writer);
                        writer.Flush();
                    }
                }
                catch (Exception) { }
                finally { lock (clients) clients.Remove(client); }
            }
        }

        /// <summary>Reads the command's arguments and runs it; the answer writes its result.</summary>
        Action<BinaryWriter> Handle(string command, BinaryReader reader, ref bool signedIn)
        {
            if (command == "open")
            {
                string givenUser = reader.ReadString(), givenPassword = reader.ReadString();
                if (givenUser != user || givenPassword != password) throw new InvalidOperationException("801: Authentication failed.");
                signedIn = true;
                return w => { };
            }
            if (!signedIn) throw new InvalidOperationException("SessionPool is not open.");
            switch (command)
            {
                case "insert": { int status = Insert(StandInWire.ReadTablet(reader)); return w => w.Write(status); }
                case "query": { var result = Query(reader.ReadString()); return w => StandInWire.WriteDataSet(w, result); }
                case "statement": { var result = Statement(reader.ReadString()); return w => StandInWire.WriteDataSet(w, result); }
                case "raw": { var result = RawData(StandInWire.ReadStrings(reader), reader.ReadInt64(), reader.ReadInt64()); return w => StandInWire.WriteDataSet(w, result); }
                case "deleteseries": { int status = DeleteSeries(StandInWire.ReadStrings(reader)); return w => w.Write(status); }
                case "deletedata": { int status = DeleteData(StandInWire.ReadStrings(reader), reader.ReadInt64(), reader.ReadInt64()); return w => w.Write(status); }
                case "deletedatabase": { int status = DeleteDatabase(StandInWire.ReadStrings(reader).Single()); return w => w.Write(status); }
                default: throw new IOException($"Unknown command {command}.");
            }
        }

        internal int Insert(Tablet tablet)
        {
            lock (sync)
                for (int row = 0; row < tablet.Timestamps.Count; row++)
                    for (int col = 0; col < tablet.Measurements.Count; col++)
                        if (tablet.Values[row][col] is object value)
                        {
                            string path = tablet.DeviceId + "." + tablet.Measurements[col];
                            if (!series.TryGetValue(path, out var values)) series[path] = values = new SortedDictionary<long, object>();
                            // Each value is stored as given with no data type kept per series,
                            // whereas IoTDB fixes each series' data type and rejects values that
                            // do not match it.
                            values[tablet.Timestamps[row]] = value;
                        }
            return 0;
        }

        internal SessionDataSet Query(string sql)
        {
            string text = sql.Trim().TrimEnd(';').Trim();
            // SHOW VARIABLES here gives only the TimestampPrecision row, whereas IoTDB lists many
            // settings.
            if (text.Equals("SHOW VARIABLES", StringComparison.OrdinalIgnoreCase))
                return Show(new[] { "Variable", "Value" }, new object[] { "TimestampPrecision", precision });
            // The version and build info are fixed values here, not those of a running IoTDB.
            if (text.Equals("SHOW VERSION", StringComparison.OrdinalIgnoreCase))
                return Show(new[] { "Version", "BuildInfo" }, new object[] { "1.3", "stand-in" });
            // SHOW CLUSTER here always reports one ConfigNode and one DataNode, both running, with
            // fewer columns than IoTDB, which lists its actual nodes.
            if (text.Equals("SHOW CLUSTER", StringComparison.OrdinalIgnoreCase))
                return Show(new[] { "NodeID", "NodeType", "Status" }, new object[] { 0, "ConfigNode", "Running" }, new object[] { 1, "DataNode", "Running" });
            var select = Regex.Match(text, @"^SELECT \* FROM ([\w.]+)(?:\s+ORDER BY TIME)?(?:\s+LIMIT (\d+))?$", RegexOptions.IgnoreCase);
            if (select.Success)
            {
                List<string> paths;
                lock (sync) paths = series.Keys.Where(p => Parent(p) == select.Groups[1].Value).ToList();
                var result = Rows(paths, long.MinValue, long.MaxValue);
                int limit = select.Groups[2].Success ? int.Parse(select.Groups[2].Value) : int.MaxValue;
                return new SessionDataSet(new[] { "Time" }.Concat(paths).ToList(), result.Take(limit).ToList());
            }
            // Any statement other than these and the SELECT form above is rejected here, whereas
            // IoTDB executes its full SQL.
            throw new InvalidOperationException($"700: statement not supported by the IoTDB stand-in: {sql}");
        }

        internal SessionDataSet RawData(List<string> paths, long start, long end) => new(new[] { "Time" }.Concat(paths).ToList(), Rows(paths, start, end));

        /// <summary>Statements: queries, or DELETE FROM path [WHERE time (&lt;|&lt;=|&gt;|&gt;=) n [AND ...]].</summary>
        internal SessionDataSet Statement(string sql)
        {
            string text = sql.Trim().TrimEnd(';').Trim();
            var delete = Regex.Match(text, @"^DELETE FROM ([\w.*]+)(?:\s+WHERE\s+(.+))?$", RegexOptions.IgnoreCase);
            if (!delete.Success) return Query(sql);
            long from = long.MinValue, to = long.MaxValue;
            foreach (Match c in Regex.Matches(delete.Groups[2].Value, @"time\s*(<=|<|>=|>)\s*(-?\d+)", RegexOptions.IgnoreCase))
            {
                long v = long.Parse(c.Groups[2].Value, CultureInfo.InvariantCulture);
                switch (c.Groups[1].Value) { case "<": to = v - 1; break; case "<=": to = v; break; case ">": from = v + 1; break; default: from = v; break; }
            }
            DeleteData(new List<string> { delete.Groups[1].Value }, from, to);
            return new SessionDataSet(new List<string>(), new List<RowRecord>());
        }

        internal int DeleteSeries(IEnumerable<string> patterns)
        {
            lock (sync)
                foreach (string pattern in patterns)
                    foreach (string path in series.Keys.Where(p => Matches(pattern, p)).ToList())
                        series.Remove(path);
            return 0;
        }

        /// <summary>Removes the values within [start, end] (both included) of the matching series.</summary>
        internal int DeleteData(List<string> patterns, long start, long end)
        {
            lock (sync)
                foreach (var s in series.Where(s => patterns.Any(p => Matches(p, s.Key))))
                    foreach (long t in s.Value.Keys.Where(t => t >= start && t <= end).ToList())
                        s.Value.Remove(t);
            return 0;
        }

        internal int DeleteDatabase(string database)
        {
            lock (sync)
                foreach (string path in series.Keys.Where(p => p.StartsWith(database + ".", StringComparison.Ordinal)).ToList())
                    series.Remove(path);
            return 0;
        }

        /// <summary>One row per time within [start, end) at which any path has a value; missing values are null.</summary>
        List<RowRecord> Rows(List<string> paths, long start, long end)
        {
            lock (sync)
            {
                var found = paths.Select(p => series.GetValueOrDefault(p)).ToList();
                return found.Where(v => v != null).SelectMany(v => v!.Keys).Where(t => t >= start && t < end).Distinct().Order()
                    .Select(t => new RowRecord(t, found.Select(v => v != null && v.TryGetValue(t, out var x) ? x : null).ToList()!))
                    .ToList();
            }
        }

        static SessionDataSet Show(string[] columns, params object[][] rows)
            => new(columns.ToList(), rows.Select(r => new RowRecord(0, r.ToList())).ToList());

        static string Parent(string path) => path[..Math.Max(0, path.LastIndexOf('.'))];

        /// <summary>IoTDB path patterns: "*" is one level, "**" any number of levels.</summary>
        static bool Matches(string pattern, string path)
            => Regex.IsMatch(path, "^" + Regex.Escape(pattern).Replace(@"\*\*", ".+").Replace(@"\*", "[^.]+") + "$");

        public void Dispose()
        {
            listener.Stop();
            lock (clients) clients.ForEach(c => c.Dispose());
        }
    }
}
