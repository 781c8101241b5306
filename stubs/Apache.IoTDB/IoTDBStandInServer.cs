// Stand-in for an Apache IoTDB server (none runs here): keeps the time series in process and answers the statements
// the IoTDB store (021) sends - SHOW VARIABLES / VERSION / CLUSTER, SELECT * FROM <device> [ORDER BY Time] [LIMIT n],
// raw data queries, DELETE FROM <path> [WHERE time ...], deletes of series, data ranges and databases. A session pool
// reaches it only while it is registered for the pool's host and port, with its user and password.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Apache.IoTDB.DataStructure;

namespace Apache.IoTDB
{
    public sealed class IoTDBStandInServer : IDisposable
    {
        static readonly ConcurrentDictionary<string, IoTDBStandInServer> servers = new();

        /// <summary>Path (root.device.measurement) to its values by time.</summary>
        readonly Dictionary<string, SortedDictionary<long, object>> series = new(StringComparer.Ordinal);
        readonly object sync = new();
        readonly string key, user, password, precision;

        /// <summary>A server at host:port; precision is the TimestampPrecision it reports (ms, us, ns).</summary>
        public IoTDBStandInServer(string host, int port, string user = "root", string password = "root", string precision = "ms")
        {
            key = Key(host, port); this.user = user; this.password = password; this.precision = precision;
            if (!servers.TryAdd(key, this)) throw new InvalidOperationException($"An IoTDB stand-in already serves {key}.");
        }

        static string Key(string host, int port) => (host == "localhost" ? "127.0.0.1" : host) + ":" + port;

        internal static IoTDBStandInServer Connect(string host, int port, string user, string password)
        {
            if (!servers.TryGetValue(Key(host, port), out var server))
                throw new InvalidOperationException($"Connection refused: no IoTDB at {host}:{port}.");
            if (user != server.user || password != server.password)
                throw new InvalidOperationException("801: Authentication failed.");
            return server;
        }

        internal bool Running => servers.TryGetValue(key, out var s) && s == this;

        internal int Insert(Tablet tablet)
        {
            lock (sync)
                for (int row = 0; row < tablet.Timestamps.Count; row++)
                    for (int col = 0; col < tablet.Measurements.Count; col++)
                        if (tablet.Values[row][col] is object value)
                        {
                            string path = tablet.DeviceId + "." + tablet.Measurements[col];
                            if (!series.TryGetValue(path, out var values)) series[path] = values = new SortedDictionary<long, object>();
                            values[tablet.Timestamps[row]] = value;
                        }
            return 0;
        }

        internal SessionDataSet Query(string sql)
        {
            string text = sql.Trim().TrimEnd(';').Trim();
            if (text.Equals("SHOW VARIABLES", StringComparison.OrdinalIgnoreCase))
                return Show(new[] { "Variable", "Value" }, new object[] { "TimestampPrecision", precision });
            if (text.Equals("SHOW VERSION", StringComparison.OrdinalIgnoreCase))
                return Show(new[] { "Version", "BuildInfo" }, new object[] { "1.3", "stand-in" });
            if (text.Equals("SHOW CLUSTER", StringComparison.OrdinalIgnoreCase))
                return Show(new[] { "NodeID", "NodeType", "Status" }, new object[] { 0, "ConfigNode", "Running" }, new object[] { 1, "DataNode", "Running" });
            var select = Regex.Match(text, @"^SELECT \* FROM ([\w.]+)(\s+ORDER BY TIME(?:\s+(ASC|DESC))?)?(?:\s+LIMIT (\d+))?$", RegexOptions.IgnoreCase);
            if (select.Success)
            {
                List<string> paths;
                lock (sync) paths = series.Keys.Where(p => Parent(p) == select.Groups[1].Value).ToList();
                var result = Rows(paths, long.MinValue, long.MaxValue);
                if (select.Groups[3].Value.Equals("DESC", StringComparison.OrdinalIgnoreCase)) result.Reverse();
                int limit = select.Groups[4].Success ? int.Parse(select.Groups[4].Value) : int.MaxValue;
                return new SessionDataSet(new[] { "Time" }.Concat(paths).ToList(), result.Take(limit).ToList());
            }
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
                    .Select(t => new RowRecord(t, found.Select(v => v != null && v.TryGetValue(t, out var x) ? x : null).ToList()!, paths))
                    .ToList();
            }
        }

        static SessionDataSet Show(string[] columns, params object[][] rows)
            => new(columns.ToList(), rows.Select(r => new RowRecord(0, r.ToList(), columns.ToList())).ToList());

        static string Parent(string path) => path[..Math.Max(0, path.LastIndexOf('.'))];

        /// <summary>IoTDB path patterns: "*" is one level, "**" any number of levels.</summary>
        static bool Matches(string pattern, string path)
            => Regex.IsMatch(path, "^" + Regex.Escape(pattern).Replace(@"\*\*", ".+").Replace(@"\*", "[^.]+") + "$");

        public void Dispose() => servers.TryRemove(new KeyValuePair<string, IoTDBStandInServer>(key, this));
    }
}
