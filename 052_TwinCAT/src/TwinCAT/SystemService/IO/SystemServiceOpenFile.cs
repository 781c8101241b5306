/*
 * Numbered 1 to 19. Shifted left by 16, Generic to Tc3Repository and the user paths match
 * StandardDirectory values; for example, UserPath1 (11) becomes 0xB0000.
 */
namespace TwinCAT.SystemService.IO
{
    /// <summary>
    /// SystemService OpenFiles ModCode
    /// </summary>
    public enum SystemServiceOpenFile
    {
        Generic = 1,
        BootPrj = 2,
        BootData = 3,
        BootPath = 4,
        TargetPath = 5,
        ConfigPath = 6,
        Tc3Path = 7,
        Tc3Repository = 8,
        /// <summary>
        /// Values 9 and 10 have no StandardDirectory counterpart.
        /// </summary>
        LicensePath = 9,
        Tc3DataPath = 10,
        UserPath1 = 11,
        UserPath2 = 12,
        UserPath3 = 13,
        UserPath4 = 14,
        UserPath5 = 15,
        UserPath6 = 16,
        UserPath7 = 17,
        UserPath8 = 18,
        UserPath9 = 19
    }
}
