/*
 * Entry points that run a regex and hand back a DynamicMatch typed as object, so callers can
 * assign it to dynamic and use its member, index and boolean behaviour.
 */
namespace TwinCAT.Core
{
    using System;
    using System.Text.RegularExpressions;

    public static class DynamicRegex
    {
        public static object Match(string input, string pattern)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            if (pattern == null)
            {
                throw new ArgumentNullException("pattern");
            }
            // The pattern is compiled anew on every call, and an invalid pattern throws from the
            // Regex constructor.
            var regex = new Regex(pattern);
            return Match(input, regex);
        }

        /// <summary>
        /// Overload for a prebuilt Regex, which is also kept for its group names.
        /// </summary>
        public static object Match(string input, Regex pattern)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            if (pattern == null)
            {
                throw new ArgumentNullException("pattern");
            }
            var match = pattern.Match(input);
            return new DynamicMatch(pattern, match);
        }
    }
}
