namespace TwinCAT.IoT.Communication.File
{
    /// <summary>
    /// Kind of recorded data file; Tay and Csv map to the wrapped data objects.
    /// </summary>
    public enum TcIoTFile_DataFileType
    {
        Tay,
        Csv,
        Json,
        /// <summary>
        /// Names the callers use for the same kinds: recorded analytics (.tay) files and CSV files.
        /// </summary>
        File = Tay,
        History = Tay,
        CSV = Csv
    }
}
