/*
 * Holds an operating system version in a sequentially laid out Unicode class so it can be copied
 * byte for byte into native memory; GetCurrentOSVersion fills it from Environment.OSVersion and
 * stores the native size in the first field.
 */
using System;
using System.Runtime.InteropServices;

namespace TwinCAT.Ads.Native
{
    /// <summary>
    /// The operating system version as carried by the UDP discovery "TargetOs" tag.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class OSVersionInfo
    {
        public int dwOSVersionInfoSize;
        public int dwMajorVersion;
        public int dwMinorVersion;
        public int dwBuildNumber;
        public int dwPlatformId;
        /// <summary>
        /// Marshalled as an inline buffer of 128 Unicode characters, so longer strings are cut and
        /// the native size stays constant.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string versionString = string.Empty;

        /// <summary>The version of the running operating system.</summary>
        public static OSVersionInfo GetCurrentOSVersion()
        {
            var os = Environment.OSVersion;
            // The platform id is 2 only for Win32NT and 0 otherwise; on Unix the version string is
            // replaced by the fixed text Linux.
            var info = new OSVersionInfo
            {
                dwMajorVersion = os.Version.Major,
                dwMinorVersion = os.Version.Minor,
                dwBuildNumber = os.Version.Build,
                dwPlatformId = os.Platform == PlatformID.Win32NT ? 2 : 0,
                versionString = os.Platform == PlatformID.Unix ? "Linux" : os.VersionString,
            };
            // With five ints and the 128-char Unicode buffer this comes to 20 + 256 = 276 bytes,
            // whatever the string holds.
            info.dwOSVersionInfoSize = Marshal.SizeOf(info);
            return info;
        }
    }
}
