/*
 * Checks and cleans file system paths typed by a user, and parses numbers the user enters.
 * IsValidFilePath applies RemoveQuotesFromPath and RemoveInvalidCharsFromPath repeatedly until a
 * pass changes nothing. It then accepts the path only as an existing directory that holds .tay and
 * .tas files. ParseStringToFloat accepts either comma or dot as the decimal separator.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;

namespace TwinCAT.Analytics.StorageProvider.Client
{
    public static class Helpers
    {
        /// <summary>
        /// Returns true only for an existing directory with at least one .tay and at least one .tas
        /// file. checkedPath receives the cleaned path whatever the result, and each problem is
        /// reported on the console.
        /// </summary>
        public static bool IsValidFilePath(string path, out string checkedPath)
        {
            checkedPath = path;
            #region PathFormatCheck
            // Repeats until a pass changes nothing: "\"C:\rec\"" loses its quotes on the first
            // pass and breaks on the second. A path that becomes blank after cleaning returns
            // false on the next pass.
            while (true)
            {
                if (string.IsNullOrWhiteSpace(checkedPath))
                {
                    Output.WarningToConsole("Invalid or empty Path!"); ;
                    return false;
                }
                if (checkedPath.StartsWith("\"") || checkedPath.EndsWith("\"") ||
                    checkedPath.StartsWith('"') || checkedPath.EndsWith('"'))
                {
                    checkedPath = RemoveQuotesFromPath(checkedPath);
                }
                else
                {
                    char[] invalidPathChars = Path.GetInvalidPathChars();
                    if (checkedPath.IndexOfAny(invalidPathChars) >= 0)
                    {
                        Output.WarningToConsole("Path Contains invalid characters!"); ;
                        checkedPath = RemoveInvalidCharsFromPath(checkedPath);
                    }
                    else
                    {
                        break;
                    }
                }
            }

            // Length is checked only after cleaning, so stripped quotes and removed characters
            // don't count toward the 260 limit.
            if (checkedPath.Length > 260) //defined max path length
            {
                Output.ErrorToConsole("Path exeeds the limit of 260 characters!"); ;
                return false; // Maximum path length for Windows is 260 characters
            }
            #endregion
            #region CheckPathForFiles
            // Any exception while checking or listing, such as denied access, makes the path count
            // as invalid instead of propagating.
            try
            {
                // A path to a single file fails here, as only directories are accepted.
                if (Directory.Exists(checkedPath))
                { //Check for .tay & .tas Files
                    // Only the top level of the directory is searched, and the suffix match is
                    // case-sensitive.
                    bool exist_tay_Files = Directory.EnumerateFiles(checkedPath).Any(a => a.EndsWith(".tay"));
                    bool exist_tas_Files = Directory.EnumerateFiles(checkedPath).Any(a => a.EndsWith(".tas"));
                    if (!exist_tay_Files)
                        Output.ErrorToConsole("No .tay-Files found. ");
                    else if (!exist_tas_Files)
                        Output.ErrorToConsole("No .tas-File found. ");
                    return exist_tay_Files && exist_tas_Files; //atleast 1 File needed!
                }
                else
                    return false;
            }
            catch
            {
                return false;
            }
            #endregion
        }

        /// <summary>
        /// Removes at most one leading and one trailing quote, so "\"\"a\"\"" becomes "\"a\""; the
        /// loop in IsValidFilePath calls it again for the rest.
        /// </summary>
        public static string RemoveQuotesFromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            if (path.StartsWith("\"") || path.StartsWith('"'))
                path = path.Substring(1);
            if (path.EndsWith("\"") || path.EndsWith('"'))
                path = path.Substring(0, path.Length - 1);
            return path;
        }

        public static string RemoveInvalidCharsFromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            // Strips every character that is invalid in a path.
            char[] invalidPathChars = Path.GetInvalidPathChars();
            return new string(path.Where(c => !invalidPathChars.Contains(c)).ToArray());
        }

        /// <summary>
        /// Commas become dots before an invariant-culture parse, so "1,5" and "1.5" both give 1.5.
        /// Input that does not parse returns 0, the same as a real zero.
        /// </summary>
        public static float ParseStringToFloat(string value)
        {
            value = value.Replace(',', '.');
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var valueAsFloat))
                return valueAsFloat;
            return 0;
        }
    }
}
