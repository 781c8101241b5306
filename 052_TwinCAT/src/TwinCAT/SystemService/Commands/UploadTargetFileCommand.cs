/*
 * Moves whole files between this machine and a target's file system through RemoteFile. The upload
 * opens the remote file for writing and copies either a caller's stream or a local file into it.
 * The download opens the remote file for reading into a MemoryStream through ReadTargetFileAsync,
 * which needs no command instance. Both commands convert the communication service's timeout to
 * milliseconds and throw at the first failing result. They call SetSucceeded only after every step
 * passed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.SystemService.IO;
using TwinCAT.Utilities.Commands;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Writes a stream or a local file to a file in a standard directory of a target, through its
    /// system service (<see cref="RemoteFile"/>). An existing target file is only replaced when
    /// <see cref="Overwrite"/> is set.
    /// </summary>
    public class UploadTargetFileCommand : CommunicationServiceCommand
    {
        /// <summary>
        /// These fields are protected so derived commands can read the target, name, directory and
        /// overwrite choice; the constructors set all of them except overwrite, which the Overwrite
        /// property sets.
        /// </summary>
        protected AmsNetId netId;
        protected string targetFileName;
        protected StandardDirectory directory;
        protected bool overwrite;
        /// <summary>
        /// Exactly one of _sourceStream and _sourceFile is non-null, depending on the constructor
        /// used; OnExecuteAsync takes the stream when it is set.
        /// </summary>
        private readonly Stream? _sourceStream;
        private readonly string? _sourceFile;
        private long _transferredBytes;

        /// <summary>
        /// The stream stays owned by the caller and is never disposed here; it is rewound and read
        /// up to its Length, so it has to be seekable.
        /// </summary>
        public UploadTargetFileCommand(AmsNetId netId, string targetFileName, Stream sourceStream, StandardDirectory directory, CommandContext context)
            : base("UploadTargetFileCommand", context)
        {
            this.netId = netId ?? throw new ArgumentNullException(nameof(netId));
            this.targetFileName = targetFileName ?? throw new ArgumentNullException(nameof(targetFileName));
            _sourceStream = sourceStream ?? throw new ArgumentNullException(nameof(sourceStream));
            this.directory = directory;
        }

        /// <summary>
        /// The local path is only checked for existence when the command runs, not at construction.
        /// </summary>
        public UploadTargetFileCommand(AmsNetId netId, string targetFileName, string sourceFile, StandardDirectory directory, CommandContext context)
            : base("UploadTargetFileCommand", context)
        {
            this.netId = netId ?? throw new ArgumentNullException(nameof(netId));
            this.targetFileName = targetFileName ?? throw new ArgumentNullException(nameof(targetFileName));
            _sourceFile = sourceFile ?? throw new ArgumentNullException(nameof(sourceFile));
            this.directory = directory;
        }

        public bool Overwrite
        {
            get => overwrite;
            set => overwrite = value;
        }

        /// <summary>Gets the number of bytes written.</summary>
        public long TransferredBytes => _transferredBytes;

        protected override async Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            // This check runs before any progress is reported or the remote file is opened, so a
            // missing local file fails without touching the target.
            if (_sourceFile != null && !File.Exists(_sourceFile))
            {
                throw new ErrorException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.UploadTargetFileCommand_FileNotExist_Error, _sourceFile));
            }
            WriteProgress(string.Format(CultureInfo.CurrentCulture, Properties.Resources.UploadTargetFileCommand_Status_Text, targetFileName, netId), progress);
            var mode = RemoteFileMode.Write | RemoteFileMode.Binary | (overwrite ? RemoteFileMode.Overwrite : 0);
            // The timeout is passed as whole milliseconds; for example, 5.5 s becomes 5500, and
            // any fraction of a millisecond is dropped by the int cast.
            using (var file = new RemoteFile(netId, (int)GetCommunicationService().CommunicationTimeout.TotalMilliseconds, progress))
            {
                var opened = await file.RemoteOpenAsync(targetFileName, mode, directory, cancel).ConfigureAwait(false);
                opened.ThrowOnError();
                // The local file is opened only after the remote open succeeded, so a refused
                // target leaves no local handle to clean up.
                Stream source = _sourceStream ?? File.OpenRead(_sourceFile!);
                try
                {
                    // Rewinding sends a caller's stream from its start, whatever was read before;
                    // a stream that cannot seek throws here.
                    source.Position = 0;
                    var written = await file.RemoteWriteAsync(source, source.Length, cancel).ConfigureAwait(false);
                    written.ThrowOnError();
                    // This value is set only after the write reported no error, so
                    // TransferredBytes stays 0 when any step fails.
                    _transferredBytes = written.Value;
                }
                finally
                {
                    // Only the stream opened from _sourceFile is disposed; a caller's stream
                    // remains open for its owner.
                    if (_sourceStream == null)
                    {
                        source.Dispose();
                    }
                }
            }
            // This line is reached only when no step threw, so a failure leaves the command
            // without success.
            SetSucceeded(true);
            return IsSucceeded;
        }
    }

    /// <summary>
    /// Reads a file in a standard directory of a target into memory, through its system service
    /// (<see cref="RemoteFile"/>).
    /// </summary>
    public class DownloadTargetFileCommand : CommunicationServiceCommand
    {
        protected AmsNetId netId;
        protected string targetFileName;
        protected StandardDirectory directory;
        /// <summary>
        /// This field holds the whole file from the last run and stays null until a run gets past
        /// ReadTargetFileAsync.
        /// </summary>
        private MemoryStream? _data;

        public DownloadTargetFileCommand(AmsNetId netId, string targetFileName, StandardDirectory directory, CommandContext context)
            : base("DownloadTargetFileCommand", context)
        {
            this.netId = netId ?? throw new ArgumentNullException(nameof(netId));
            this.targetFileName = targetFileName ?? throw new ArgumentNullException(nameof(targetFileName));
            this.directory = directory;
        }

        /// <summary>Gets the number of bytes read.</summary>
        public int TransferredBytes => (int)(_data?.Length ?? 0);

        /// <summary>Gets the data read (empty before a successful run).</summary>
        public byte[] Data => _data?.ToArray() ?? Array.Empty<byte>();

        protected override async Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            WriteProgress(string.Format(CultureInfo.CurrentCulture, Properties.Resources.DownloadTargetFileCommand_Status_Text, targetFileName, netId), progress);
            var data = await ReadTargetFileAsync(netId, targetFileName, directory, (int)GetCommunicationService().CommunicationTimeout.TotalMilliseconds, progress, cancel).ConfigureAwait(false);
            // _data is stored before OnDownloaded runs, so Data and TransferredBytes show the
            // bytes even if an override throws while parsing them; in that case SetSucceeded is
            // skipped.
            _data = data;
            // MemoryStream.ToArray copies the whole buffer whatever the stream position, so an
            // override receives an independent array.
            OnDownloaded(data.ToArray());
            SetSucceeded(true);
            return IsSucceeded;
        }

        /// <summary>Called with the data read.</summary>
        protected virtual void OnDownloaded(byte[] data)
        {
        }

        /// <summary>
        /// Reads <paramref name="fileName"/> in <paramref name="directory"/> of <paramref name="netId"/> into memory, through its
        /// system service (<see cref="RemoteFile"/>); throws where the file cannot be opened or read.
        /// </summary>
        internal static async Task<MemoryStream> ReadTargetFileAsync(AmsNetId netId, string fileName, StandardDirectory directory, int timeout,
            IProgressProvider progress, CancellationToken cancel)
        {
            // The stream is created outside the using block because it is returned to the caller;
            // only the RemoteFile is disposed, whether reading finishes or fails.
            var data = new MemoryStream();
            using (var file = new RemoteFile(netId, timeout, progress))
            {
                // The file is opened read-only in binary mode, and a failed open throws before any
                // read is attempted.
                var opened = await file.RemoteOpenAsync(fileName, RemoteFileMode.Read | RemoteFileMode.Binary, directory, cancel).ConfigureAwait(false);
                opened.ThrowOnError();
                // The read's error is thrown right after the read, so a caller never receives a
                // stream from a failed read.
                var read = await file.RemoteReadAsync(data, cancel).ConfigureAwait(false);
                read.ThrowOnError();
            }
            return data;
        }
    }
}
