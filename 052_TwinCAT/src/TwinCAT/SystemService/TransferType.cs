namespace TwinCAT.SystemService
{
    /// <summary>
    /// SystemService FileDownlaod/FileUpload transfer type
    /// </summary>
    public enum TransferType
    {
        /// <summary>
        /// Transfer Uploads (Remote->Local)
        /// </summary>
        Upload = 0,
        /// <summary>
        /// Transfer Downloads (Local->Remote)
        /// </summary>
        Download = 1
    }
}
