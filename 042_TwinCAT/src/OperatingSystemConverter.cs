/*
 * Turns operating system descriptions into short display names, and parses short name strings back
 * into OperatingSystem2 values. Formatting dispatches on the TwinCAT platform and sends
 * Windows-family values through the PlatformID overload. That overload resolves Windows 10/11
 * builds against the shared s_windows10Versions table. Parsing first tries the same table and a
 * regex for the "Name (build.revision)" shape that the formatter emits, then falls back to an
 * ordered chain of prefix and exact-match tests. Both directions read the table, so an edit there
 * changes formatted names and parse results together.
 */
namespace TwinCAT;

using System;
using TwinCAT.Ads;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Converts the operating system identifiers
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class OperatingSystemConverter
{
    /// <summary>
    /// Returns a default short os version
    /// </summary>
    public static string ToShortVersionName(OperatingSystem2 os)
    {
        string result;
        // Windows-family platforms are formatted from the wrapped OperatingSystem, whose
        // PlatformID was set by RTPlatformConverter.ToPlatformID in the OperatingSystem2
        // constructor. TcBSD and TcRTOS keep only major and minor, so 13.0.2 gives "TcBSD 13.0".
        switch (os.Platform)
        {
            case RTPlatform.WinCE:
            case RTPlatform.WinNT:
            case RTPlatform.Win32:
                result = ToShortVersionName(os.OperatingSystem);
                break;
            case RTPlatform.TcBSD:
                result = $"TcBSD {os.Version.Major}.{os.Version.Minor}";
                break;
            case RTPlatform.TcRTOS:
                result = $"TcRTOS {os.Version.Major}.{os.Version.Minor}";
                break;
            default:
                // Other platforms, including Unknown, Linux and MacOS, fall back to "{platform}
                // {version}".
                result = os.VersionString;
                break;
        }

        return result;
    }

    /// <summary>
    /// Returns a default short os version
    /// </summary>
    public static string ToShortVersionName(OperatingSystem os)
    {
        string result;
        switch (os.Platform)
        {
            case PlatformID.Win32NT:
                var version = os.Version;
                // Major 10 covers both Win10 and Win11 names here, because the table stores all of
                // them as 10.0.build.
                if (version.Major == 10)
                {
                    // Matches on Build only and ignores the revision, so 10.0.19045.3803 yields
                    // "Win10 (22H2)". SingleOrDefault throws if two table entries share a build,
                    // so builds in the table must stay unique.
                    var shortName = s_windows10Versions.Where((kv) => kv.Value.Build == version.Build).Select((kv) => kv.Key).SingleOrDefault();
                    if (shortName == null)
                    {
                        // Builds that are not in the table are split at 22000: 10.0.22631.1 gives
                        // "Win11 (22631.1)", while 10.0.19050 gives "Win10 (19050)". Both strings
                        // have the shape that s_shortOSNameRegex parses back.
                        if (version.Build > 22000)
                        {
                            // Revision is -1 when the version has three parts, so the suffix is
                            // left off instead of printing ".-1".
                            if (version.Revision != -1)
                            {
                                shortName = $"Win11 ({version.Build}.{version.Revision})";
                            }
                            else
                            {
                                shortName = $"Win11 ({version.Build})";
                            }
                        }
                        else if (version.Build != -1)
                        {
                            if (version.Revision != -1)
                            {
                                shortName = $"Win10 ({version.Build}.{version.Revision})";
                            }
                            else
                            {
                                shortName = $"Win10 ({version.Build})";
                            }
                        }
                        else
                        {
                            // A Version built from major and minor only has Build -1, so new
                            // Version(10, 0) yields plain "Win10".
                            shortName = "Win10";
                        }
                    }
                    result = shortName;
                }
                else
                {
                    // Older NT versions map major/minor pairs to fixed names. Unlisted pairs such
                    // as 6.4 print as "Win6.4", formatted with the current culture.
                    if (version.Major == 6)
                    {
                        if (version.Minor == 0)
                        {
                            result = "Vista";
                        }
                        else if (version.Minor == 1)
                        {
                            result = "Win7";
                        }
                        else if(version.Minor == 2)
                        {
                            result = "Win8";
                        }
                        else if (version.Minor == 3)
                        {
                            result = "Win8.1";
                        }
                        else
                        {
                            result = string.Format(CultureInfo.CurrentCulture, "Win{0}.{1}", version.Major, version.Minor);
                        }
                    }
                    else if (version.Major == 5)
                    {
                        result = "XP";
                    }
                    else if (version.Major == 4)
                    {
                        result = "NT2000";
                    }
                    else if (version.Major == 3)
                    {
                        result = "NT";
                    }
                    else
                    {
                        result = string.Format(CultureInfo.CurrentCulture, "Win{0}.{1}", version.Major, version.Minor);
                    }
                }
                break;
            // CE versions print major and minor only, so 6.0 gives "CE6.0".
            case PlatformID.WinCE:
                var major = os.Version.Major;
                var minor = os.Version.Minor;
                result = string.Format(CultureInfo.CurrentCulture, "CE{0}.{1}", major, minor);
                break;
            case PlatformID.Win32Windows:
                var majorW = os.Version.Major;
                // Only majors 10 to 12 get the "Win98" name; other Win32Windows versions use
                // OperatingSystem.VersionString.
                if(majorW >= 10 && majorW <= 12)
                {
                    result = "Win98";
                }
                else
                {
                    result = os.VersionString;
                }
                break;
            default:
                result = os.VersionString;
                break;
        }
        return result;
    }

    /// <summary>
    /// Maps display names to full versions. Parsing reads it by name and formatting reads it by
    /// build number. Every entry has major 10, minor 0 and no revision.
    /// </summary>
    static Dictionary<string, Version> s_windows10Versions = new Dictionary<string, Version>()
    {
        {"Win10 (1507)", new Version(10,0,10240) },
        {"Win10 (1511)", new Version(10,0,10586) },
        {"Win10 (1607)", new Version(10,0,14393) },
        {"Win10 (1703)", new Version(10,0,15063) },
        {"Win10 (1709)", new Version(10,0,16299) },
        {"Win10 (1803)", new Version(10,0,17134) },
        {"Win10 (1809)", new Version(10,0,17763) },
        {"Win10 (1903-1)", new Version(10,0,18362) },
        {"Win10 (1903)", new Version(10,0,18363) },
        {"Win10 (2004)", new Version(10,0,19041) },
        {"Win10 (20H2)", new Version(10,0,19042) },
        {"Win10 (21H1)", new Version(10,0,19043) },
        {"Win10 (21H2)", new Version(10,0,19044) },
        {"Win10 (22H2)", new Version(10,0,19045) },
        {"Win11 (21H2)", new Version(10,0,22000) },
        {"Win11 (22H2)", new Version(10,0,22621) },
        {"Win11 (23H2)", new Version(10,0,25158) },
        {"Win11 (24H2)", new Version(10,0,26100) },
        {"Win11 (25H2)", new Version(10,0,26200) },
    };

    /// <summary>
    /// Matches a word, optional spaces, then a parenthesised build with an optional ".revision", as
    /// in "Win10 (19045.3803)". ExplicitCapture keeps only the named groups, so the optional dot
    /// group adds no numbered group.
    /// </summary>
    static Regex s_shortOSNameRegex = new Regex(@"^(?<name>\w+)\s*\((?<build>\d+)(\.(?<revision>\d+))?\)$", RegexOptions.Compiled | RegexOptions.ExplicitCapture);

    /// <summary>
    /// Converts the specified ADS response message into a <see cref="OperatingSystem2"/> instance.
    /// </summary>
    /// <param name="osShortVersion">message response</param>
    /// <param name="version">OS version</param>
    /// <returns>MS WIndows/ OS operating system version</returns>
    public static OperatingSystem2 ParseShortVersionString(string osShortVersion, Version version)
    {
        OperatingSystem2 os;
        // On failure this returns OperatingSystem2.Empty, an Unknown platform with version 0.0,
        // rather than null, so callers always get an instance.
        if (TryParseShortVersionString(osShortVersion, version, out os))
        {
            return os;
        }
        else
        {
            return OperatingSystem2.Empty;
        }
    }

    /// <summary>
    /// Tries to convert the specified ADS response message into a <see cref="OperatingSystem2"/> instance.
    /// </summary>
    /// <param name="osShortVersionString">message response</param>
    /// <param name="version">OS version</param>
    /// <param name="os">Out MS WIndows/ OS operating system version</param>
    /// <returns>True if parse operation was successful, false otherwise</returns>
    public static bool TryParseShortVersionString(string osShortVersionString, Version version, [NotNullWhen(true)] out OperatingSystem2? os)
    {
        os = null;
        // The table and regex check run first, so any "word (digits)" string becomes WinNT
        // 10.0.build whatever the leading word is. A null string throws from
        // Dictionary.TryGetValue before any prefix test runs.
        if (TryParseWindows10ShortVersionString(osShortVersionString, version, out os))
        {
            return true;
        }
        else if (osShortVersionString.StartsWith("Linux", StringComparison.OrdinalIgnoreCase))
        {
            // Only the Linux, MacOS and Windows Server tests ignore case. The other prefix tests
            // use the culture-sensitive, case-sensitive StartsWith, and the == tests need an exact
            // match.
            os = new OperatingSystem2(RTPlatform.Linux, version);
        }
        else if (osShortVersionString.StartsWith("MacOS", StringComparison.OrdinalIgnoreCase))
        {
            os = new OperatingSystem2(RTPlatform.MacOS, version);
        }
        else if (osShortVersionString.StartsWith("TC/BSD"))
        {
            os = new OperatingSystem2(RTPlatform.TcBSD, version);
        }
        else if (osShortVersionString.StartsWith("TwinCAT/BSD"))
        {
            os = new OperatingSystem2(RTPlatform.TcBSD, version);
        }
        else if (osShortVersionString.StartsWith("TC/RTOS"))
        {
            os = new OperatingSystem2(RTPlatform.TcRTOS, version);
        }
        else if (osShortVersionString.StartsWith("TwinCAT/RTOS"))
        {
            os = new OperatingSystem2(RTPlatform.TcRTOS, version);
        }
        else if (osShortVersionString.StartsWith("Windows 11"))
        {
            // Named Windows releases get fixed versions and discard the version argument. "Windows
            // 11" gets 11.0, not the 10.0.build form used in the table.
            os = new OperatingSystem2(RTPlatform.WinNT, new Version(11, 0));
        }
        else if (osShortVersionString.StartsWith("Windows 10"))
        {
            os = new OperatingSystem2(RTPlatform.WinNT, new Version(10, 0));
        }
        else if (osShortVersionString == "Win NT")
        {
            os = new OperatingSystem2(RTPlatform.WinNT, new Version(4, 0));
        }
        else if (osShortVersionString == "Win 2000")
        {
            os = new OperatingSystem2(RTPlatform.WinNT, new Version(5, 0));
        }
        else if (osShortVersionString == "Win XP" || osShortVersionString == "Microsoft Windows XP")
        {
            os = new OperatingSystem2(RTPlatform.WinNT, new Version(5, 1));
        }
        else if (osShortVersionString.StartsWith("Vista"))
        {
            os = new OperatingSystem2(RTPlatform.WinNT, new Version(6, 0));
        }
        else if (osShortVersionString.StartsWith("Windows 7"))
        {
            os = new OperatingSystem2(RTPlatform.WinNT, new Version(6, 1));
        }
        else if (osShortVersionString.StartsWith("Win7"))
        {
            os = new OperatingSystem2(RTPlatform.WinNT, new Version(6, 1));
        }
        else if (osShortVersionString.StartsWith("Windows 8.1"))
        {
            // "Windows 8.1" must be tested before "Windows 8", because it also starts with
            // "Windows 8" and would otherwise become 6.2.
            os = new OperatingSystem2(RTPlatform.WinNT, new Version(6, 3));
        }
        else if (osShortVersionString.StartsWith("Windows 8"))
        {
            os = new OperatingSystem2(RTPlatform.WinNT, new Version(6, 2));
        }
        else if (osShortVersionString == "Win CE (4.20)")
        {
            os = new OperatingSystem2(RTPlatform.WinCE, new Version(4, 2));
        }
        else if (osShortVersionString == "Win CE (5.0)")
        {
            os = new OperatingSystem2(RTPlatform.WinCE, new Version(5, 0));
        }
        else if (osShortVersionString == "Win CE (6.0)")
        {
            os = new OperatingSystem2(RTPlatform.WinCE, new Version(6, 0));
        }
        else if (osShortVersionString == "Windows CE")
        {
            // Generic CE, Embedded and Server names keep the caller's version, because the name
            // alone carries none.
            os = new OperatingSystem2(RTPlatform.WinCE, version);
        }
        else if (osShortVersionString == "Windows Embedded Standard")
        {
            os = new OperatingSystem2(RTPlatform.WinNT, version);
        }
        else if (osShortVersionString == "Windows Embedded Compact")
        {
            os = new OperatingSystem2(RTPlatform.WinCE, version);
        }
        else if (osShortVersionString.StartsWith("Windows Server", StringComparison.OrdinalIgnoreCase))
        {
            os = new OperatingSystem2(RTPlatform.WinNT, version);
        }
        else
        {
            // Unrecognised strings leave os null and return false.
            return false;
        }
        return true;
    }

    /// <summary>
    /// Resolves table names to their stored versions and builds a version from any regex match. The
    /// name group is never read, so "Win11 (22631)" and "Win10 (22631)" both give 10.0.22631.
    /// </summary>
    static bool TryParseWindows10ShortVersionString(string osShortVersionString, Version version, [NotNullWhen(true)] out OperatingSystem2? os)
    {
        Version osVersion;
        if (s_windows10Versions.TryGetValue(osShortVersionString, out osVersion))
        {
            os = new OperatingSystem2(RTPlatform.WinNT, osVersion);
            return true;
        }
        else
        {
            Match shortNamematch = s_shortOSNameRegex.Match(osShortVersionString);
            if (shortNamematch.Success)
            {
                var groups = shortNamematch.Groups;
                // The \d+ pattern guarantees digits, but a run too long for int makes int.Parse
                // throw OverflowException instead of returning false.
                var osBuild = int.Parse(groups["build"].Value);
                int? osRevision = null;
                string revisionVal = groups["revision"].Success ? groups["revision"].Value : null;
                if (revisionVal != null)
                {
                    osRevision = int.Parse(revisionVal);
                    osVersion = new Version(10, 0, osBuild, osRevision.Value);
                }
                else
                {
                    // Without a revision, the three-part constructor leaves Revision at -1, which
                    // ToShortVersionName treats as absent.
                    osVersion = new Version(10, 0, osBuild);
                }
                os = new OperatingSystem2(RTPlatform.WinNT, osVersion);
                return true;
            }

            os = null;
            return false;
        }
    }
}
