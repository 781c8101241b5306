/*
 * Cleans names that become storage folder or path segments: characters from one fixed set are
 * replaced by underscores, and trailing dots and spaces are also turned into underscores.
 * TrySanitizePathSegment runs ReplaceAlias and then ReplaceTrailingDotsAndSpaces, and reports
 * whether anything changed. BuildSanitizationWarning formats the message for that case.
 * CreateRecordingAliasForCopy builds a copy name by adding or raising a number in parentheses at
 * the end.
 */
using System;
using System.Text.RegularExpressions;

namespace TwinCAT.Analytics.StorageProvider.Helper
{
    public static class AliasNameValidator
    {
        /// <summary>
        /// IsValidAlias and the ReplaceAlias pattern both use this set, so the check and the
        /// replacement always agree.
        /// </summary>
        private static char[] InvalidFolderNameChars = { '\\', '/', ':', ';', '*', '?', '"', '\'', '<', '>', '|' };

        public static string CheckReplaceAlias(string alias)
        {
            if(IsValidAlias(alias))
            {
                return alias;
            }
            else
            {
                return ReplaceAlias(alias);
            }
        }

        public static bool IsValidAlias(string alias)
        {
            if(alias.IndexOfAny(InvalidFolderNameChars) >= 0)
                return false;
            else
                return true;
        }

        public static string ReplaceAlias(string alias)
        {
            // The escaped characters are wrapped in brackets to form a character class. Each match
            // becomes one underscore, so the length is kept: "a/b:c" gives "a_b_c".
            string pattern = $"[{Regex.Escape(new string(InvalidFolderNameChars))}]";
            return Regex.Replace(alias, pattern, "_");
        }


        public static bool TrySanitizePathSegment(string segment, out string sanitized)
        {
            // Null or empty input is returned unchanged and counts as not changed.
            if (string.IsNullOrEmpty(segment))
            {
                sanitized = segment;
                return false;
            }

            sanitized = ReplaceTrailingDotsAndSpaces(ReplaceAlias(segment));
            // An ordinal comparison with the input means true only when some character was
            // actually replaced.
            return !string.Equals(sanitized, segment, StringComparison.Ordinal);
        }

        private static string ReplaceTrailingDotsAndSpaces(string segment)
        {
            int length = segment.Length;
            // This scans back from the end. For "log. " the length drops from 5 to 3, and the
            // result is "log__".
            while (length > 0 && (segment[length - 1] == '.' || segment[length - 1] == ' '))
            {
                length--;
            }

            if (length == segment.Length)
            {
                return segment;
            }

            return segment.Substring(0, length) + new string('_', segment.Length - length);
        }

        public static string BuildSanitizationWarning(string context, string originalValue, string adaptedValue)
        {
            return $"Invalid characters in {context} '{originalValue}' were replaced for storage path/identifier compatibility; '{adaptedValue}' is used instead. The original value is preserved in the database.";
        }

        public static string CreateRecordingAliasForCopy(string alias)
        {
            int idAdder = 1;

            try
            {     
                // The pattern needs at least one character before "(digits)" at the end. So
                // "Run(2)" gives "Run(3)", "Run" gives "Run(1)", and "(2)" alone gives "(2)(1)".
                Match match = Regex.Match(alias, @"^(.+)\((\d+)\)$");

                if (match.Success)
                {
                // Strip the number from alias
                    alias = match.Groups[1].Value; 

                // Take the copy number and add 1
                    idAdder = int.Parse(match.Groups[2].Value) + 1;
                }

                return $"{alias}({idAdder})";

            }
            catch
            {
                // If int.Parse fails, for example on a number too large for int, the name has
                // already been stripped, so "Run" without a number comes back. A null alias
                // returns null.
                return alias; // Something unexpected happened
            }
        }
    }
}
