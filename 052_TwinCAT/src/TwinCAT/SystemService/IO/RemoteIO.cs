using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.TypeSystem;

namespace TwinCAT.SystemService.IO
{
    /// <summary>
    /// Provides access to the different directories located on TwinCAT target.
    /// </summary>
    public class RemoteIO
    {
        /// <summary>
        /// Drive letter, without colon, used to build root paths in FindFiles; an empty or null
        /// name leaves the root path empty.
        /// </summary>
        private string _driveName;
        private bool _utf8;

        private IAdsConnection _connection;

        /// <summary>
        /// Cache of standard directories already resolved; entries are added on first success and
        /// never removed, so a folder that disappears on the target stays reported until a new
        /// instance is made.
        /// </summary>
        private Dictionary<StandardDirectory, AdsDirectoryInfo> _dict = new();
        private StringMarshaler _pathMarshaler = StringMarshaler.Default;

        /// <summary>
        /// Initializes a new instance of the RemoteIO class
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="driveName"></param>
        public RemoteIO(IAdsConnection connection, string driveName)
        {
            _connection = connection;
            _driveName = driveName;
        }


        /// <summary>
        /// Gets the standard drive containing the standard directories.
        /// </summary>
        public string DriveName => _driveName;

        /// <summary>
        /// Gets or sets a value indicating if UTF8 strings are used or not.
        /// </summary>
        public bool UTF8
        {
            get => _utf8;
            set
            {
                if (_utf8 != value)
                {
                    _utf8 = value;
                    // The marshaler is swapped together with the flag so every path sent
                    // afterwards uses the same encoding that calcIndexOffset announces through the
                    // UTF8 bit.
                    _pathMarshaler = _utf8 ? new StringMarshaler(System.Text.Encoding.UTF8, StringConvertMode.ZeroTerminated) : StringMarshaler.Default;
                }
            }
        }

        /// <summary>
        /// Gets the ADS connection.
        /// </summary>
        public IAdsConnection Connection => _connection;

        /// <summary>
        /// Order of this array is the order of the list returned by GetRootDirectories and
        /// GetRootDirectoriesAsync.
        /// </summary>
        private static StandardDirectory[] s_standardDirectories = new StandardDirectory[] {
        StandardDirectory.BootDir,
        StandardDirectory.BootProject,
        StandardDirectory.ConfigDir,
        StandardDirectory.Generic,
        StandardDirectory.InstallDir,
        StandardDirectory.RepositoryDir,
        StandardDirectory.TargetDir,
        StandardDirectory.UserPath1,
        StandardDirectory.UserPath2,
        StandardDirectory.UserPath3,
        StandardDirectory.UserPath4,
        StandardDirectory.UserPath5,
        StandardDirectory.UserPath6,
        StandardDirectory.UserPath7,
        StandardDirectory.UserPath8,
        StandardDirectory.UserPath9

    };


        /// <summary>
        /// Gets all available standard directories
        /// </summary>
        /// <returns>Return a list of available standard directories.</returns>
        public IList<AdsFileSystemInfo> GetRootDirectories()
        {
            // Directories that cannot be resolved are skipped rather than reported, so the list
            // can be empty but is never null.
            List<AdsFileSystemInfo> infos = new();
            foreach (var dir in s_standardDirectories)
            {
                if (this.TryGetRootDirectory(dir, out AdsDirectoryInfo? info))
                {
                    infos.Add(info);
                }
            }
            return infos.AsReadOnly();
        }

        /// <summary>
        /// Gets all available standard directories
        /// </summary>
        /// <param name="cancel">Can be used to cancel the wait.</param>
        /// <returns>Return a list of available standard directories.</returns>
        public async Task<ResultValue<IList<AdsFileSystemInfo>>> GetRootDirectoriesAsync(CancellationToken cancel)
        {
            List<AdsFileSystemInfo> ret = new();
            foreach (var dir in s_standardDirectories)
            {
                // Directories are queried one after another; a failed entry is skipped and its
                // error code is not surfaced, so the overall result always reports success.
                var rv = await this.GetRootDirectoryAsync(dir, cancel).ConfigureAwait(false);
                if (rv.Succeeded)
                {
                    ret.Add(rv.Value);
                }
            }
            return new ResultValue<IList<AdsFileSystemInfo>>(ret.AsReadOnly());
        }


