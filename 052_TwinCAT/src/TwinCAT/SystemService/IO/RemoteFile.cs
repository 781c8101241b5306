using System;
using System.IO;
using System.Text;
using System.Buffers.Binary;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.SystemService.Properties;
using TwinCAT.Utilities;

namespace TwinCAT.SystemService.IO
{
	/// <summary>   
    /// Represents an remote stream that can be used to read and write remote files on a TwinCAT target runtime.
	/// </summary>
	/// <remarks>
    /// The RemoteFile provides remote read and write access to file contents using the 
    /// <see cref="RemoteRead"/> and <see cref="RemoteWrite"/> methods.
	/// The read-and write-buffer size can be set with the constructor
	/// </remarks>
	public class RemoteFile : IDisposable
	{
		#region Fields
		/// <summary>
		/// Index groups of the system service file commands. Open passes the mode in the index
		/// offset, while read, write and close pass the handle returned by open.
		/// </summary>
		const int adsStreamReadEx = 122;
		const int adsStreamWriteEx = 123;
		const int adsOpenFileEx = 120;
		const int adsCloseFileEx = 121;

		/// <summary>
		/// Becomes Opened only after the target returns a handle. close() sets it back to Closed on
		/// every release path.
		/// </summary>
		private State state = State.Closed;

		private int _timeout = 5000;
		private int _readBufferSize = 2048;
		private int _writeBufferSize = 2048;

		private AmsNetId _netId;
		private IProgressProvider _progress;
		private IAdsConnection _connection;
		private bool _connectionOwned;

		/// <summary>
		/// Valid only while the state is Opened.
		/// </summary>
		private uint _handle;
		private string _remoteFileName = string.Empty;
        private RemoteFileMode _fileMode;
        private StandardDirectory _openFileService;

		/// <summary>
		/// Set only after Dispose(true) returns, so a close that throws leaves it false.
		/// </summary>
		private bool _disposed;
		#endregion

		#region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteFile"/> class.
        /// </summary>
        /// <param name="netID"><see cref="T:TwinCAT.Ads.AmsNetId"/> of the remote the target computer.The TCP Port of the 
        /// System Service is always 10000</param>
        public RemoteFile(AmsNetId netID)
			: this(netID, DefaultReadBufferSize, DefaultWriteBufferSize, -1, null)
		{
		}

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteFile"/> class.
        /// </summary>
        /// <param name="connection">system service connection</param>
        /// <param name="progress">progress object</param>
        public RemoteFile(IAdsConnection connection, IProgressProvider progress)
            : this(connection, DefaultReadBufferSize, DefaultWriteBufferSize, -1, progress)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteFile"/> class.
        /// </summary>
        /// <param name="netID"><see cref="T:TwinCAT.Ads.AmsNetId"/> of the remote the target computer.The TCP Port of the 
        /// System Service is always 10000</param>
        /// <param name="progress"></param>
        public RemoteFile(AmsNetId netID, IProgressProvider progress)
			: this(netID, DefaultReadBufferSize, DefaultWriteBufferSize, -1, progress)
		{
		}

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteFile"/> class.
        /// </summary>
        /// <param name="netID"><see cref="T:TwinCAT.Ads.AmsNetId"/> of the remote the target computer.The TCP Port of the 
        /// System Service is always 10000</param>
        /// <param name="timeout"></param>
        /// <param name="progress"></param>
        public RemoteFile(AmsNetId netID, int timeout, IProgressProvider progress)
			: this(netID, DefaultReadBufferSize, DefaultWriteBufferSize, timeout, progress)
		{
		}


        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteFile"/> class.
        /// </summary>
        /// <param name="netID"><see cref="T:TwinCAT.Ads.AmsNetId"/> of the remote the target computer.The TCP Port of the 
        /// System Service is always 10000</param>
        /// <param name="readBuffer">Stream read buffer size</param>
        /// <param name="writeBuffer">Stream write buffer size</param>
        /// <param name="timeout"></param>
        /// <param name="progress"></param>
        public RemoteFile(AmsNetId netID, int readBuffer, int writeBuffer, int timeout, IProgressProvider progress)
		{
			if (netID == null) 
				throw new ArgumentNullException(nameof(netID));
			// There is no connection yet; the first open creates one and owns it.
			_connection = null;
			_netId = netID;
			// A NullProgress stands in when none is given, so _progress is never null after
			// construction.
			_progress = progress ?? new NullProgress();

			// Set the buffer sizes
			_readBufferSize = readBuffer;
			_writeBufferSize = writeBuffer;
			// Shorter constructors pass -1. The value goes unchanged into the client created on
			// the first open.
			_timeout = timeout;
		}

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteFile"/> class.
        /// </summary>
        /// <param name="connection">A system service connection on port 10000.</param>
        /// <param name="readBuffer">Stream read buffer size</param>
        /// <param name="writeBuffer">Stream write buffer size</param>
        /// <param name="timeout"></param>
        /// <param name="progress"></param>
        public RemoteFile(IAdsConnection connection, int readBuffer, int writeBuffer, int timeout, IProgressProvider progress)
        {
            // A supplied connection must already be connected and must target the system service
            // port.
            if (!connection.IsConnected)
                throw new ClientNotConnectedException(connection);
            if (connection.Address.Port != (int)AmsPort.SystemService)
                throw new ConnectionException("Connection doesn't use the SystemService port!", connection.Address);
            // _connectionOwned stays false, so disposing this object leaves the caller's
            // connection open.
            _connection = connection;
            _netId = connection.Address.NetId;
            _progress = progress ?? new NullProgress();

            // Set the buffer sizes
            _readBufferSize = readBuffer;
            _writeBufferSize = writeBuffer;
            // The timeout argument is ignored here; Timeout reports the connection's own value.
            _timeout = connection.Timeout;
        }

