using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace TwinCAT.IoT.Communication.File;
/// <summary>
/// Reads recorded data from a TwinCAT IoT container. Only <c>".zip"</c> is supportet, because that is the only one reliable available and could be set to no copression.
/// </summary>
public class TcIoTContainerReader : IDisposable
{
    private readonly string _tempDirectory;
    private bool _disposedValue;

    /// <summary>
    /// Decoder for binary directory entries produced by TwinCAT IoT verions &gt;= 1.6.4.1 .
    /// </summary>
    /// <remarks>
    /// Note that this entry is disposed along with the <see cref="TcIoTContainerReader"/>.
    /// </remarks>
    public TcIoTFile File { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="TcIoTContainerReader"/> by extracting a container to a temporary folder.
    /// </summary>
    /// <param name="containerFilePath">The path of a <c>".zip"</c> file produced by <see cref="TcIoTContainerWriter"/>.</param>
    public TcIoTContainerReader(string containerFilePath)
    {
        // A fresh GUID-named folder per reader, so concurrent readers never share extracted files
        // and extraction never meets existing entries.
        _tempDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(_tempDirectory);

        ZipFile.ExtractToDirectory(containerFilePath, _tempDirectory);

        // The first .tas found in any subfolder fixes the folder. Data files are then searched
        // only directly in that folder, not below it.
        string symbolFile = Directory.GetFiles(_tempDirectory, "*.tas", SearchOption.AllDirectories).FirstOrDefault();
        if (symbolFile == null)
        {
            throw new FileNotFoundException("The container does not contain a symbol file (.tas) .", "*.tas");
        }

        string folder = Path.GetDirectoryName(symbolFile);
        TcIoTFile_DataFileType dataFileType = DetectDataFileType(folder);

        File = new TcIoTFile(folder, true, true, false, false, -1, dataFileType);
    }

    private TcIoTFile_DataFileType DetectDataFileType(string directory)
    {
        var detectedFileTypes = new System.Collections.Generic.List<string>();

        if (Directory.GetFiles(directory, "*.tay", SearchOption.TopDirectoryOnly).Any())
            detectedFileTypes.Add(".tay");
        if (Directory.GetFiles(directory, "*.json", SearchOption.TopDirectoryOnly).Any())
            detectedFileTypes.Add(".json");
        if (Directory.GetFiles(directory, "*.csv", SearchOption.TopDirectoryOnly).Any())
            detectedFileTypes.Add(".csv");

        // Exactly one data file type is allowed. A mix throws rather than picking one, so the
        // order of the checks below never chooses between types.
        if (detectedFileTypes.Count > 1)
        {
            string foundCombo = string.Join(", ", detectedFileTypes);
            throw new InvalidDataException(
                $"The container includes a mix of data file types ({foundCombo}), which is not supported.");
        }

        if (detectedFileTypes.Contains(".tay"))
            return TcIoTFile_DataFileType.Tay;
        else if (detectedFileTypes.Contains(".json"))
            return TcIoTFile_DataFileType.Json;
        else if (detectedFileTypes.Contains(".csv"))
            return TcIoTFile_DataFileType.Csv;
        else
            throw new FileNotFoundException("The container does not contain any supported data files (.tay, .json, .csv).");
    }

    /// <summary>
    /// Releases the unmanaged resources used by the reader and deletes all temporary files.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            // File is disposed before the folder is deleted so that its open files inside the
            // folder are released first.
            if (disposing)
            {
                // Dispose temporal files.
                File?.Dispose();

                // Cleanup temporary dir.
                try
                {
                    // Deletion errors are swallowed, which can leave the temporary folder behind,
                    // but the reader is still marked disposed.
                    Directory.Delete(_tempDirectory, recursive: true);
                }
                catch (Exception)
                {
                }
            }
            _disposedValue = true;
        }
    }

    /// <summary>
    /// Releases the unmanaged resources used by the reader and deletes all temporary files.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