        private bool TryGetRootDirectory(StandardDirectory dir,
            [NotNullWhen(true)] out AdsDirectoryInfo? info)
        {
            if (_dict.TryGetValue(dir, out info))
            {
                return true;
            }

            // An empty relative path makes FindFiles query the standard directory itself, with a
            // fixed 5000 ms timeout.
            var lret = this.TryGetFileSystemInfo(dir, "", 5000, out var fsInfo);
            // On failure fsInfo is null and the cast yields null, which matches the false return.
            info = (AdsDirectoryInfo)fsInfo;
            if (lret)
            {
                // Only successful lookups are cached, so a failed directory is queried again on
                // the next call.
                _dict.Add(dir, info);
            }

            return lret;
        }

        private async Task<ResultValue<AdsDirectoryInfo>> GetRootDirectoryAsync(StandardDirectory dir, CancellationToken cancel)
        {
            if (_dict.TryGetValue(dir, out AdsDirectoryInfo? info))
            {
                return new ResultValue<AdsDirectoryInfo>(info);
            }

            ResultValue<AdsFileSystemInfo> ret = await this.GetFileSystemInfoAsync(dir, "", cancel).ConfigureAwait(false);
            if (ret.Succeeded)
            {
                // Caching happens only on success; on failure ret.Value is null and the returned
                // result carries that null alongside the error code.
                _dict.Add(dir, (AdsDirectoryInfo)ret.Value);
            }

            return new ResultValue<AdsDirectoryInfo>(ret.ErrorCode, (AdsDirectoryInfo)ret.Value);
        }

        /// <summary>
        /// Rename a file.
        /// </summary>
        /// <param name="standardDirectory">Specifies the directory in which the file should be created.</param>
        /// <param name="sourcePath">Relative path of existing file.</param>
        /// <param name="targetPath">New name and relative path of the file.</param>
        /// <param name="overwrite">Indicates if an existing file should be overwritten.</param>
        /// <param name="timeout">Operation timeout in ms.</param>
        /// <returns>Returns information about success of failure.</returns>
        public AdsErrorCode Rename(StandardDirectory standardDirectory, string sourcePath, string targetPath, bool overwrite, int timeout)
        {
            // Bit 8 requests overwrite; without overwrite no extra bit is set, so the directory
            // bits stay intact. Note that the
            // directory value is used here directly, not through calcIndexOffset.
            var indexOffset = (uint)((overwrite ? 256 : 0) | (int)standardDirectory);

            // The setter applies the timeout only for the duration of this call and restores it on
            // dispose.
            using var timeout1 = new AdsTimeoutSetter(this._connection, timeout);
            var pathSize = _pathMarshaler.MarshalSize(sourcePath);
            var targetSize = this._pathMarshaler.MarshalSize(targetPath);

            // Both paths are packed back to back into one buffer: source first, then target, each
            // in its marshaled size including any terminator.
            var data = new byte[pathSize + targetSize];
            _ = this._pathMarshaler.Marshal(sourcePath, data.AsSpan(0, pathSize));
            _ = this._pathMarshaler.Marshal(targetPath, data.AsSpan(pathSize));
            var ret = this._connection.ReadWriteAsResult(132u, indexOffset, 0, data);

            return ret.ErrorCode;
        }

