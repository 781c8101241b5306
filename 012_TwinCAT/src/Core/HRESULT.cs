namespace TwinCAT.Core
{
    /// <summary>
    /// Helpers for COM result codes.
    /// </summary>
    public static class HRESULT
    {
        /// <summary>
        /// Gets a value indicating whether the result code reports a failure (severity bit set).
        /// </summary>
        public static bool FAILED(int hr)
        {
            return hr < 0;
        }
    }
}
