// Stand-in for an InfluxDB 2 server (none runs here): runs the Flux pipelines the InfluxDB store (031) sends -
// from |> range |> filter (and-joined ==, != and =~ on r.col / r["col"]) |> pivot |> sort |> keep |> group |> first -
// on the written points and answers in annotated CSV, one annotation block per table.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace InfluxDB2StandIn
{
    /// <summary>
    /// Run splits the pipeline at |&gt; outside literals and brackets, then applies each stage to a
    /// flat list of rows, one row per field of each point in the bucket, while it keeps a group-key
    /// list up to date. Only at the end are the rows grouped into tables by that key and handed to
    /// ToCsv.
    /// </summary>
    static class FluxQuery
    {
        public sealed class QueryException(string message) : Exception(message);

        /// <summary>A time column value (ns since 1970), told apart from a long field.</summary>
        readonly record struct Time(long Ns);

        sealed class Table
        {
            public List<Dictionary<string, object?>> Rows = new();
            public List<string> GroupKey = new();
        }

        public static string Run(string flux, List<Point> points, Func<string, bool> bucketExists)
        {
            var rows = new List<Dictionary<string, object?>>();
            var groupKey = new List<string>();
            foreach (string stage in SplitOutside(flux, "|>"))
            {
                string text = stage.Trim();
                int open = text.IndexOf('(');
                string name = text[..open].Trim();
                string args = text[(open + 1)..text.LastIndexOf(')')];
                switch (name)
                {
                    case "from":
                        string bucket = Literal(Arg(args, "bucket"));
                        if (!bucketExists(bucket)) throw new QueryException($"could not find bucket \"{bucket}\"");
                        var tagKeys = new SortedSet<string>(StringComparer.Ordinal);
                        foreach (var p in points.Where(p => p.Bucket == bucket))
                            foreach (var f in p.Fields)
                            {
                                var row = new Dictionary<string, object?> { ["_time"] = new Time(p.Time), ["_value"] = f.Value, ["_field"] = f.Key, ["_measurement"] = p.Measurement };
                                foreach (var t in p.Tags) { row[t.Key] = t.Value; tagKeys.Add(t.Key); }
                                rows.Add(row);
                            }
                        groupKey = new List<string> { "_field", "_measurement" }.Concat(tagKeys).ToList();
                        break;
                    case "range":
                        // A bound here is either integer seconds or RFC 3339 text. A missing start
                        // counts as 1970 and a missing stop as no end. A Flux duration such as -1h
                        // is passed to ParseTime as it stands.
                        long start = TimeArg(Arg(args, "start")), stop = Arg(args, "stop") is string s ? TimeArg(s) : long.MaxValue;
                        rows = rows.Where(r => r["_time"] is Time t && t.Ns >= start && t.Ns < stop).ToList();
                        rows.ForEach(r => { r["_start"] = new Time(start); r["_stop"] = new Time(stop); });
                        groupKey.InsertRange(0, new[] { "_start", "_stop" });
                        break;
                    case "filter":
                        var conditions = SplitOutside(args[(args.IndexOf("=>") + 2)..], " and ").Select(Condition).ToList();
                        rows = rows.Where(r => conditions.All(c => c(r))).ToList();
                        break;
                    case "pivot":
                        var rowKey = List(Arg(args, "rowKey")!);
                        // Only one columnKey column is taken, since Single throws otherwise,
                        // whereas Flux pivot accepts several.
                        string columnKey = List(Arg(args, "columnKey")!).Single(), valueColumn = Literal(Arg(args, "valueColumn"));
                        groupKey.Remove(columnKey);
                        var pivoted = new List<Dictionary<string, object?>>();
                        foreach (var g in rows.GroupBy(r => Key(r, groupKey.Concat(rowKey))))
                        {
                            var row = new Dictionary<string, object?>();
                            foreach (string c in groupKey.Concat(rowKey)) row[c] = g.First().GetValueOrDefault(c);
                            foreach (var r in g) row[Convert.ToString(r[columnKey], CultureInfo.InvariantCulture)!] = r[valueColumn];
                            pivoted.Add(row);
                        }
                        rows = pivoted;
                        break;
                    case "sort":
                        // Sorts all rows as one list by one column, whereas Flux sorts within each
                        // table and defaults to _value; here a call without columns throws.
                        string column = List(Arg(args, "columns")!).Single();
                        rows = (Arg(args, "desc") == "true" ? rows.OrderByDescending(r => r.GetValueOrDefault(column), Comparer.Instance)
                            : rows.OrderBy(r => r.GetValueOrDefault(column), Comparer.Instance)).ToList();
                        break;
                    case "keep":
                        var keep = List(Arg(args, "columns")!);
                        rows = rows.Select(r => r.Where(kv => keep.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value)).ToList();
                        groupKey = groupKey.Where(keep.Contains).ToList();
                        break;
                    case "group":
                        groupKey = List(Arg(args, "columns") ?? "[]");
                        break;
                    case "first":
                        string firstColumn = Arg(args, "column") is string fc ? Literal(fc) : "_value";
                        rows = rows.GroupBy(r => Key(r, groupKey)).Select(g => g.FirstOrDefault(r => r.GetValueOrDefault(firstColumn) != null))
                            .Where(r => r != null).ToList()!;
                        break;
                    default:
                        throw new QueryException($"function \"{name}\" is not supported by the stand-in");
                }
            }
            var tables = rows.GroupBy(r => Key(r, groupKey)).Select(g => new Table { Rows = g.ToList(), GroupKey = groupKey }).ToList();
            return ToCsv(tables);
        }

        static string ToCsv(List<Table> tables)
        {
            var sb = new StringBuilder();
            for (int t = 0; t < tables.Count; t++)
            {
                var table = tables[t];
                var order = new[] { "_start", "_stop", "_time", "_value", "_field", "_measurement" };
                var columns = table.Rows.SelectMany(r => r.Keys).Distinct()
                    .OrderBy(c => Array.IndexOf(order, c) is int i && i >= 0 ? i : order.Length).ThenBy(c => c, StringComparer.Ordinal).ToList();
                if (t > 0) sb.Append("\r\n");
                sb.Append("#datatype,string,long,").Append(string.Join(",", columns.Select(c => TypeName(table.Rows.Select(r => r.GetValueOrDefault(c)).FirstOrDefault(v => v != null))))).Append("\r\n");
                sb.Append("#group,false,false,").Append(string.Join(",", columns.Select(c => table.GroupKey.Contains(c) ? "true" : "false"))).Append("\r\n");
                sb.Append("#default,_result,,").Append(string.Join(",", columns.Select(_ => ""))).Append("\r\n");
                sb.Append(",result,table,").Append(string.Join(",", columns)).Append("\r\n");
                foreach (var row in table.Rows)
                    sb.Append(",,").Append(t).Append(',').Append(string.Join(",", columns.Select(c => Format(row.GetValueOrDefault(c))))).Append("\r\n");
            }
            return sb.ToString();
        }

        static string TypeName(object? v) => v switch
        {
            Time => "dateTime:RFC3339",
            double => "double",
            long => "long",
            ulong => "unsignedLong",
            bool => "boolean",
            _ => "string",
        };

        static string Format(object? v)
        {
            // Always writes nine fraction digits, unlike the trimmed RFC3339Nano of InfluxDB:
            // 1_500_000_000 ns gives 15_000_000 ticks with remainder 0, so the text is
            // 1970-01-01T00:00:01.500000000Z.
            string text = v switch
            {
                null => "",
                Time t => DateTime.UnixEpoch.AddTicks(Math.DivRem(t.Ns, 100, out long ns)).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture) + ns.ToString("00") + "Z",
                double d => d.ToString("R", CultureInfo.InvariantCulture),
                bool b => b ? "true" : "false",
                _ => Convert.ToString(v, CultureInfo.InvariantCulture)!,
            };
            return text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }

        /// <summary>One comparison of a filter: r.col == "v", r["col"] != "v", r["col"] =~ /re/.</summary>
        static Func<Dictionary<string, object?>, bool> Condition(string text)
        {
            var m = Regex.Match(text.Trim(), @"^r(?:\.(\w+)|\[""([^""]+)""\])\s*(==|!=|=~)\s*(.+)$", RegexOptions.Singleline);
            if (!m.Success) throw new QueryException($"unsupported filter expression \"{text}\"");
            string column = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, op = m.Groups[3].Value, value = m.Groups[4].Value.Trim();
            if (op == "=~")
            {
                var re = new Regex(value.Trim('/'));
                return r => r.GetValueOrDefault(column) is string s && re.IsMatch(s);
            }
            string literal = Literal(value);
            // Compares invariant text, so a long 1 and a double 1.0 both equal 1 and a missing
            // column equals "", whereas Flux compares typed values.
            return r => (Convert.ToString(r.GetValueOrDefault(column), CultureInfo.InvariantCulture) == literal) == (op == "==");
        }

        /// <summary>A named argument "name: value" of a call, or null.</summary>
        static string? Arg(string args, string name)
        {
            foreach (string part in SplitOutside(args, ","))
            {
                int colon = part.IndexOf(':');
                if (colon > 0 && part[..colon].Trim() == name) return part[(colon + 1)..].Trim();
            }
            return null;
        }

        static List<string> List(string text) => SplitOutside(text.Trim().TrimStart('[').TrimEnd(']'), ",").Where(s => s.Trim() != "").Select(Literal).ToList();

        static string Literal(string? text)
        {
            text = (text ?? "").Trim();
            if (!text.StartsWith('"')) return text;
            return text[1..^1].Replace("\\${", "${").Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        /// <summary>A range bound: an integer is seconds since 1970, else an RFC 3339 time.</summary>
        static long TimeArg(string? text)
        {
            text = (text ?? "0").Trim();
            return long.TryParse(text, out long seconds) ? seconds * 1_000_000_000 : InfluxDB2Server.ParseTime(text);
        }

        static string Key(Dictionary<string, object?> row, IEnumerable<string> columns)
            => string.Join("\u0001", columns.Select(c => Convert.ToString(row.GetValueOrDefault(c), CultureInfo.InvariantCulture)));

        /// <summary>Splits at a separator outside string literals, regular expressions and brackets.</summary>
        static List<string> SplitOutside(string text, string separator)
        {
            var parts = new List<string>();
            int depth = 0, last = 0;
            bool inString = false, inRegex = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (inString) { if (c == '\\') i++; else if (c == '"') inString = false; continue; }
                if (inRegex) { if (c == '\\') i++; else if (c == '/') inRegex = false; continue; }
                if (c == '"') inString = true;
                else if (c == '/' && text[..i].TrimEnd().EndsWith("=~")) inRegex = true;
                else if (c == '(' || c == '[') depth++;
                else if (c == ')' || c == ']') depth--;
                else if (depth == 0 && string.CompareOrdinal(text, i, separator, 0, separator.Length) == 0)
                {
                    parts.Add(text[last..i]);
                    last = i + separator.Length;
                    i = last - 1;
                }
            }
            parts.Add(text[last..]);
            return parts.Where(p => p.Trim() != "").ToList();
        }

        sealed class Comparer : IComparer<object?>
        {
            public static readonly Comparer Instance = new();
            public int Compare(object? x, object? y) => (x, y) switch
            {
                (null, null) => 0,
                (null, _) => -1,
                (_, null) => 1,
                (Time a, Time b) => a.Ns.CompareTo(b.Ns),
                _ => System.Collections.Comparer.DefaultInvariant.Compare(x, y),
            };
        }
    }
}