        #endregion Constructors

		#region Properties

        /// <summary>
        /// NetId of the remote file
        /// </summary>
        public AmsNetId NetId { get { return _netId; } }

        /// <summary>
        /// Connection object
        /// </summary>
		public IAdsConnection Connection { get { return _connection; } }

        /// <summary>
        /// Open File handle
        /// </summary>
        public uint Handle { get { return _handle; } }

		/// <summary>
        /// Open file mode
		/// </summary>
        public RemoteFileMode FileMode { get { return _fileMode; } }

		/// <summary>
        /// Open file directory
		/// </summary>
        public StandardDirectory OpenFileService { get { return _openFileService; } }

		/// <summary>
        /// Client connection timeout
		/// </summary>
		public int Timeout { get { return _timeout; } }

		/// <summary>
		/// Create connection object if target is not already connected
		/// </summary>
		/// <returns></returns>
		protected virtual IAdsDisposableConnection CreateConnection()
		{
			// Only a connection made here is marked owned, so close() never shuts a connection the
			// caller supplied.
			if (_connection != null)
				throw new ConnectionException("Target already connected!", _connection.Address);
			var connection = new AdsClient();
			connection.Timeout = _timeout;
			connection.Connect(Address);
			_connection = connection;
			_connectionOwned = true;
            return connection;
		}

		/// <summary>
		/// Ensures connection is established
		/// </summary>
		protected void EnsureConnection()
		{
			// IsConnected only tests for a connection object, so a supplied connection counts even
			// if it has since dropped.
			if (!IsConnected) CreateConnection();
		}

		/// <summary>
		/// Gets a value indicating whether [is connected].
        /// </summary>
        /// <value>
		///   <c>true</c> if [is connected]; otherwise, <c>false</c>.
        /// </value>
        protected bool IsConnected { get { return _connection != null; } }

		#endregion

		#region Remote File open / close

