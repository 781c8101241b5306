/*
 * Turns TIME (milliseconds) and LTIME (nanoseconds) values into unit literals and back, working in
 * nanoseconds throughout. Text is parsed component by component with s_component and s_units, and
 * output is split greedily over s_units from days down to nanoseconds.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TwinCAT.PlcOpen
{
    /// <summary>
    /// Converts PLCopen TIME (milliseconds) and LTIME (nanoseconds) values from and to their literals (T#1d2h3m4s5ms, LTIME#...ns).
    /// </summary>
    public static class PlcOpenTimeConverter
    {
        /// <summary>
        /// ms, us and ns are tried before m and s, so "5ms" matches as one component rather than 5
        /// minutes followed by a stray s.
        /// </summary>
        private static readonly Regex s_component = new Regex(@"(\d+(?:\.\d+)?)(ms|us|ns|d|h|m|s)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Ordered from largest to smallest, which the greedy split in Format depends on.
        /// </summary>
        private static readonly (string unit, ulong ns)[] s_units =
        {
            ("d", 86_400_000_000_000UL), ("h", 3_600_000_000_000UL), ("m", 60_000_000_000UL), ("s", 1_000_000_000UL),
            ("ms", 1_000_000UL), ("us", 1_000UL), ("ns", 1UL),
        };

        public static uint ToMilliseconds(TimeSpan time) => (uint)time.TotalMilliseconds;

        public static ulong ToNanoseconds(int days, int hours, int minutes, int seconds, int milliseconds, int microseconds, int nanoseconds)
            => (ulong)days * 86_400_000_000_000UL + (ulong)hours * 3_600_000_000_000UL + (ulong)minutes * 60_000_000_000UL
               + (ulong)seconds * 1_000_000_000UL + (ulong)milliseconds * 1_000_000UL + (ulong)microseconds * 1_000UL + (ulong)nanoseconds;

        /// <summary>
        /// Milliseconds are scaled to nanoseconds first, so 93784005 gives T#1d2h3m4s5ms; even
        /// uint.MaxValue milliseconds still fits in ulong after scaling.
        /// </summary>
        public static string MillisecondsToString(uint milliseconds) => "T#" + Format(milliseconds * 1_000_000UL, "0ms");

        public static string NanosecondsToString(ulong nanoseconds) => "LTIME#" + Format(nanoseconds, "0ns");

        private static string Format(ulong ns, string zero)
        {
            // Without this, zero would produce an empty string, since no unit has a count above
            // zero.
            if (ns == 0)
            {
                return zero;
            }
            var sb = new StringBuilder();
            foreach (var (unit, factor) in s_units)
            {
                var count = ns / factor;
                if (count > 0)
                {
                    sb.Append(count.ToString(CultureInfo.InvariantCulture)).Append(unit);
                    ns -= count * factor;
                }
            }
            return sb.ToString();
        }

        public static bool TryParseToMilliseconds(string str, out uint milliseconds)
        {
            milliseconds = 0;
            // Sub-millisecond parts are dropped and totals beyond uint range rejected: "T#1s500us"
            // is 1000500000 ns, which gives 1000.
            if (!TryParse(str, new[] { "TIME#", "T#" }, out var ns) || ns / 1_000_000UL > uint.MaxValue)
            {
                return false;
            }
            milliseconds = (uint)(ns / 1_000_000UL);
            return true;
        }

        public static bool TryParseToNanoseconds(string str, out ulong nanoseconds)
            => TryParse(str, new[] { "LTIME#", "LT#" }, out nanoseconds);

        private static bool TryParse(string str, string[] prefixes, out ulong nanoseconds)
        {
            nanoseconds = 0;
            // Underscores are removed anywhere, so grouped digits such as 1_000ms are accepted.
            var s = str.Trim().Replace("_", string.Empty);
            foreach (var prefix in prefixes)
            {
                if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    s = s.Substring(prefix.Length);
                    break;
                }
            }
            if (s.Length == 0)
            {
                return false;
            }
            int pos = 0;
            foreach (Match m in s_component.Matches(s))
            {
                // Each component must start where the last one ended, so gaps or leading text
                // fail; the final check rejects trailing text.
                if (m.Index != pos)
                {
                    return false;
                }
                pos += m.Length;
                var unit = m.Groups[2].Value.ToLowerInvariant();
                var factor = Array.Find(s_units, u => u.unit == unit).ns;
                // Fractions are allowed and components add up in any order or repetition: "1.5s1s"
                // gives 2500000000.
                nanoseconds += (ulong)(decimal.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * factor);
            }
            return pos == s.Length;
        }
    }
}
