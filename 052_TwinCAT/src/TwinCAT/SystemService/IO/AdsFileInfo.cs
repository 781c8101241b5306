using System.Diagnostics;

namespace TwinCAT.SystemService.IO;

/// <summary>
/// Represents a file on a remote target.
/// </summary>
[DebuggerDisplay("Name:{Name}, Path:{Path}, Length: {Length}, Mode:{Mode}")]
public sealed class AdsFileInfo : AdsFileSystemInfo
{
    /// <summary>
    /// Only the base class reads the find data and path; this class adds no state of its own.
    /// </summary>
    internal AdsFileInfo(WIN32_FIND_DATA data, string path) : base(data, path)
    {
    }
}
