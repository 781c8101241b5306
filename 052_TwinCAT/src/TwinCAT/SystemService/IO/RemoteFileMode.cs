/*
 * Flag bits for opening remote files, with the directory bits in the upper word.
 */
namespace TwinCAT.SystemService.IO
{
    /// <summary>
    /// Remote file open flags
    /// </summary>
    [System.Flags]
    public enum RemoteFileMode : uint
    {
        Read = 1,
        Write = 2,
        Append = 4,
        Plus = 8,
        Binary = 16,
        Text = 32,
        EnsureDirectory = 64,
        EnableDirectory = 128,
        Overwrite = 256,
        Reserved1 = 512,
        Reserved2 = 1024,
        Reserved3 = 2048,
        Reserved4 = 4096,
        Reserved5 = 8192,
        Reserved6 = 16384,
        Reserved7 = 32768,
        Mask_Directory = 0xffff0000,
        /// <summary>
        /// All is 1|2|4|8|16|32 = 63 (0x3F).
        /// </summary>
        All = Read | Write | Append | Plus | Binary | Text,        
        /// <summary>
        /// None is 0xFFFFFFFF &amp; ~0x3F = 0xFFFFFFC0, not zero: every bit outside All is set.
        /// </summary>
        None = 0xFFFFFFFF & ~All
    }
}
