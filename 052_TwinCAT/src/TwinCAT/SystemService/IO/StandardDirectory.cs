/*
 * Directory ids held in the upper 16 bits, the same bits as RemoteFileMode.Mask_Directory.
 */
namespace TwinCAT.SystemService.IO
{
    /// <summary>
    /// Standard directory type
    /// </summary>    
    public enum StandardDirectory : uint
    {
        Generic = 0x10000,
        BootProject = 0x20000,
        BootData = 0x30000,
        BootDir = 0x40000,
        TargetDir = 0x50000,
        ConfigDir = 0x60000,
        InstallDir = 0x70000,
        RepositoryDir = 0x80000,
        /// <summary>
        /// The values skip 0x90000 and 0xA0000; UserPath1 is 11 &lt;&lt; 16 = 0xB0000.
        /// </summary>
        UserPath1 = 0xB0000,
        UserPath2 = 0xC0000,
        UserPath3 = 0xD0000,
        UserPath4 = 0xE0000,
        UserPath5 = 0xF0000,
        UserPath6 = 0x100000,
        UserPath7 = 0x110000,
        UserPath8 = 0x120000,
        UserPath9 = 0x130000,
        /// <summary>
        /// 65535 lies in the lower word, outside the bits of All.
        /// </summary>
        None = 65535,
        All = 0xffff0000
    }
}
