using System.ComponentModel;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Indicates the operating system where the ADS router is running
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public enum RTPlatform
    {
        /// <summary>
        /// The unknown
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The none
        /// </summary>
        None = Unknown,

        /// <summary>
        /// The Privalix monolithic OS
        /// </summary>
        Privalix = 1,

        /// <summary>
        /// The Win ce operating system
        /// </summary>
        WinCE = 2,

        /// <summary>
        /// The Windows NT, Windows 32/64 bit
        /// </summary>
        WinNT = 3,

        /// <summary>
        /// The Win32, the base system of Win 64
        /// </summary>
        Win32 = 4,

        /// <summary>
        /// The Mac OSX or IOS
        /// </summary>
        MacOS = 5,

        /// <summary>
        /// The Privalix TcBSD monolithic OS
        /// </summary>
        TcBSD = 6,

        /// <summary>
        /// The Privalix TcRTOS OS
        /// </summary>
        TcRTOS = 7,

        /// <summary>
        /// The Linux OS
        /// </summary>
        Linux = 8,

        /// <summary>
        /// The BSD (Darwin kernel Unix)
        /// </summary>
        BSD = 9,
    }
}
