using System.Data.SQLite;
using TwinCAT.Analytics.StorageProvider.Storage;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// Size and content counts of a file-based store folder.
    /// </summary>
    public interface IDataStorage_AlyFile
    {
        /// <summary>
        /// FolderPath
        /// </summary>
        string FolderPath { get; }

        /// <summary>
        /// FolderCount
        /// </summary>
        long FolderCount { get; }

        /// <summary>
        /// FileCount
        /// </summary>
        long FileCount { get; }

        /// <summary>
        /// Store_Size
        /// </summary>
        double Store_Size { get; }


    }

}