        /// <summary>
        /// Opens a file on a remote device.
        /// </summary>
        /// <param name="remoteFileName">
        /// Name of the remote file that is opened.
        /// </param>
        /// <param name="fileMode">Specifies how the target operating system the file 
        /// should be opened (create file etc.).</param>
        /// <param name="pathInfo">Specifies the type of the target file directory the target file should be opened in 
        /// (standard, boot, config etc.).</param>
        /// <exception cref="ArgumentNullException">not null</exception>
        /// <exception cref="ArgumentException">not empty</exception>
        /// <exception cref="ObjectDisposedException">RemoteFile object was already disposed.<br />Value: RemoteFile</exception>
        /// <exception cref="TwinCAT.ClientNotConnectedException">RemoteFile</exception>
        /// <exception cref="ErrorException">File exists</exception>
        /// <exception cref="ErrorException">File object is already opened!</exception>
        /// <exception cref="ErrorException">Exception while reading from source file</exception>
        public void RemoteOpen(string remoteFileName, RemoteFileMode fileMode, StandardDirectory pathInfo)
		{
            if (remoteFileName == null)
                throw new ArgumentNullException(nameof(remoteFileName));
            // Only the exact empty string is rejected; names of whitespace still reach the target.
            if (remoteFileName == string.Empty)
                throw new ArgumentException();
            if (_disposed)
                throw new ObjectDisposedException("RemoteFile");
            // A failed open leaves the state Closed and the object usable for another attempt.
            // After a successful open the instance cannot be reopened, since Close also disposes.
            if (state == State.Opened)
                throw new ErrorException("File object is already opened!");

			// Progress restarts at 0 for each open, and close() sets it to 100.
			if (_progress != null) _progress.ProgressPercentage = 0;

			// Stored before the request, so these properties show the last attempted open even
			// when it fails.
			_remoteFileName = remoteFileName;
            _fileMode = fileMode;
            _openFileService = pathInfo;
			try
			{
				// This call is inside the try, so a failed connect is translated by
				// handleExceptions just like a failed open request.
				EnsureConnection();

                // On .NET 8 Encoding.Default is UTF-8, so the name is sent as UTF-8 bytes with no
                // terminator appended here.
                byte[] writeValue = Encoding.Default.GetBytes(remoteFileName);

                // Mode and directory travel together in the 32-bit index offset, joined by a
                // bitwise OR. Their values must occupy separate bits for the target to tell them
                // apart.
                uint openingMode = (uint)fileMode | (uint)pathInfo;

                var readResult = _connection.ReadWriteAsResult(
                    indexGroup: adsOpenFileEx,
                    indexOffset: openingMode,
                    readLength: sizeof(uint),
                    writeData: writeValue);
                readResult.ThrowOnError();

                // The target answers with a 4-byte little-endian handle. Every later read, write
                // and close sends it as the index offset.
                _handle = BinaryPrimitives.ReadUInt32LittleEndian(readResult.Data.Span);

                state = State.Opened;
            }
			catch (Exception e)
			{
                // handleExceptions always throws, so a failed open leaves the state Closed and
                // releases any connection this object created.
                handleExceptions(e, remoteFileName, 0);
			}
		}

        /// <summary>
        /// Opens a file on a remote device.
        /// </summary>
        /// <param name="remoteFileName">
        /// Name of the remote file that is opened.
        /// </param>
        /// <param name="fileMode">Specified how target operating system the file shoud be opened (create file etc.).</param>
        /// <param name="pathInfo">
        /// Specifies if the file should be opened in the standard, boot or config directory.
        /// </param>
        /// <param name="cancel">The cancel.</param>
        /// <exception cref="ArgumentNullException">not null</exception>
        /// <exception cref="ArgumentException">not empty</exception>
        /// <exception cref="ObjectDisposedException">RemoteFile object was already disposed.<br />Value: RemoteFile</exception>
        /// <exception cref="TwinCAT.ClientNotConnectedException">RemoteFile</exception>
        /// <exception cref="ErrorException">File exists</exception>
        /// <exception cref="ErrorException">File object is already opened!</exception>
        /// <exception cref="ErrorException">Exception while reading from source file</exception>
        public async Task<ResultValue<uint>> RemoteOpenAsync(string remoteFileName, RemoteFileMode fileMode, StandardDirectory pathInfo, CancellationToken cancel)
        {
            if (remoteFileName == null)
                throw new ArgumentNullException(nameof(remoteFileName));
            if (remoteFileName == string.Empty)
                throw new ArgumentException();
            if (_disposed)
                throw new ObjectDisposedException("RemoteFile");
            if (state == State.Opened)
                throw new ErrorException("File object is already opened!");

            if (_progress != null) _progress.ProgressPercentage = 0;

            _remoteFileName = remoteFileName;
            _fileMode = fileMode;
            _openFileService = pathInfo;

            var result = ResultReadWriteBytes.Empty;
            // This call is outside any try, so connection errors escape as thrown exceptions while
            // open errors come back in the result.
            EnsureConnection();

            byte[] writeValue = Encoding.Default.GetBytes(remoteFileName);

            uint openingMode = (uint)fileMode | (uint)pathInfo;

            result = await _connection.ReadWriteAsync(
                indexGroup: adsOpenFileEx,
                indexOffset: openingMode,
                readLength: sizeof(uint),
                writeData: writeValue,
                cancel: cancel).ConfigureAwait(false);
            // A failed open is reported only through the error code. State and handle keep their
            // previous values.
            if (result.Succeeded)
            {
                _handle = BinaryPrimitives.ReadUInt32LittleEndian(result.Data.Span);
                state = State.Opened;
            }

            // The handle is meaningful only when the error code signals success.
            return new ResultValue<uint>(result.ErrorCode, this._handle);
        }
        #endregion

        #region Remote File close

        /// <summary>
        /// Finalizes an instance of the <see cref="RemoteFile"/> class. 
        /// Use C# destructor syntax for finalization code. 
        /// This destructor will run only if the Dispose method does not get called. 
        /// It gives the RemoteFile class the opportunity to finalize. It is important 
        /// to note that objects may have trouble recovering certain valuable resources
        /// if their destructors are not called.
		/// </summary>
		~RemoteFile()
		{
			// Dispose(false) does nothing, so the remote handle is closed only by Dispose or
			// Close, never by the finalizer.
			Dispose(false);
		}