        /// <summary>
        /// Rename a file.
        /// </summary>
        /// <param name="standardDirectory">Specifies the directory in which the file should be created.</param>
        /// <param name="sourcePath">Relative path of existing file.</param>
        /// <param name="targetPath">New name and relative path of the file.</param>
        /// <param name="overwrite">Indicates if an existing file should be overwritten.</param>
        /// <param name="cancel">Can be used to cancel the wait.</param>
        /// <returns>Returns information about success of failure.</returns>
        public async Task<AdsErrorCode> RenameAsync(StandardDirectory standardDirectory, string sourcePath, string targetPath, bool overwrite,
            CancellationToken cancel)
        {
            // Same offset encoding as in Rename; both forms must stay in sync.
            var indexOffset = (uint)((overwrite ? 256 : 0) | (int)standardDirectory);
            var pathSize = this._pathMarshaler.MarshalSize(sourcePath);
            var targetSize = this._pathMarshaler.MarshalSize(targetPath);
            var data = new byte[pathSize + targetSize];
            _ = this._pathMarshaler.Marshal(sourcePath, data.AsSpan(0, pathSize));
            _ = this._pathMarshaler.Marshal(targetPath, data.AsSpan(pathSize));
            var ret = await this._connection.ReadWriteAsync(
                132u,
                indexOffset, 0,
                data, cancel).ConfigureAwait(false);

            return ret.ErrorCode;
        }

        /// <summary>
        /// Deletes a file in the given standard directory, blocking for at most timeout ms, and
        /// returns the protocol error code.
        /// </summary>
        public AdsErrorCode DeleteFile(StandardDirectory standardDirectory, string path, int timeout)
        {
            var indexOffset = this.calcIndexOffset(standardDirectory);

            using var timeout1 = new AdsTimeoutSetter(this._connection, timeout);
            var data = new byte[this._pathMarshaler.MarshalSize(path)];
            _ = this._pathMarshaler.Marshal(path, data);
            var ret = this._connection.ReadWriteAsResult(
                131u,
                indexOffset, 0,
                data);

            return ret.ErrorCode;
        }

        /// <summary>
        /// Deletes a file.
        /// </summary>
        /// <param name="standardDirectory">Specifies the directory in which the file/directory should be deleted.</param>
        /// <param name="path">Path of file that has to be deleted.</param>
        /// <param name="cancel">Can be used to cancel the wait.</param>
        /// <returns>Returns information about success of failure.</returns>
        public async Task<AdsErrorCode> DeleteFileAsync(StandardDirectory standardDirectory, string path,
            CancellationToken cancel)
        {
            var indexOffset = this.calcIndexOffset(standardDirectory);
            var data = new byte[this._pathMarshaler.MarshalSize(path)];
            _ = this._pathMarshaler.Marshal(path, data);
            var ret = await this._connection.ReadWriteAsync(131u,
                indexOffset, 0,
                data.AsMemory(), cancel).ConfigureAwait(false);

            return ret.ErrorCode;
        }


        public AdsErrorCode FileOpen(StandardDirectory standardDirectory, RemoteFileMode mode, string path, int timeout, out uint handle)
        {
            // Directory and open mode share one index offset, so their bits must not overlap.
            var indexOffset = (uint)standardDirectory | (uint)mode;

            // Handle is 0 whenever the open fails.
            handle = 0;

            using var timeout1 = new AdsTimeoutSetter(this._connection, timeout);
            var data = new byte[this._pathMarshaler.MarshalSize(path)];
            _ = this._pathMarshaler.Marshal(path, data);
            // Four bytes are requested back: the little-endian file handle on success.
            var ret = this._connection.ReadWriteAsResult(
                110u,
                indexOffset, 4,
                data);

            if (ret.Succeeded)
            {
                handle = BinaryPrimitives.ReadUInt32LittleEndian(ret.Data.Span);
            }

            return ret.ErrorCode;
        }


