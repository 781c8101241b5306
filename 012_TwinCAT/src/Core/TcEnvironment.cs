namespace TwinCAT.Core 
{
    using System;

    /// <summary>
    /// Fallback class if .NET 4.0 Environment class is not present.
    /// </summary>
    public static class TcEnvironment
    {
        /// <summary>
        /// Indicates the current process is running on a 64-bit operating system.
        /// </summary>
        public static bool Is64BitOperatingSystem
        {
            // Describes the OS, not the process; a 32-bit process on a 64-bit OS returns true.
            get
            {
                return Environment.Is64BitOperatingSystem;
            }
        }

        /// <summary>
        /// The platform read by IsWindows is taken from here.
        /// </summary>
        public static OperatingSystem OSVersion
        {
            get
            {
                return Environment.OSVersion;
            }
        }

        /// <summary>
        /// True for any Windows-family PlatformID, including WinCE and Xbox.
        /// </summary>
        public static bool IsWindows
        {
            get
            {
                PlatformID id = OSVersion.Platform;
                 if(id == PlatformID.Win32S || id == PlatformID.Win32Windows || id == PlatformID.Win32NT || id == PlatformID.WinCE || id == PlatformID.Xbox)
                 {
                    return true;
                 }
                 else
                 {
                    return false;
                 }
            }
        }

        /// <summary>
        /// Gets a value indicating whether [is wow64].
        /// </summary>
        /// <value><c>true</c> if [is wow64]; otherwise, <c>false</c>.</value>
        public static bool IsWow64
        {
            get
            {
                // True only for a 32-bit process on a 64-bit OS.
                return Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess;
            }
        }

        /// <summary>
        /// Indicates the current process is running on a 64-bit mode.
        /// </summary>
        public static bool Is64BitProcess
        {
            get
            {
                return Environment.Is64BitProcess;
            }
        }
    }
}