		/// <summary>
		/// Releases the unmanaged resources used by the RemoteFile and optionally 
		/// releases the managed resources.
		/// </summary>
		/// <param name="disposing">
        /// <b>true</b> to release both managed and unmanaged resources; 
		/// <b>false</b> to release only unmanaged resources.
		/// </param>
		/// <remarks>
		/// This method is called by the public 
		/// <see cref="RemoteFile.Dispose()">RemoteFile.Dispose()</see> or the Close methode.
		/// Calling it with <paramref name="disposing"/> set to <b>true</b> then it disposes 
		/// the object. 
		/// If disposing equals false, the method has been called by the runtime from inside the 
		/// finalizer and we should not reference other objects. 
		/// Only unmanaged resources can be disposed. 
        /// </remarks>
        protected void Dispose(bool disposing)
		{
            // Only the explicit path talks to the target, since a finalizer must not use other
            // managed objects.
            if (disposing)
			{
				try
				{
					// close the file (if opened)
                    if (state == State.Opened)
                    {
                        // The close request carries the handle in the index offset and sends no
                        // payload.
                        _connection.ReadWriteAsResult(
                            indexGroup: adsCloseFileEx,
                            indexOffset: _handle,
                            readLength: 0,
                            writeData: null).ThrowOnError();
                        state = State.Closed;
                    }
				}
                catch(Exception e)
                {
                    // handle exception if possible
                    handleExceptions(e, string.Empty, 0);
                }
				finally 
                {
					// This runs even when handleExceptions already called close(). The second call
					// finds an owned connection already cleared and only resets state and
					// progress.
					close();
				}
			}
		}

		/// <summary>
		/// Closes the file 
		/// </summary>
		public void Close()
		{
			// Close disposes the object. Afterwards the same instance cannot open another file,
			// and RemoteOpen throws ObjectDisposedException.
			Dispose();
		}

		/// <summary>
		/// Releases the file state, progress and an owned connection
		/// </summary>
		private void close()
		{
			// release all resources
			state = State.Closed;

			// remove progress 
			if (_progress != null) _progress.ProgressPercentage = 100;

			// close the owned connection
			if (_connection != null && _connectionOwned)
			{
				_connection.Close();
				// The owned client is both closed and disposed. Clearing the field makes
				// IsConnected report false.
				if (_connection is IDisposable d)
					d.Dispose();
				_connection = null;
			}
		}

		#endregion Remote File close

		#region Remote File Write

		/// <summary>
        /// Write a file to the remote device.
        /// </summary>
        /// <param name="sourceFile">
        /// Name of the file on the local computer that is uploaded to the remote device.
        /// </param>
        /// <returns>Bytes written.</returns>
        /// <exception cref="ArgumentNullException">not null</exception>
        /// <exception cref="ObjectDisposedException">RemoteFile object was already disposed.<br />Value: RemoteFile</exception>
        /// <exception cref="ErrorException">RemoteFile object is not opened yet</exception>
        /// <exception cref="ErrorException">File not exists</exception>
        /// <exception cref="ErrorException">Exception while reading from source file</exception>
        public long RemoteWrite(FileInfo sourceFile)
		{
            if (sourceFile == null)
                throw new ArgumentNullException(nameof(sourceFile));

            if (_disposed)
                throw new ObjectDisposedException("RemoteFile");

			if (state != State.Opened)
				throw new ErrorException("RemoteFile object is not opened yet");
            
			if (!sourceFile.Exists)
                throw new ErrorException(string.Format(CultureInfo.CurrentCulture,
                            TwinCAT.SystemService.Properties.Resources.UploadTargetFileCommand_FileNotExist_Error, sourceFile));

			// Used only to decide whether progress is reported; a length of 0 turns it off.
			var fileLength = sourceFile.Length;
            // The local file is closed when the transfer returns or throws.
            using (FileStream stream = sourceFile.OpenRead())
			{
                return RemoteWrite(stream, fileLength);
			}
		}