        /// <summary>
        /// Opens a file.
        /// </summary>
        /// <param name="standardDirectory">Specifies the directory that contains the file that should be opened.</param>
        /// <param name="mode">File open mode.</param>
        /// <param name="path">Path of file that has to be read.</param>
        /// <param name="cancel">Can be used to cancel the wait.</param>
        /// <returns>Returns information about success of failure and the handle of the file.</returns>
        public async Task<ResultHandle> FileOpenAsync(StandardDirectory standardDirectory, RemoteFileMode mode, string path,
            CancellationToken cancel)
        {
            var indexOffset = (uint)standardDirectory | (uint)mode;

            var data = new byte[this._pathMarshaler.MarshalSize(path)];
            _ = this._pathMarshaler.Marshal(path, data);
            var ret = await this._connection.ReadWriteAsync(110u,
                indexOffset, 4,
                data.AsMemory(), cancel).ConfigureAwait(false);

            uint handle = 0;
            if (ret.Succeeded)
            {
                handle = BinaryPrimitives.ReadUInt32LittleEndian(ret.Data.Span);
            }

            // The invoke id is passed through so the caller can correlate the request.
            return new ResultHandle(ret.ErrorCode, handle, ret.InvokeId);
        }

        /// <summary>
        /// Releases the specified file handle.
        /// </summary>
        /// <param name="handle">Close a file handle.</param>
        /// <param name="timeout">Operation timeout in ms.</param>
        /// <returns>Returns information about success of failure.</returns>
        public AdsErrorCode FileClose(uint handle, int timeout)
        {
            using var timeout1 = new AdsTimeoutSetter(this._connection, timeout);

            // The handle itself is sent as the index offset; no payload is needed.
            var ret = this._connection.ReadWriteAsResult(
                121u,
                handle, 0,
                Array.Empty<byte>());

            return ret.ErrorCode;
        }

        /// <summary>
        /// Releases the specified file handle.
        /// </summary>
        /// <param name="handle">Close a file handle.</param>
        /// <param name="cancel">Can be used to cancel the wait.</param>
        /// <returns>Returns information about success of failure.</returns>
        public async Task<AdsErrorCode> FileCloseAsync(uint handle,
            CancellationToken cancel)
        {
            var ret = await this._connection.ReadWriteAsync(121u,
                handle, 0,
                Memory<byte>.Empty, cancel).ConfigureAwait(false);

            return ret.ErrorCode;
        }

        /// <summary>
        /// Creates a subdirectory in the given standard directory, blocking for at most timeout ms.
        /// </summary>
        public AdsErrorCode CreateDirectory(StandardDirectory standardDirectory, string path, int timeout)
        {
            var indexOffset = this.calcIndexOffset(standardDirectory);

            using var timeout1 = new AdsTimeoutSetter(this._connection, timeout);
            var data = new byte[this._pathMarshaler.MarshalSize(path)];
            _ = this._pathMarshaler.Marshal(path, data);
            var ret = this._connection.ReadWriteAsResult(
                138u,
                indexOffset, 0,
                data);

            return ret.ErrorCode;
        }
        /// <summary>
        /// Creates a sub directory in one of the TwinCAT standard directories.
        /// </summary>
        /// <param name="standardDirectory">Specifies the directory in which the sub directory should be created.</param>
        /// <param name="path">Path of directory that has to be created.</param>
        /// <param name="cancel">Can be used to cancel the wait.</param>
        /// <returns>Returns information about success of failure.</returns>
        public async Task<AdsErrorCode> CreateDirectoryAsync(StandardDirectory standardDirectory, string path,
            CancellationToken cancel)
        {
            var indexOffset = this.calcIndexOffset(standardDirectory);
            var data = new byte[this._pathMarshaler.MarshalSize(path)];
            _ = this._pathMarshaler.Marshal(path, data);
            var ret = await this._connection.ReadWriteAsync(138u,
                indexOffset, 0,
                data.AsMemory(), cancel).ConfigureAwait(false);

            return ret.ErrorCode;
        }

