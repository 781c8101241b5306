namespace TwinCAT.Obreren
{
    /// <summary>
    /// Helper class for OBREREN operation status byte interpretation.
    /// </summary>
    public static class ObrerenOperationStatusHelper
    {
        /// <summary>
        /// Checks if the status indicates a busy operation (0x64 to 0xC8 = 100-200 decimal, or 0xFF).
        /// </summary>
        /// <param name="status">The status byte.</param>
        /// <returns>True if the operation is busy.</returns>
        public static bool IsBusy(byte status)
        {
            // 0xFF counts as busy but carries no progress, so GetBusyPercentage returns null for
            // it.
            return status >= 100 && status <= 200 || status == 0xFF;
        }

        /// <summary>
        /// Gets the busy percentage from a status byte.
        /// </summary>
        /// <param name="status">The status byte.</param>
        /// <returns>The percentage (0-100), or null if not in busy range.</returns>
        public static int? GetBusyPercentage(byte status)
        {
            if (status < 100 || status > 200)
                return null;
            // Maps the 100..200 range linearly to 0..100 percent; for example, 150 gives 50.
            return status - 100;
        }

        /// <summary>
        /// Checks if the status indicates an error (0x02 or 0x03).
        /// </summary>
        /// <param name="status">The status byte.</param>
        /// <returns>True if the status is an error.</returns>
        public static bool IsError(byte status)
        {
            return status == 0x02 || status == 0x03;
        }

        /// <summary>
        /// Checks if the status indicates completion (0x00 or 0x01).
        /// </summary>
        /// <param name="status">The status byte.</param>
        /// <returns>True if the operation is completed.</returns>
        public static bool IsCompleted(byte status)
        {
            // Bytes 0x04 to 0x63 and 0xC9 to 0xFE match none of the completed, error or busy
            // checks.
            return status <= 0x01;
        }
    }
}