		/// <summary>
		/// Begins the remote write ref file info.
		/// </summary>
        /// <param name="sourceFile">The source file.</param>
        /// <param name="cancel">The cancel.</param>
        /// <returns></returns>
        public async Task<ResultValue<long>> RemoteWriteAsync(FileInfo sourceFile, CancellationToken cancel)
        {
            if (sourceFile == null)
                throw new ArgumentNullException(nameof(sourceFile));

            if (_disposed)
                throw new ObjectDisposedException("RemoteFile");

            if (state != State.Opened)
                throw new ErrorException("RemoteFile object is not opened yet");

            if (!sourceFile.Exists)
                throw new ErrorException(string.Format(CultureInfo.CurrentCulture,
                            TwinCAT.SystemService.Properties.Resources.UploadTargetFileCommand_FileNotExist_Error, sourceFile));

            long fileLength = sourceFile.Length;
            using (FileStream sourceStream = sourceFile.OpenRead())
            {
                // The using spans the await, so the local file stays open until the whole
                // asynchronous transfer ends.
                return await RemoteWriteAsync(sourceStream, fileLength, cancel).ConfigureAwait(false);
            }
        }

		/// <summary>
		/// Always uses the system service port.
		/// </summary>
		AmsAddress Address { get { return new AmsAddress(_netId, (int)AmsPort.SystemService); } }

        /// <summary>
        /// Write a file to the remote device.
        /// </summary>
        /// <param name="sourceStream">The source stream.</param>
        /// <param name="sourceFileSize">Size of the source file.</param>
        /// <returns>Bytes written.</returns>
        /// <exception cref="ArgumentNullException">not null</exception>
        /// <exception cref="ObjectDisposedException">RemoteFile object was already disposed.<br />Value: RemoteFile</exception>
        /// <exception cref="ArgumentNullException">not null</exception>
        /// <exception cref="ErrorException">RemoteFile object is not opened yet</exception>
        /// <exception cref="ErrorException">File not exists</exception>
        /// <exception cref="ErrorException">Exception while reading from source file</exception>
        public long RemoteWrite(Stream sourceStream, long sourceFileSize)
		{
            if (sourceStream == null)
                throw new ArgumentNullException(nameof(sourceStream));

            if (_disposed)
                throw new ObjectDisposedException("RemoteFile");

            if (sourceStream == null)
                throw new ArgumentNullException(nameof(sourceStream));

			if (state != State.Opened)
				throw new ErrorException("RemoteFile object is not opened yet");

			if (_connection == null)
				throw new TargetNotConnectedException(Address);

			byte[] readBytes = null;
			string progressText = string.Format(CultureInfo.CurrentCulture, 
                TwinCAT.SystemService.Properties.Resources.UploadTargetFileCommand_Status_Text, _remoteFileName, _netId);

			long bytesWritten = 0;
			// Every write starts at the beginning of the stream whatever its current position, so
			// the stream must be seekable. Its Length also drives the progress.
			sourceStream.Position = 0;
			// The reader is not disposed, because disposing a BinaryReader closes the stream it
			// wraps, and that stream belongs to the caller.
			var sourceReader = new BinaryReader(sourceStream);
			
			try
			{
				// Start the progress
				ProgressByteProvider byteProgress =
			        new ProgressByteProvider(progressText, sourceStream.Position, sourceStream.Length, _progress);

				// BinaryReader.ReadBytes returns fewer bytes than asked only at end of stream, so
				// a short chunk ends the loop. A 20000-byte stream with 8192-byte chunks is sent
				// as 8192, 8192 and 3616 bytes. A 16384-byte stream needs a third read that
				// returns nothing.
				do
				{
					// Read from file system
					readBytes = sourceReader.ReadBytes(_writeBufferSize);
					// A zero-length read sends no request. This happens with an empty stream, or
					// with one whose length is an exact multiple of the chunk size.
					if (readBytes.Length > 0)
					{
						// Write to target
                        var writeResult = _connection.ReadWriteAsResult(
                            indexGroup: adsStreamWriteEx,
                            indexOffset: this._handle,
                            readLength: 0,
                            writeData: readBytes);
                        writeResult.ThrowOnError();
						// Only acknowledged chunks are counted, and on failure this count goes
						// into the error message. Progress uses the stream's position and length;
						// sourceFileSize only decides whether progress is reported.
						bytesWritten += readBytes.Length;

						// Update progress bar
						if (_progress != null && sourceFileSize > 0)
							byteProgress.SetPosition(sourceStream.Position, sourceStream.Length);

					}
				} while (readBytes.Length == _writeBufferSize);
				byteProgress.SetFinished();
			}
			catch (Exception e)
			{
                // handleExceptions always throws, so the return below runs only after a complete
                // transfer. A failed write leaves the state Closed.
                handleExceptions(e, _remoteFileName, bytesWritten);
			}
			return bytesWritten;
		}