        /// <summary>
        /// Deletes a directory in the given standard directory, blocking for at most timeout ms.
        /// </summary>
        public AdsErrorCode DeleteDirectory(StandardDirectory standardDirectory, string path, int timeout)
        {
            var indexOffset = calcIndexOffset(standardDirectory);

            using var timeout1 = new AdsTimeoutSetter(this._connection, timeout);
            var data = new byte[this._pathMarshaler.MarshalSize(path)];
            _ = this._pathMarshaler.Marshal(path, data);
            var ret = this._connection.ReadWriteAsResult(
                139u,
                indexOffset, 0,
                data);

            return ret.ErrorCode;
        }
        /// <summary>
        /// Deletes a directory.
        /// </summary>
        /// <param name="standardDirectory">Specifies the directory in which the directory should be created.</param>
        /// <param name="path">Path of directory that has to be deleted.</param>
        /// <param name="cancel">Can be used to cancel the wait.</param>
        /// <returns>Returns information about success of failure.</returns>
        public async Task<AdsErrorCode> DeleteDirectoryAsync(StandardDirectory standardDirectory, string path,
            CancellationToken cancel)
        {
            var indexOffset = calcIndexOffset(standardDirectory);
            var data = new byte[_pathMarshaler.MarshalSize(path)];
            _ = this._pathMarshaler.Marshal(path, data);
            var ret = await this._connection.ReadWriteAsync(139u,
                indexOffset, 0,
                data.AsMemory(), cancel);

            return ret.ErrorCode;
        }

        internal AdsErrorCode TryGetStatus(StandardDirectory standardDirectory, string path, int timeout, out AdsFileStatus? status)
        {
            var indexOffset = this.calcIndexOffset(standardDirectory);

            status = null;

            using var timeout1 = new AdsTimeoutSetter(this._connection, timeout);
            var data = new byte[this._pathMarshaler.MarshalSize(path)];
            _ = this._pathMarshaler.Marshal(path, data);
            // The reply is exactly AdsFileStatus.MarshalSize (36) bytes, decoded at offset 0.
            var ret = this._connection.ReadWriteAsResult(
                134u,
                indexOffset, AdsFileStatus.MarshalSize,
                data);

            if (ret.Succeeded)
            {
                var span = ret.Data.ToArray();
                status = new AdsFileStatus(span, 0);
            }

            return ret.ErrorCode;
        }
        internal async Task<ResultValue<AdsFileStatus?>> GetStatusAsync(StandardDirectory standardDirectory, string path,
            CancellationToken cancel)
        {
            var indexOffset = calcIndexOffset(standardDirectory);
            var data = new byte[this._pathMarshaler.MarshalSize(path)];
            _ = _pathMarshaler.Marshal(path, data);
            var ret = await this._connection.ReadWriteAsync(
                134u,
                indexOffset, AdsFileStatus.MarshalSize,
                data.AsMemory(), cancel).ConfigureAwait(false);
            AdsFileStatus? status = null;
            if (ret.Succeeded)
            {
                status = new AdsFileStatus(ret.Data.ToArray(), 0);
            }

            return new ResultValue<AdsFileStatus?>(ret.ErrorCode, status);
        }


        /// <summary>
        /// Indicates if a path in a standard directory exist or not.
        /// </summary>
        /// <param name="standardDirectory">Specifies the directory that should be checked.</param>
        /// <param name="path">Path of file or directory.</param>
        /// <param name="timeout">Operation timeout in ms.</param>
        /// <returns>Returns information about success of failure, when success 'true' if the path exist otherwise 'false'</returns>
        public bool Exist(StandardDirectory standardDirectory, string path, int timeout)
        {
            // Only existence is reported: a not-found result gives false, while other errors throw
            // from TryGetFileSystemInfo.
            AdsFileSystemInfo? fsInfo = null;
            return this.TryGetFileSystemInfo(standardDirectory, path, timeout, out fsInfo);
        }
        /// <summary>
        /// Indicates if a path in a standard directory exist or not.
        /// </summary>
        /// <param name="standardDirectory">Specifies the directory that should be checked.</param>
        /// <param name="path">Path of file or directory.</param>
        /// <param name="cancel">Can be used to cancel the wait.</param>
        /// <returns>Returns information about success of failure, when success 'true' if the path exist otherwise 'false'</returns>
        public async Task<ResultValue<bool>> ExistAsync(StandardDirectory standardDirectory, string path, CancellationToken cancel)
        {
            var ret = await this.GetFileSystemInfoAsync(standardDirectory, path, cancel).ConfigureAwait(false);
            bool found = false;

            if (ret.Succeeded)
            {
                found = true;
            }
            // found is true only on success; the error code is passed through unchanged otherwise.
            return new ResultValue<bool>(ret.ErrorCode, found);
        }

