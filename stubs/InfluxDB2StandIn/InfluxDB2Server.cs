// Stand-in for an InfluxDB 2 server (none runs here): the v2 HTTP calls the InfluxDB store (031) makes through
// InfluxDB.Client - ping, sign-in, organisations, buckets (find, create), write (line protocol), delete (time range
// and predicate) and query (the Flux pipelines the store sends, see FluxQuery) - on 127.0.0.1, the points in memory.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace InfluxDB2StandIn
{
    /// <summary>One written point: a measurement with its tags, fields and time (ns since 1970).</summary>
    public sealed class Point
    {
        public string Bucket = "", Measurement = "";
        public SortedDictionary<string, string> Tags = new(StringComparer.Ordinal);
        public Dictionary<string, object> Fields = new(StringComparer.Ordinal);
        public long Time;
    }

    public sealed class InfluxDB2Server : IDisposable
    {
        readonly HttpListener listener = new();
        /// <summary>
        /// The organisation id is a fixed value here, whereas InfluxDB gives each organisation a
        /// generated 16-hex-digit id.
        /// </summary>
        readonly string org, orgId = "0000000000000001", token, user, password;
        readonly Dictionary<string, string> buckets = new(); // name -> id
        readonly HashSet<string> sessions = new();
        internal readonly List<Point> Points = new();
        readonly object sync = new();

        public string Url { get; }

        /// <summary>Serves organisation org with the given buckets; token (and user/password through sign-in) authenticate.</summary>
        public InfluxDB2Server(int port, string org, string token, IEnumerable<string> bucketNames, string user = "", string password = "")
        {
            this.org = org; this.token = token; this.user = user; this.password = password;
            // Bucket ids here count up from 1 in 16 hex digits, whereas InfluxDB generates them.
            foreach (var b in bucketNames) buckets[b] = (buckets.Count + 1).ToString("x16");
            Url = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            _ = Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            try
            {
                string path = req.Url!.AbsolutePath.TrimEnd('/');
                string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                var q = req.QueryString;
                if (path == "/ping")
                {
                    // The version header here carries fixed text, not the server's version number
                    // as InfluxDB sends it.
                    res.AddHeader("X-Influxdb-Version", "v2 stand-in");
                    Reply(res, 204, null);
                    return;
                }
                if (path == "/api/v2/signin" && req.HttpMethod == "POST")
                {
                    string basic = req.Headers["Authorization"] ?? "";
                    string cred = basic.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(basic[6..])) : "";
                    if (user == "" || cred != user + ":" + password) { Error(res, 401, "unauthorized", "Unauthorized"); return; }
                    string id = Guid.NewGuid().ToString("N");
                    lock (sync) sessions.Add(id);
                    res.AddHeader("Set-Cookie", "influxdb-oss-session=" + id + "; Path=/");
                    Reply(res, 204, null);
                    return;
                }
                if (!Authorized(req)) { Error(res, 401, "unauthorized", "unauthorized access"); return; }
                lock (sync)
                {
                    switch (req.HttpMethod + " " + path)
                    {
                        // Sign-out answers 204 but leaves the session id in sessions valid,
                        // whereas InfluxDB expires the session.
                        case "POST /api/v2/signout":
                            Reply(res, 204, null);
                            break;
                        case "GET /api/v2/orgs":
                            if (q["org"] != null && q["org"] != org) Error(res, 404, "not found", $"organization name \"{q["org"]}\" not found");
                            else Reply(res, 200, JsonSerializer.Serialize(new { orgs = new[] { new { id = orgId, name = org } } }));
                            break;
                        case "GET /api/v2/buckets":
                            var found = buckets.Where(b => q["name"] == null || b.Key == q["name"]).Select(b => BucketJson(b.Key, b.Value));
                            Reply(res, 200, JsonSerializer.Serialize(new { buckets = found }));
                            break;
                        case "POST /api/v2/buckets":
                            using (var doc = JsonDocument.Parse(body))
                            {
                                // Only the name is read: an orgID or retention rules in the body
                                // are ignored and BucketJson always reports no retention rules,
                                // whereas InfluxDB keeps them.
                                string name = doc.RootElement.GetProperty("name").GetString()!;
                                if (buckets.ContainsKey(name)) { Error(res, 422, "conflict", $"bucket with name {name} already exists"); break; }
                                buckets[name] = (buckets.Count + 1).ToString("x16");
                                Reply(res, 201, JsonSerializer.Serialize(BucketJson(name, buckets[name])));
                            }
                            break;
                        case "POST /api/v2/write":
                            if (!CheckTarget(res, q["org"], q["bucket"])) break;
                            // Points are appended, so a second write of the same measurement, tag
                            // set and time adds another point, whereas InfluxDB merges it into the
                            // existing one and overwrites its field values.
                            Points.AddRange(LineProtocol.Parse(body, q["bucket"]!, q["precision"] ?? "ns"));
                            Reply(res, 204, null);
                            break;
                        case "POST /api/v2/delete":
                            if (!CheckTarget(res, q["org"], q["bucket"])) break;
                            Delete(q["bucket"]!, body);
                            Reply(res, 204, null);
                            break;
                        case "POST /api/v2/query":
                            using (var doc = JsonDocument.Parse(body))
                            {
                                string flux = doc.RootElement.GetProperty("query").GetString()!;
                                string csv = FluxQuery.Run(flux, Points, name => buckets.ContainsKey(name));
                                res.ContentType = "text/csv; charset=utf-8";
                                Reply(res, 200, csv);
                            }
                            break;
                        default:
                            Error(res, 404, "not found", "path not found");
                            break;
                    }
                }
            }
            catch (FluxQuery.QueryException ex) { Error(res, 400, "invalid", ex.Message); }
            catch (Exception ex) { Error(res, 500, "internal error", ex.Message); }
        }

        bool Authorized(HttpListenerRequest req)
        {
            // The token grants every request here, whereas InfluxDB checks the token's permissions
            // for the organisation and bucket.
            if (req.Headers["Authorization"] == "Token " + token) return true;
            var cookie = req.Cookies["influxdb-oss-session"];
            lock (sync) return cookie != null && sessions.Contains(cookie.Value);
        }

        bool CheckTarget(HttpListenerResponse res, string? orgName, string? bucket)
        {
            if (orgName != org && orgName != orgId) { Error(res, 404, "not found", $"organization name \"{orgName}\" not found"); return false; }
            if (bucket == null || !buckets.ContainsKey(bucket)) { Error(res, 404, "not found", $"bucket \"{bucket}\" not found"); return false; }
            return true;
        }

        object BucketJson(string name, string id) => new { id, orgID = orgId, name, type = "user", retentionRules = Array.Empty<object>() };

        /// <summary>The delete request: points of the bucket within [start, stop] that match every key="value" of the predicate.</summary>
        void Delete(string bucket, string body)
        {
            using var doc = JsonDocument.Parse(body);
            long start = ParseTime(doc.RootElement.GetProperty("start").GetString()!);
            long stop = ParseTime(doc.RootElement.GetProperty("stop").GetString()!);
            string predicate = doc.RootElement.TryGetProperty("predicate", out var p) ? p.GetString() ?? "" : "";
            var conditions = new List<(string Key, string Value)>();
            foreach (string part in predicate.Split(" AND ", StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string value = part[(eq + 1)..].Trim();
                if (value.StartsWith('"')) value = value[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
                conditions.Add((part[..eq].Trim(), value));
            }
            Points.RemoveAll(pt => pt.Bucket == bucket && pt.Time >= start && pt.Time <= stop
                && conditions.All(c => (c.Key == "_measurement" ? pt.Measurement : pt.Tags.GetValueOrDefault(c.Key)) == c.Value));
        }

        /// <summary>RFC 3339 time (a time without offset is taken as UTC) in ns since 1970.</summary>
        internal static long ParseTime(string text)
        {
            var t = DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            return (t.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks) * 100;
        }

        static void Reply(HttpListenerResponse res, int status, string? body)
        {
            res.StatusCode = status;
            if (body != null)
            {
                if (res.ContentType == null) res.ContentType = "application/json; charset=utf-8";
                byte[] data = Encoding.UTF8.GetBytes(body);
                res.ContentLength64 = data.Length;
                res.OutputStream.Write(data);
            }
            res.Close();
        }

        static void Error(HttpListenerResponse res, int status, string code, string message)
            => Reply(res, status, JsonSerializer.Serialize(new { code, message }));

        public void Dispose()
        {
            listener.Close();
        }
    }
}