        /// <summary>
        /// Begins the remote write ref stream.
        /// </summary>
        /// <param name="sourceStream">The source stream.</param>
        /// <param name="sourceFileSize">Size of the source file.</param>
        /// <param name="cancel">The cancel.</param>
        /// <returns></returns>
        public async Task<ResultValue<long>> RemoteWriteAsync(Stream sourceStream, long sourceFileSize, CancellationToken cancel)
        {
            if (sourceStream == null)
                throw new ArgumentNullException(nameof(sourceStream));

            if (_disposed)
                throw new ObjectDisposedException("RemoteFile");

            if (sourceStream == null)
                throw new ArgumentNullException(nameof(sourceStream));

            if (state != State.Opened)
                throw new ErrorException("RemoteFile object is not opened yet");

            if (_connection == null)
                throw new TargetNotConnectedException(Address);

            // Starts as success, so a transfer that never fails returns a success code with the
            // byte total.
            var result = ResultReadWriteBytes.CreateSuccess(Array.Empty<byte>());
            string progressText = string.Format(CultureInfo.CurrentCulture,
                TwinCAT.SystemService.Properties.Resources.UploadTargetFileCommand_Status_Text, _remoteFileName, _netId);

            long bytesWritten = 0;
            sourceStream.Position = 0;
            var sourceReader = new BinaryReader(sourceStream);

            // Start the progress
            ProgressByteProvider byteProgress =
                new ProgressByteProvider(progressText, sourceStream.Position, sourceStream.Length, _progress);

            var readBytes = Array.Empty<byte>();   
            do
            {
                // Read from file system
                readBytes = sourceReader.ReadBytes(_writeBufferSize);
                if (readBytes.Length > 0)
                {
                    // Write to target
                    var writeResult = await _connection.ReadWriteAsync(
                        indexGroup: adsStreamWriteEx,
                        indexOffset: this._handle,
                        readLength: 0,
                        writeData: readBytes,
                        cancel).ConfigureAwait(false);
                    // A failed chunk ends the transfer without an exception. The state stays
                    // Opened, and the bytes sent before it are returned together with the error
                    // code.
                    if (writeResult.Failed)
                    {
                        result = writeResult;
                        break;
                    }
                    bytesWritten += readBytes.Length;

                    // Update progress bar
                    if (_progress != null && sourceFileSize > 0)
                        byteProgress.SetPosition(sourceStream.Position, sourceStream.Length);

                }
            } while (readBytes.Length == _writeBufferSize);
            // Also reached after a failed chunk, but not when the awaited call throws.
            byteProgress.SetFinished();

            return new ResultValue<long>(result.ErrorCode, bytesWritten);
        }
        #endregion

        #region Remote File Read
        /// <summary>
        /// Reads a file from the remote device.
        /// </summary>
        /// <param name="localTargetFile">
        /// Name of the file on the local computer to where the file should be read.
        /// Please note that the file that should be created must not exist. 
        /// TwinCAT will not override existing files.
        /// </param>
        /// <returns>Bytes Read.</returns>
        /// <exception cref="ArgumentNullException">not null</exception>
        /// <exception cref="ObjectDisposedException">RemoteFile object was already disposed.<br />Value: RemoteFile</exception>
        /// <exception cref="ErrorException">RemoteFile object is not opened yet</exception>
        /// <exception cref="ErrorException">File exists</exception>
        /// <exception cref="ErrorException">Exception while reading from source file</exception>
        public long RemoteRead(FileInfo localTargetFile)
		{
            if (localTargetFile == null)
                throw new ArgumentNullException(nameof(localTargetFile));

            if (_disposed)
                throw new ObjectDisposedException("RemoteFile");

			if (state != State.Opened)
				throw new ErrorException("RemoteFile object is not opened yet");

			// An existing local file is refused instead of being overwritten.
			if (localTargetFile.Exists)
                throw new ErrorException(string.Format(CultureInfo.CurrentCulture,
                        TwinCAT.SystemService.Properties.Resources.DownloadTargetFileCommand_FileAlreadyExist_Error, localTargetFile.FullName));
			
			// The file is created before any data is read, so a failed transfer leaves a partial
			// file behind.
			using (FileStream stream = localTargetFile.Create())
			{
				return RemoteRead(stream);
			}
		}

