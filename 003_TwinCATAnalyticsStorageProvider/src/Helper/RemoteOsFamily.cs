namespace TwinCAT.Analytics.StorageProvider.Helper
{
    /// <summary>
    /// Target OS family used for remote installation/packaging decisions.
    /// </summary>
    public enum RemoteOsFamily
    {
        /// <summary>
        /// Unknown is first and so is the default when the OS family is not set.
        /// </summary>
        Unknown,
        Windows,
        Linux,
        MacOS,
        BSD,
        Unix
    }
}
