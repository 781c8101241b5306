// Stand-in for an InfluxDB 2 server (none runs here): reads the line protocol of a write request into points.
using System.Globalization;
using System.Text;

namespace InfluxDB2StandIn
{
    static class LineProtocol
    {
        /// <summary>
        /// Lines "measurement,tag=v field=1.5,n=3i,s="text",b=true 1700000000000000000"; the time is in the
        /// request's precision (ns, us, ms, s); a line without time gets the current time.
        /// </summary>
        public static IEnumerable<Point> Parse(string body, string bucket, string precision)
        {
            // An unknown precision counts as ns here, whereas InfluxDB rejects the write with 400.
            long factor = precision switch { "s" => 1_000_000_000, "ms" => 1_000_000, "us" => 1_000, _ => 1 };
            foreach (string raw in body.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Trim().Length == 0 || line.StartsWith('#')) continue;
                var sections = Split(line, ' ', true);
                var keys = Split(sections[0], ',', false);
                var point = new Point { Bucket = bucket, Measurement = Unescape(keys[0]) };
                foreach (string tag in keys.Skip(1))
                {
                    var kv = Split(tag, '=', false);
                    point.Tags[Unescape(kv[0])] = Unescape(kv[1]);
                }
                // A line without a field section throws here and the server answers 500, whereas
                // InfluxDB answers 400 for a line it cannot parse.
                foreach (string field in Split(sections[1], ',', true))
                {
                    int eq = IndexOfUnescaped(field, '=');
                    point.Fields[Unescape(field[..eq])] = FieldValue(field[(eq + 1)..]);
                }
                point.Time = sections.Count > 2 ? long.Parse(sections[2], CultureInfo.InvariantCulture) * factor
                    : (DateTimeOffset.UtcNow.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks) * 100;
                yield return point;
            }
        }

        static object FieldValue(string v)
        {
            if (v.StartsWith('"')) return v[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
            if (v.EndsWith('i')) return long.Parse(v[..^1], CultureInfo.InvariantCulture);
            if (v.EndsWith('u')) return ulong.Parse(v[..^1], CultureInfo.InvariantCulture);
            switch (v)
            {
                case "t": case "T": case "true": case "True": case "TRUE": return true;
                case "f": case "F": case "false": case "False": case "FALSE": return false;
            }
            return double.Parse(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Splits at separators that are neither escaped nor (with quotes) inside a string value.</summary>
        static List<string> Split(string text, char separator, bool quotes)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length) { current.Append(c).Append(text[++i]); continue; }
                if (quotes && c == '"') inQuotes = !inQuotes;
                if (c == separator && !inQuotes) { parts.Add(current.ToString()); current.Clear(); continue; }
                current.Append(c);
            }
            parts.Add(current.ToString());
            return parts;
        }

        static int IndexOfUnescaped(string text, char c)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\') i++;
                else if (text[i] == c) return i;
            }
            return -1;
        }

        static string Unescape(string text)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
                sb.Append(text[i] == '\\' && i + 1 < text.Length ? text[++i] : text[i]);
            return sb.ToString();
        }
    }
}