        /// <summary>
        /// Begins the remote read ref file info.
        /// </summary>
        /// <param name="localTargetFile">The local target file.</param>
        /// <param name="cancel">The cancel.</param>
        public async Task<ResultValue<long>> RemoteReadAsync(FileInfo localTargetFile, CancellationToken cancel)
        {
            if (localTargetFile == null)
                throw new ArgumentNullException(nameof(localTargetFile));

            if (_disposed)
                throw new ObjectDisposedException("RemoteFile");

            if (state != State.Opened)
                throw new ErrorException("RemoteFile object is not opened yet");

            if (localTargetFile.Exists)
                throw new ErrorException(string.Format(CultureInfo.CurrentCulture,
                        TwinCAT.SystemService.Properties.Resources.DownloadTargetFileCommand_FileAlreadyExist_Error, localTargetFile.FullName));

            using (FileStream stream = localTargetFile.Create())
            {
                return await RemoteReadAsync(stream, cancel).ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Reads a file from the remote device.
        /// </summary>
        /// <param name="targetStream">Stream to which the file should be read.</param>
        /// <returns>Bytes read.</returns>
        /// <exception cref="ArgumentNullException">not null</exception>
        /// <exception cref="ObjectDisposedException">RemoteFile object was already disposed.<br />Value: RemoteFile</exception>
        /// <exception cref="ArgumentNullException">not null</exception>
        /// <exception cref="ErrorException">RemoteFile object is not opened yet</exception>
        /// <exception cref="ErrorException">Exception while reading from source file</exception>
        public long RemoteRead(Stream targetStream)
		{
            if (targetStream == null)
                throw new ArgumentNullException(nameof(targetStream));

            if (_disposed)
                throw new ObjectDisposedException("RemoteFile");

            if (targetStream == null)
                throw new ArgumentNullException(nameof(targetStream));

			if (state != State.Opened)
				throw new ErrorException("RemoteFile object is not opened yet");

			if (_connection == null)
				throw new TargetNotConnectedException(Address);

			// Not disposed, because disposing the writer would close the caller's stream.
			var targetWriter = new BinaryWriter(targetStream);
            // Seeded with the buffer size so the loop makes at least one request.
            int readSize = _readBufferSize;
			string progressText = string.Format( TwinCAT.SystemService.Properties.Resources.DownloadTargetFileCommand_Status_Text, 
                    _remoteFileName, _netId);
            
            int alreadyRead = 0;
            // The remote size is never queried, so -1 is passed as the length on every progress
            // update.
            int unknownLength = -1;
			// Start the progress
			ProgressByteProvider progressBytes = new ProgressByteProvider(progressText, alreadyRead, unknownLength, _progress);

			// The loop ends on the first short read, so a full buffer means more data may follow.
			// With 8192-byte chunks a 20000-byte file takes reads of 8192, 8192 and 3616 bytes,
			// while a 16384-byte file needs a third read that returns 0 bytes.
			while (readSize == _readBufferSize)
			{
                ResultReadWriteBytes result = _connection.ReadWriteAsResult(
                    indexGroup: adsStreamReadEx,
                    indexOffset: this._handle,
                    readLength: this._readBufferSize,
                    writeData: System.ReadOnlyMemory<byte>.Empty);
                // This throws the ADS error directly instead of going through handleExceptions. A
                // failed read therefore leaves the state Opened and the connection in place,
                // unlike a failed synchronous write.
                result.ThrowOnError();
				
				// get the transfered bytes 
                readSize = result.ReadBytes;

				// Count readed bytes
				alreadyRead += readSize;

				// Write to target file
				targetWriter.Write(result.Data.Span);

				// Update progress bar
				progressBytes.SetPosition(alreadyRead, unknownLength);
				progressBytes.Update();
			}
            progressBytes.SetFinished();
            return alreadyRead;
		}

        /// <summary>
        /// Begins the remote read ref stream.
        /// </summary>
        /// <param name="targetStream">The target stream.</param>
        /// <param name="cancel">The cancel.</param>
        public async Task<ResultValue<long>> RemoteReadAsync(Stream targetStream, CancellationToken cancel)
        {
            if (targetStream == null)
                throw new ArgumentNullException(nameof(targetStream));

            if (_disposed)
                throw new ObjectDisposedException("RemoteFile");

            if (targetStream == null)
                throw new ArgumentNullException(nameof(targetStream));

            if (state != State.Opened)
                throw new ErrorException("RemoteFile object is not opened yet");

            if (_connection == null)
                throw new TargetNotConnectedException(Address);

            var targetWriter = new BinaryWriter(targetStream);
            int readSize = _readBufferSize;
            string progressText = string.Format(TwinCAT.SystemService.Properties.Resources.DownloadTargetFileCommand_Status_Text,
                    _remoteFileName, _netId);

            int alreadyRead = 0;
            int unknownLength = -1;
            // Start the progress
            ProgressByteProvider progressBytes = new ProgressByteProvider(progressText, alreadyRead, unknownLength, _progress);
            // If no request fails, the last successful read supplies the success code.
            ResultReadWriteBytes result = ResultReadWriteBytes.Empty;
            try
            {
                while (readSize == _readBufferSize)
                {
                    result = await _connection.ReadWriteAsync(
                        indexGroup: adsStreamReadEx,
                        indexOffset: this._handle,
                        readLength: this._readBufferSize,
                        writeData: System.ReadOnlyMemory<byte>.Empty,
                        cancel: cancel).ConfigureAwait(false);
                    // The failing request's data is neither written nor counted.
                    if (result.Failed)
                        break;

                    // get the transfered bytes 
                    readSize = result.ReadBytes;

                    // Count readed bytes
                    alreadyRead += readSize;

                    // Write to target file
                    targetWriter.Write(result.Data.Span);

                    // Update progress bar
                    progressBytes.SetPosition(alreadyRead, unknownLength);
                    progressBytes.Update();
                }
            }
            finally
            {
                // Runs even when the awaited call throws, so the progress is always finished.
                progressBytes.SetFinished();
            }
            // Returned even after a failure, together with the bytes written to the stream so far.
            return new ResultValue<long>(result.ErrorCode, alreadyRead);
        }
        #endregion

        /// <summary>
        /// Releases all resources used by this <see cref="T:RemoteFile"></see>.
        /// </summary>
        public void Dispose()
		{
			// Do not make this method virtual.
			// A derived class should not be able to override this method.
			if (!_disposed)
			{
				// Call the virtual dispose method. 
				// Pass true because managed and unmanaged resources can be disposed.
				Dispose(true);

				// This object will be cleaned up by the Dispose method. 
				// Therefore, you should call GC.SupressFinalize to 
				// take this object off the finalization queue 
				// and prevent finalization code for this object 
				// from executing a second time.
				GC.SuppressFinalize(this);

				// Update the disposed status.
				_disposed = true;
			}
		}

        #region private Methods

        /// <summary>
        /// Handles the exceptions.
        /// </summary>
        /// <param name="e">The <see cref="T:Exception"/> instance containing the exception data.</param>
        /// <param name="localFileName">error file</param>
        /// <param name="bytesTransfered">count of bytes</param>
        /// <exception cref="ErrorException">Error interpretation while reading file. bits transferd</exception>
        /// <exception cref="ErrorException">Interntal time out exception. FileTransfer. Cannot contact remote</exception>
        /// <exception cref="ErrorException">FileTransfer. File not found</exception>
        /// <exception cref="ErrorException">FileTransfer. Exception while writing to remote</exception>
        private void handleExceptions(Exception e, string localFileName, long bytesTransfered)
        {
            // Release first, so the state is Closed and an owned connection is gone before the
            // translated exception leaves.
            close();
            // Only ADS errors are translated. Anything else is rethrown after the release.
            if (e is AdsErrorException)
            {
                var ads = (AdsErrorException)e;
                // A client timeout maps to a cannot-contact error and DeviceNotFound maps to
                // file-not-found. Any other ADS code becomes a transfer error that carries the
                // byte count.
                if (ads.ErrorCode == AdsErrorCode.ClientSyncTimeOut)
                {
                    throw new ErrorException(string.Format(CultureInfo.CurrentCulture,
                                TwinCAT.SystemService.Properties.Resources.RemoteFile_Error_CannotContact, _netId, localFileName), ads);
                }
                else if (ads.ErrorCode == AdsErrorCode.DeviceNotFound)
                {
                    throw new ErrorException(string.Format(CultureInfo.CurrentCulture,
                                TwinCAT.SystemService.Properties.Resources.RemoteFile_Error_FileNotFound, _netId, localFileName), ads);
                }
                else
                {
                    throw new ErrorException(string.Format(CultureInfo.CurrentCulture,
                                TwinCAT.SystemService.Properties.Resources.RemoteFile_FileTransfer_Error, localFileName, _netId, bytesTransfered), ads);
                }
            }
            throw e;
        }
        #endregion

		/// <summary>
		/// File state
		/// </summary>
		private enum State
		{
            /// <summary>
            /// File Closed
            /// </summary>
            Closed = 0,
            /// <summary>
            /// File opened
            /// </summary>
			Opened = 1,
		}

		/// <summary>
        /// Gets the default size of the read buffer in bytes. 
        /// The default value 8192 bytes.
		/// </summary>
		public static int DefaultReadBufferSize = 8192;

        /// <summary>
        /// Gets the default size of the write buffer in bytes. 
        /// The default value 8192 bytes.
		/// </summary>
		public static int DefaultWriteBufferSize = 8192;
	}
}