        /// <summary>
        /// Tries to get information of a single file system entry.
        /// </summary>
        /// <param name="standardDirectory">Specifies the directory that should be checked.</param>
        /// <param name="relativePath">Path of file or directory.</param>
        /// <param name="timeout">Operation timeout.</param>
        /// <param name="found">Found file or folder.</param>
        /// <returns>'true' when found otherwise 'false'</returns>
        public bool TryGetFileSystemInfo(StandardDirectory standardDirectory,
            string relativePath,
            int timeout,
            [NotNullWhen(true)] out AdsFileSystemInfo? found)
        {
            IList<AdsFileSystemInfo>? unfound = null;
            var ret = this.FindFiles(standardDirectory, relativePath, null, timeout, out unfound);

            // DeviceNotFound means no matching entry and yields false; any other error code
            // throws.
            switch (ret)
            {
                case AdsErrorCode.NoError:
                case AdsErrorCode.DeviceNotFound:
                    // Only the first entry is returned when the search matches several.
                    if (ret == AdsErrorCode.NoError && unfound != null && unfound.Count >= 1)
                    {
                        found = unfound[0];
                        return true;
                    }
                    found = null;
                    return false;

                default:
                    throw AdsErrorException.Create(ret);
            }
        }

        /// <summary>
        /// Gets information of a single filesystem entry.
        /// </summary>
        /// <param name="standardDirectory">Specifies the directory that should be checked.</param>
        /// <param name="path">Path of file or directory.</param>
        /// <param name="cancel">Can be used to cancel the wait.</param>
        /// <returns>'true' when found otherwise 'false'</returns>
        public async Task<ResultValue<AdsFileSystemInfo>> GetFileSystemInfoAsync(StandardDirectory standardDirectory, string path, CancellationToken cancel)
        {
            AdsFileSystemInfo? found = null;
            var ret = await this.FindFilesAsync(standardDirectory, path, null, cancel).ConfigureAwait(false);

            if (ret.Succeeded && ret.Value.Count >= 1)
            {
                found = ret.Value[0];
            }

            // On failure or an empty result the value is null despite the non-nullable type; check
            // Succeeded first.
            return new ResultValue<AdsFileSystemInfo>(ret.ErrorCode, found!);
        }


        /// <summary>
        /// Index-offset flags: the low 16 bits hold the open-path selector, bit 16 (65536) marks
        /// UTF-8 paths.
        /// </summary>
        struct FFILE_FLAGS
        {
            private uint _data;

            public FFILE_FLAGS(uint flags)
            {
                this._data = flags;
            }

            public FFILE_FLAGS(SystemServiceOpenFile openPath, bool utf8)
            {
                this._data = (uint)openPath;
                if (utf8)
                {
                    this._data |= 65536u;
                }
            }


            /// <summary>
            /// Masks the low 16 bits, so a selector above 65535 cannot be represented.
            /// </summary>
            public SystemServiceOpenFile OpenPath => (SystemServiceOpenFile)(this._data & 65535u);

            public bool UTF8 => (this._data & 65536u) != 0;

            public uint Data => this._data;

            public static implicit operator uint(FFILE_FLAGS flags) => flags.Data;
        }

        private uint calcIndexOffset(StandardDirectory standardDirectory)
        {
            // The open-path selector is taken from the upper 16 bits of the directory value, e.g.
            // 0x00050000 gives selector 5.
            var openFlag = (SystemServiceOpenFile)((uint)standardDirectory >> 16);
            return new FFILE_FLAGS(openFlag, this._utf8);
        }

