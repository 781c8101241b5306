namespace TwinCAT;

using System;
using TwinCAT.Ads;
using System.ComponentModel;

/// <summary>
/// Converts the <see cref="PlatformID"/> to the <see cref="RTPlatform"/>
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class RTPlatformConverter
{
    /// <summary>
    /// Returns the corresponding <see cref="PlatformID"/>
    /// </summary>
    public static PlatformID ToPlatformID(RTPlatform rtPlatform)
    {
        switch (rtPlatform)
        {
            case RTPlatform.WinCE:
                return PlatformID.WinCE;
            case RTPlatform.WinNT:
                return PlatformID.Win32NT;
            case RTPlatform.Win32:
                return PlatformID.Win32Windows;
            case RTPlatform.MacOS:
                return PlatformID.MacOSX;
            // All Unix-like TwinCAT and general platforms collapse to PlatformID.Unix. The mapping
            // back through ToRTPlatform therefore cannot recover which one it was.
            case RTPlatform.TcBSD:
            case RTPlatform.TcRTOS:
            case RTPlatform.Linux:
            case RTPlatform.BSD:
                return PlatformID.Unix;
            // Unknown and any unlisted RTPlatform values map to Other.
            default:
#if NETFRAMEWORK
                // .NET Framework's OperatingSystem rejects Other: the unused Win32S stands for it (it maps back to Unknown).
                return PlatformID.Win32S;
#else
                return PlatformID.Other;
#endif
        }
    }

    /// <summary>
    /// Converts a platform id to the corresponding RTPlatform representation
    /// </summary>
    /// <param name="id">Native platform identifier</param>
    /// <returns>RTPlatform identifier</returns>
    public static RTPlatform ToRTPlatform(PlatformID id)
    {
        switch(id)
        {
            case PlatformID.Win32NT:
                return RTPlatform.WinNT;
            // Unix always maps back to TcBSD, even when it came from Linux, BSD or TcRTOS.
            case PlatformID.Unix:
                return RTPlatform.TcBSD;
            case PlatformID.MacOSX:
                return RTPlatform.MacOS;
            case PlatformID.Win32Windows:
                return RTPlatform.Win32;
            case PlatformID.WinCE:
                return RTPlatform.WinCE;
#if !NETFRAMEWORK
            case PlatformID.Other:
                return RTPlatform.Unknown;
#endif
            default:
                return RTPlatform.Unknown;
        }
    }

    /// <summary>
    /// Tries to parse the specified string representation of a platform id to its <see cref="RTPlatform"/> equivalent.
    /// </summary>
    /// <param name="versionString">platform id</param>
    /// <param name="rtPlatform">Out value representing platform of specified platform id if parse operation succeeds</param>
    /// <returns>True if versionString is parsed successfully, false otherwise.</returns>
    public static bool TryParseRTPlatform(string versionString, out RTPlatform rtPlatform)
    {
        // Comparisons are ordinal and ignore case, so "tc/bsd" matches. A null input compares
        // unequal to every literal and ends in Enum.TryParse.
        var com = StringComparer.OrdinalIgnoreCase;
        if(com.Compare(versionString, "TwinCAT/BSD") == 0 ||
           com.Compare(versionString, "TC/BSD") == 0)
        {
            rtPlatform = RTPlatform.TcBSD;
            return true;
        }

        if (com.Compare(versionString, "TwinCAT/RTOS") == 0 ||
           com.Compare(versionString, "TC/RTOS") == 0)
        {
            rtPlatform = RTPlatform.TcRTOS;
            return true;
        }

        if (com.Compare(versionString, "Linux") == 0)
        {
            rtPlatform = RTPlatform.Linux;
            return true;
        }

        if (com.Compare(versionString, "BSD") == 0)
        {
            rtPlatform = RTPlatform.BSD;
            return true;
        }

        // Anything not matched by name falls back to PlatformID names. For example, "Unix" yields
        // TcBSD through ToRTPlatform.
        if(TryParsePlatform(versionString, out PlatformID id))
        {
            rtPlatform = ToRTPlatform(id);
            return true;
        }

        rtPlatform = RTPlatform.Unknown;
        return false;
    }

    /// <summary>
    /// Tries to parse the specified string representation of a platform id to its <see cref="PlatformID"/> equivalant.
    /// </summary>
    /// <param name="versionString">platform id</param>
    /// <param name="platform">Out value representing platform of specified platform id if parse operation succeeds</param>
    /// <returns>True if versionString is parsed successfully, false otherwise.</returns>
    public static bool TryParsePlatform(string versionString, out PlatformID platform)
    {
        var com = StringComparer.OrdinalIgnoreCase;
        if (com.Compare(versionString, "TwinCAT/BSD") == 0 ||
           com.Compare(versionString, "TC/BSD") == 0)
        {
            platform = PlatformID.Unix;
            return true;
        }

        if (com.Compare(versionString, "TwinCAT/RTOS") == 0 ||
           com.Compare(versionString, "TC/RTOS") == 0)
        {
            platform = PlatformID.Unix;
            return true;
        }

        if (com.Compare(versionString, "Linux") == 0)
        {
            platform = PlatformID.Unix;
            return true;
        }

        if (com.Compare(versionString, "BSD") == 0)
        {
            platform = PlatformID.Unix;
            return true;
        }

        // Enum.TryParse is case-sensitive here and also accepts numeric strings. For example, "4"
        // parses as PlatformID 4, even for values without a named member.
        return Enum.TryParse<PlatformID>(versionString, out platform);
    }
}
