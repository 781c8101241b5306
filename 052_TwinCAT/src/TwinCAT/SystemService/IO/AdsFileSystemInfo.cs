using System;
using System.IO;

namespace TwinCAT.SystemService.IO
{
    /// <summary>
    /// A file or directory on a remote target, as its file search returned it.
    /// </summary>
    public abstract class AdsFileSystemInfo
    {
        private readonly WIN32_FIND_DATA _data;
        private readonly string _path;

        internal AdsFileSystemInfo(WIN32_FIND_DATA data, string path)
        {
            _data = data ?? throw new ArgumentNullException(nameof(data));
            _path = path ?? string.Empty;
        }

        /// <summary>
        /// Creates an <see cref="AdsDirectoryInfo"/> or an <see cref="AdsFileInfo"/>, as the record's attributes say.
        /// </summary>
        internal static AdsFileSystemInfo Create(WIN32_FIND_DATA data, string path)
            => (data.FileAttributes & FileAttributes.Directory) != 0 ? new AdsDirectoryInfo(data, path) : new AdsFileInfo(data, path);

        /// <summary>Gets the name of the file or directory.</summary>
        public string Name => _data.FileName;

        /// <summary>Gets the path of the directory that holds it.</summary>
        public string Path => _path;

        /// <summary>Gets the full path.</summary>
        public string FullName => System.IO.Path.Combine(_path, _data.FileName);

        /// <summary>Gets the size in bytes.</summary>
        public long Length => _data.FileSize;

        /// <summary>Gets the attributes.</summary>
        public FileAttributes Attributes => _data.FileAttributes;

        /// <summary>Gets the time of the last write (UTC).</summary>
        public DateTime LastWriteTime => _data.LastWriteTime;
    }
}