        /// <summary>
        /// Gets a list of AdsFileSystemInfo entries.
        /// </summary>
        /// <param name="standardDirectory">Specifies the directory that should be checked.</param>
        /// <param name="relativePath">Relative Path like 'TwinCAT', or filter</param>
        /// <param name="filter">Can be used to filter file extension, like '*.pass' or ''</param>
        /// <param name="timeout">Maximal operation timeout.</param>
        /// <param name="found">List of file system informations.</param>
        /// <returns></returns>
        public AdsErrorCode FindFiles(StandardDirectory standardDirectory, string relativePath, string? filter,
            int timeout,
            out IList<AdsFileSystemInfo>? found)
        {
            AdsErrorCode result;
            AdsDirectoryInfo? stdDir = null;
            var rootPath = "";
            if (!string.IsNullOrEmpty(this.DriveName))
            {
                rootPath = this._driveName + ":\\";
            }
            var getStandardDirectory = false;
            var sd = standardDirectory.ToString();
            // An empty path and filter query the standard directory itself via the "." entry and
            // rename the result to the folder name.
            if (string.IsNullOrEmpty(relativePath) && string.IsNullOrEmpty(filter))
            {
                filter = ".";
                getStandardDirectory = true;
            }
            else if (TryGetRootDirectory(standardDirectory, out stdDir))
            {
                rootPath = Path.Combine(rootPath, sd);
                var dir = Path.GetDirectoryName(relativePath);
                if (!string.IsNullOrEmpty(relativePath) && dir != null)
                {
                    rootPath = Path.Combine(rootPath, dir);
                }
            }
            else
            {
                // Throws instead of returning an error code when the standard directory cannot be
                // resolved.
                throw new ErrorException($"Cannot get Standard Directory '{standardDirectory}'!");
            }

            var indexOffset = calcIndexOffset(standardDirectory);

            found = null;

            var files = new List<AdsFileSystemInfo>();
            using (var timeout1 = new AdsTimeoutSetter(_connection, timeout))
            {

                var path = relativePath;

                if (!string.IsNullOrEmpty(filter))
                {
                    // The filter is appended as the last path element, e.g. "TwinCAT" and "*.pass"
                    // give "TwinCAT\*.pass".
                    path = System.IO.Path.Combine(relativePath, filter);
                }
                var data = new byte[_pathMarshaler.MarshalSize(path)];
                _ = _pathMarshaler.Marshal(path, data);
                var ret = _connection.ReadWriteAsResult(
                    133u,
                    indexOffset,
                    AdsFindData.MarshalSize, data);
                result = ret.ErrorCode;

                //check if file is found.
                if (ret.Succeeded)
                {
                    // The first reply carries the search handle along with the first match; later
                    // replies reuse that handle as index offset.
                    AdsFindData infos = new(ret.Data.ToArray(), _connection.SymbolEncoding);
                    var foundHandle = infos.Handle;
                    var foundFile = infos.FindFileData.FileName;

                    if (getStandardDirectory)
                    {
                        infos.FindFileData.SetFileName(StandardDirectoryExtension.GetFolderName(standardDirectory));
                    }
                    files.Add(AdsFileSystemInfo.Create(infos.FindFileData, rootPath));

                    // Further matches are fetched until the server returns an error, which ends
                    // the search; that error code is then overwritten by the release result.
                    do
                    {
                        ret = _connection.ReadWriteAsResult(133u,
                            foundHandle,
                            AdsFindData.MarshalSize, Array.Empty<byte>());
                        result = ret.ErrorCode;

                        if (ret.Succeeded)
                        {
                            infos = new AdsFindData(ret.Data.ToArray(), _connection.SymbolEncoding);
                            foundFile = infos.FindFileData.FileName;
                            if (getStandardDirectory)
                            {
                                infos.FindFileData.SetFileName(StandardDirectoryExtension.GetFolderName(standardDirectory));
                            }
                            files.Add(AdsFileSystemInfo.Create(infos.FindFileData, rootPath));
                        }
                    } while (ret.Succeeded);

                    //Neccessary to tell server to release file handle.
                    byte[] handleData = BitConverter.GetBytes(foundHandle);
                    // The search handle is released even after the last match, and the returned
                    // code reflects this release, not the search.
                    result = _connection.WriteAsResult(111u, 0, handleData).ErrorCode;

                    // found stays null when the first search request fails.
                    found = files.AsReadOnly();
                }
            }

            return result;
        }

