using System;
using System.IO;
using System.IO.Compression;
using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication.File;
/// <summary>
/// Writes a <see cref="TcIoTFile"/> to a compressed container file (.zip because it is the only one reliable available and could be set to no copression), including the symbol and data files.
/// </summary>
public class TcIoTContainerWriter : IDisposable
{
    /// <summary>
    /// Path to the new container file. Used when disposing thte writer.
    /// </summary>
    public string FilePath;
    private readonly string _tempDirectory;
    private readonly CompressionLevel _compressionLevel;
    private readonly TcIoTFileWriter _fileWriter;
    private bool _disposed;

    /// <summary>
    /// Get the initialized <see cref="TcIoTFileWriter"/>. This property may not be null.
    /// </summary>
    public TcIoTFileWriter FileWriter
    {
        get 
        {
            return _fileWriter;
        }
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="TcIoTContainerWriter"/> with a given container file path and symbol information. This sets a filepath, so no filepath needed when invoking Dispose
    /// </summary>
    /// <param name="containerFilePath">
    /// Path where the container file (.zip) will be created; Permaneltly set in the constructor.
    /// </param>
    /// <param name="symbolInfo">
    /// Symbol or structure information used to initialize the internal <see cref="TcIoTFileWriter"/>.
    /// </param>
    /// <param name="compressionLevel">
    /// Compression level  of the container file (recommanded is "NoCompression").
    /// </param>
    /// <param name="appendLayoutFolder">
    /// Passed on to the internal <see cref="TcIoTFileWriter"/>.
    /// </param>
    public TcIoTContainerWriter(string containerFilePath, ITcIoTSymbolStream symbolInfo, CompressionLevel compressionLevel = CompressionLevel.NoCompression, bool appendLayoutFolder = false)
    {
        // May be empty here and set later through the public field. Dispose requires a non-empty
        // path by then.
        FilePath = containerFilePath;
        _tempDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        _compressionLevel = compressionLevel;

        Directory.CreateDirectory(_tempDirectory);

        // Everything written through FileWriter goes to the temporary folder. The container itself
        // is only built in Dispose.
        _fileWriter = new TcIoTFileWriter(_tempDirectory, symbolInfo, appendLayoutFolder);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TcIoTContainerWriter"/> with a given symbol information, no filepath. <see cref="FilePath"/> must be set before disposing.
    /// </summary>
    /// <param name="symbolInfo">
    /// Symbol or structure information used to initialize the internal <see cref="TcIoTFileWriter"/>.
    /// </param>
    /// <param name="compressionLevel">
    /// Compression level  of the container file (recommanded is "NoCompression").
    /// </param>
    ///  <param name="appendLayoutFolder">
    ///  Passed on to the internal <see cref="TcIoTFileWriter"/>.
    /// </param>
    public TcIoTContainerWriter(ITcIoTSymbolStream symbolInfo, CompressionLevel compressionLevel = CompressionLevel.NoCompression, bool appendLayoutFolder = false) : this(string.Empty, symbolInfo, compressionLevel, appendLayoutFolder)
    {
    }

    private void CleanupTempDirectory()
    {
        try
        {
            if (Directory.Exists(_tempDirectory))
            {
                Directory.Delete(_tempDirectory, recursive: true);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Releases the unmanaged resources used by the writer and deletes the temporary files.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                // Without a path the temporary data is discarded, and the exception is thrown
                // before _disposed is set, so a later Dispose call checks the path again.
                if (string.IsNullOrEmpty(FilePath))
                {
                    CleanupTempDirectory();
                    throw new InvalidOperationException("Container file path was not set before disposing.");
                }
                // Read before disposing the writer. The writer is disposed first so its files are
                // complete and closed before zipping.
                var folder = _fileWriter.Folder;
                _fileWriter.Dispose();
                if (System.IO.File.Exists(FilePath))
                {
                    // ZipFile.CreateFromDirectory throws when the destination exists, so an
                    // existing container at FilePath is replaced.
                    System.IO.File.Delete(FilePath);
                }
                // With includeBaseDirectory false, the folder's contents become the zip root
                // entries without the folder name itself.
                ZipFile.CreateFromDirectory(folder, FilePath, _compressionLevel, includeBaseDirectory: false);
                // Runs only after a successful zip. If zipping throws, the temporary folder
                // remains and _disposed stays false.
                CleanupTempDirectory();
            }
            _disposed = true;
        }
    }

    /// <summary>
    /// Releases the unmanaged resources used by the writer and deletes the temporary files.
    /// </summary>
    public void Dispose()
    {
        // Call the protected Dispose method with "true" because this is not a finalizer.
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
