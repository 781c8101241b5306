/*
 * Converts and combines path strings for a remote target; the methods keep no state.
 * CombineRemotePath, which RemotePaths calls for every path it builds, sends the base and each
 * part through CombinePosix. CombinePosix turns backslashes into slashes, rewrites a drive path
 * such as C:\x as /C:/x, and folds '.', '..' and empty segments into one forward-slash path.
 * ConvertToWindowsCommandPath goes the other way and turns such a /C:/x path back into C:\x.
 * RemoveFilenameIfPresent strips a trailing file name from a local path or a scheme URI, judging
 * by whether the last segment contains a dot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TwinCAT.Analytics.StorageProvider.Helper
{
    public static class PathHelper
    {
        /// <summary>
        /// changes the path from a sftp path to a windows command
        /// </summary>
        public static string? ConvertToWindowsCommandPath(string sftpPath)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(sftpPath)) return sftpPath;

            // flip separators only
            sftpPath = sftpPath.Replace('/', '\\');

            // remove leading backslash before a drive
            sftpPath = Regex.Replace(sftpPath, @"(?<=^|[^A-Za-z])\\([A-Za-z]:)", "$1");


            // Example: '/C:/TwinCAT/3.1' becomes '\C:\TwinCAT\3.1' after the flip, and the regex
            // then drops the backslash before 'C:' to give 'C:\TwinCAT\3.1'. Because of the
            // lookbehind, a backslash that follows a letter, as in 'x\C:', is kept.
            return sftpPath;
        }

        /// <summary>
        /// Combines remote path segments and normalizes the result for the given OS.
        /// </summary>
        public static string? CombineRemotePath(RemoteOsFamily os, string basePath, params string[] parts)
        {
            // A null base or null parts are treated as empty, so CombineRemotePath(os, null)
            // yields '.'.
            if (basePath == null) basePath = string.Empty;
            // The os argument does not affect the result: every family, Windows included, is
            // combined by CombinePosix, so a Windows drive path comes back as '/C:/...' with
            // forward slashes.
            if (parts == null) parts = Array.Empty<string>();
            // treat Unix, BSD, and Linux the same
            return CombinePosix(basePath, parts);
        }

        /// <summary>
        /// Parses the base into an absolute flag plus a segment list, applies each part to that
        /// list in order, and joins the list with '/'. Example: base 'C:\TwinCAT\3.1' with parts
        /// '..' and 'Functions' becomes '/C:/TwinCAT/3.1' with segments [C:, TwinCAT, 3.1]. The
        /// '..' removes '3.1' and 'Functions' is appended, giving '/C:/TwinCAT/Functions'.
        /// </summary>
        private static string CombinePosix(string basePath, params string[] parts)
        {
            // normalize input to posix with forward slashes
            basePath = NormalizeToPosix(basePath);
            // Only a path whose second character is ':' counts as a drive path. After conversion
            // it starts with '/', so it parses as absolute, and 'C:' is kept as an ordinary first
            // segment.
            if (IsWindowsPath(basePath))
            {
                basePath = ConvertWindowsPathToUnix(basePath);
            }
            var (wasAbsolute, segments) = ParsePosixBase(basePath);

            foreach (var rawPart in parts)
            {
                // A null part becomes empty and contributes nothing.
                var part = NormalizeToPosix(rawPart ?? string.Empty);
                if (IsWindowsPath(part))
                {
                    part = ConvertWindowsPathToUnix(part);
                }

                // new absolute part wipes the old base
                if (IsPosixAbsolute(part))
                {
                    // A later absolute part, including a drive path such as 'D:\x', discards
                    // everything before it: base '/a/b' with part 'D:\x' gives '/D:/x'.
                    wasAbsolute = true;
                    segments.Clear();
                }

                foreach (var seg in SplitPosix(part))
                {
                    // '.' is skipped, and '..' pops the last segment. At the root '..' is dropped,
                    // so '/a' plus '../..' gives '/'. The drive segment can be popped too: '/C:'
                    // plus '..' gives '/'.
                    if (seg.Length == 0 || seg == ".") continue;
                    if (seg == "..")
                    {
                        if (segments.Count > 0) segments.RemoveAt(segments.Count - 1);
                    }
                    else
                    {
                        segments.Add(seg);
                    }
                }
            }

            // With no segments left, an absolute result is '/' and a relative one is '.'.
            var joined = string.Join("/", segments);
            if (wasAbsolute)
            {
                return "/" + joined.TrimStart('/');
            }

            return joined.Length == 0 ? "." : joined;
        }

        /// <summary>
        /// Replaces backslashes with forward slashes and prefixes drive paths with a slash
        /// </summary>
        private static string ConvertWindowsPathToUnix(string windowsPath)
        {
            if (string.IsNullOrEmpty(windowsPath))
                return string.Empty;

            // Replace backslashes with forward slashes
            string result = windowsPath.Replace("\\", "/");

            // Prefix drive paths with a slash
            if (result.IndexOf(':') >= 0)
            {
                // Any colon triggers the leading slash. Callers only pass strings whose second
                // character is ':', so 'C:/x' becomes '/C:/x'. A path that already starts with
                // '/C:' fails IsWindowsPath and is not prefixed twice.
                result = $"/{result}";
            }

            return result;
        }

        private static string NormalizeToPosix(string path)
        {
            // Null becomes empty; only separators change, and segments are left as they are.
            return string.IsNullOrEmpty(path) ? string.Empty : path.Replace('\\', '/');
        }

        private static bool IsWindowsPath(string path)
        {
            // True only when the second character is a colon: 'C:' and 'C:/x' are true, while
            // '/C:/x' and 'x' are false.
            return !string.IsNullOrEmpty(path) && path.Length > 1 && path[1] == ':';
        }

        private static bool IsPosixAbsolute(string path)
        {
            return !string.IsNullOrEmpty(path) && path.StartsWith("/");
        }

        private static IEnumerable<string> SplitPosix(string path)
        {
            // Empty entries are dropped, so 'a//b/' splits into 'a' and 'b', and leading or
            // trailing slashes leave no empty segment.
            return path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static (bool absolute, List<string> segments) ParsePosixBase(string basePath)
        {
            // The absolute flag is read before splitting, because the split loses the leading
            // slash.
            var absolute = IsPosixAbsolute(basePath);
            var segs = new List<string>(SplitPosix(basePath));

            return (absolute, segs);
        }

        private static string CombineWindows(string basePath, params string[] parts)
        {
            // normalize base to windows with backslashes
            basePath = basePath.Replace('/', '\\');
            var state = ParseWindowsBase(basePath);

            foreach (var raw in parts)
            {
                var part = (raw ?? string.Empty).Replace('/', '\\').Trim();

                // Absolute override semantics
                if (IsWindowsAbsolute(part))
                {
                    state = ParseWindowsBase(part);
                    continue;
                }

                foreach (var seg in SplitWindows(part))
                {
                    if (seg.Length == 0 || seg == ".") continue;
                    if (seg == "..")
                    {
                        if (state.Segments.Count > 0) state.Segments.RemoveAt(state.Segments.Count - 1);
                    }
                    else
                    {
                        state.Segments.Add(seg);
                    }
                }
            }

            return BuildWindowsPath(state);
        }

        private sealed class WindowsPathState
        {
            public WindowsRootKind Kind;
            public char DriveLetter;
            public string UncServer = "";
            public string UncShare = "";
            public List<string> Segments = new();
        }

        private enum WindowsRootKind { Relative, RootedNoDrive, DriveRooted, Unc }

        private static WindowsPathState ParseWindowsBase(string path)
        {
            path = path.Trim();
            var st = new WindowsPathState();

            if (string.IsNullOrEmpty(path))
            {
                st.Kind = WindowsRootKind.Relative;
                return st;
            }

            // UNC: \\server\share\rest
            if (path.StartsWith("\\\\") || path.StartsWith("//"))
            {
                var tokens = path.TrimStart('\\', '/').Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length >= 2)
                {
                    st.Kind = WindowsRootKind.Unc;
                    st.UncServer = tokens[0];
                    st.UncShare = tokens[1];
                    st.Segments.AddRange(tokens.Skip(2).Where(s => s != "."));
                    return st;
                }
                // Malformed UNC behaves like rooted
                st.Kind = WindowsRootKind.RootedNoDrive;
                st.Segments.AddRange(tokens.Where(s => s != "."));
                return st;
            }

            // Drive rooted: C:\...
            var m = Regex.Match(path, @"^\s*([A-Za-z]):[\\/]?");
            if (m.Success)
            {
                st.Kind = WindowsRootKind.DriveRooted;
                st.DriveLetter = char.ToUpperInvariant(m.Groups[1].Value[0]);
                var rest = path.Substring(m.Length);
                st.Segments.AddRange(rest.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Where(s => s != "."));
                return st;
            }

            // Rooted without drive: \Windows\System32
            if (path.StartsWith("\\") || path.StartsWith("/"))
            {
                st.Kind = WindowsRootKind.RootedNoDrive;
                var rest = path.TrimStart('\\', '/');
                st.Segments.AddRange(rest.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Where(s => s != "."));
                return st;
            }

            // Relative
            st.Kind = WindowsRootKind.Relative;
            st.Segments.AddRange(path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Where(s => s != "."));
            return st;
        }

        private static bool IsWindowsAbsolute(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (path.StartsWith("\\\\") || path.StartsWith("//")) return true;
            if (path.StartsWith("\\") || path.StartsWith("/")) return true;
            if (Regex.IsMatch(path, @"^\s*[A-Za-z]:")) return true;
            return false;
        }

        private static IEnumerable<string> SplitWindows(string path)
        {
            return (path ?? string.Empty).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string BuildWindowsPath(WindowsPathState s)
        {
            switch (s.Kind)
            {
                case WindowsRootKind.Unc:
                    var unc = @"\\" + s.UncServer + @"\" + s.UncShare;
                    return s.Segments.Count > 0 ? unc + @"\" + string.Join(@"\", s.Segments) : unc;

                case WindowsRootKind.DriveRooted:
                    var drive = $"{s.DriveLetter}:";
                    drive += @"\";
                    return s.Segments.Count > 0 ? drive + string.Join(@"\", s.Segments) : drive;

                case WindowsRootKind.RootedNoDrive:
                    return @"\" + string.Join(@"\", s.Segments);

                default:
                    return s.Segments.Count > 0 ? string.Join(@"\", s.Segments) : ".";
            }
        }

        private static bool LooksWindowsy(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (path.Contains('\\')) return true;
            if (Regex.IsMatch(path, @"^\s*[A-Za-z]:")) return true;
            if (path.StartsWith("\\\\") || path.StartsWith("//")) return true;
            return false;
        }

        /// <summary>
        /// Removes a trailing filename from a local or remote path.
        /// </summary>
        public static string RemoveFilenameIfPresent(string input)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(input)) return input;

            var original = input;
            string scheme = "";

            // Handle URI schemes (e.g. file://, sftp://)
            var schemeIndex = input.IndexOf("://", StringComparison.Ordinal);
            if (schemeIndex >= 0)
            {
                // The scheme and host are moved into a prefix, so only the path after the host is
                // examined below.
                int after = schemeIndex + 3;
                scheme = input.Substring(0, after);
                input = input.Substring(after);

                int slash = input.IndexOf('/');
                if (slash < 0) return original.TrimEnd('/'); // no path after scheme

                var hostpart = input.Substring(0, slash);
                scheme = scheme + hostpart + "/";
                input = input.Substring(slash + 1);
            }

            // If the path ends with "/", it's a directory, return as-is
            if (input.EndsWith("/"))
                return (scheme + input.TrimEnd('/')).TrimEnd('/');

            // Split directory and filename
            var lastSlash = input.LastIndexOf('/');
            // Only '/' separates segments here. With no slash, the whole input is the candidate
            // file name and the directory part is empty.
            string dir = lastSlash >= 0 ? input.Substring(0, lastSlash) : "";
            string filename = lastSlash >= 0 ? input.Substring(lastSlash + 1) : input;

            // If it "looks like" a file, discard it
            if (filename.Contains('.') && filename != "." && filename != ".." && !filename.EndsWith("."))
            {
                // Return directory with or without scheme
                return (dir.Length == 0) ? scheme.TrimEnd('/') : scheme + dir;
            }

            // Otherwise, keep everything (assume it's a directory)
            return original.TrimEnd('/');
        }
    }
}
