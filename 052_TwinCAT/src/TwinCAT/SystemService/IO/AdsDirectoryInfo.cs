namespace TwinCAT.SystemService.IO
{
    /// <summary>
    /// Standard directory on TwinCAT target
    /// </summary>
    public sealed class AdsDirectoryInfo : AdsFileSystemInfo
    {
        /// <summary>
        /// Created only inside this assembly from a find-data record and its root path.
        /// </summary>
        internal AdsDirectoryInfo(WIN32_FIND_DATA data, string path) : base(data, path) { }
    }
}