        /// <summary>
        /// Gets a list of AdsFileSystemInfo entries.
        /// </summary>
        /// <param name="standardDirectory">Specifies the directory that should be checked.</param>
        /// <param name="path">Relative Path like 'TwinCAT', or filter</param>
        /// <param name="filter">Can be used to filter file extension, like '*.pass' or ''</param>
        /// <param name="cancel">Can be used to cancel the wait.</param>
        /// <returns></returns>
        public async Task<ResultValue<IList<AdsFileSystemInfo>>> FindFilesAsync(StandardDirectory standardDirectory,
            string path,
            string? filter,
            CancellationToken cancel)
        {

            // Unlike FindFiles, the root path here is the resolved directory's name and no drive
            // prefix is added.
            var rootPath = "";
            var getStandardDirectory = false;

            if (string.IsNullOrEmpty(path) && string.IsNullOrEmpty(filter))
            {
                filter = ".";
                getStandardDirectory = true;
            }
            else
            {
                var res = await this.GetRootDirectoryAsync(standardDirectory, cancel).ConfigureAwait(false);
                if (res.Succeeded)
                {
                    AdsDirectoryInfo stdDir = res.Value;
                }
                else
                {
                    throw new ErrorException($"Cannot get Standard Directory '{standardDirectory}'!");
                }
                rootPath = res.Value.Name;
            }

            var indexOffset = calcIndexOffset(standardDirectory);

            var files = new List<AdsFileSystemInfo>();

            var p = path;
            if (!string.IsNullOrEmpty(filter))
            {
                p = Path.Combine(path, filter);
            }

            var pathData = new byte[this._pathMarshaler.MarshalSize(p)];
            _ = this._pathMarshaler.Marshal(p, pathData);

            var ret = await this._connection.ReadWriteAsync(133u, indexOffset,
                AdsFindData.MarshalSize, pathData.AsMemory(), cancel).ConfigureAwait(false);

            if (ret.Succeeded)
            {
                AdsFindData infos = new(ret.Data.ToArray(), _connection.SymbolEncoding);
                var foundHandle = infos.Handle;
                var foundFile = infos.FindFileData.FileName;

                if (getStandardDirectory)
                {
                    infos.FindFileData.SetFileName(StandardDirectoryExtension.GetFolderName(standardDirectory));
                }
                // The first entry gets rootPath as its root, like all later entries.
                files.Add(AdsFileSystemInfo.Create(infos.FindFileData, rootPath));

                do
                {
                    ret = await this._connection.ReadWriteAsync(133u, foundHandle,
                        AdsFindData.MarshalSize, ReadOnlyMemory<byte>.Empty, cancel).ConfigureAwait(false);

                    if (ret.Succeeded)
                    {
                        infos = new AdsFindData(ret.Data.ToArray(), _connection.SymbolEncoding);
                        foundFile = infos.FindFileData.FileName;

                        if (getStandardDirectory)
                        {
                            infos.FindFileData.SetFileName(StandardDirectoryExtension.GetFolderName(standardDirectory));
                        }
                        files.Add(AdsFileSystemInfo.Create(infos.FindFileData, rootPath));
                    }
                } while (ret.Succeeded);

                //Neccessary to tell server to release file handle.
                var result = ((await this._connection.WriteAsync(111u, 0,
                    BitConverter.GetBytes(foundHandle), cancel).ConfigureAwait(false)).ErrorCode,
                    files.AsReadOnly());

                return new ResultValue<IList<AdsFileSystemInfo>>(result.ErrorCode, result.Item2);
            }
            else
            {
                // On failure the value is null despite the non-nullable type.
                return new ResultValue<IList<AdsFileSystemInfo>>(ret.ErrorCode, null!); ;
            }
        }
    }
}
