namespace TwinCAT.Core
{
    using System;

    /// <summary>
    /// Exception thrown in the case that an asynchronous operation it still running
    /// </summary>
    [Serializable]
    public sealed class AsyncOperationAlreadyRunningException : TcErrorException
    {
        /// <summary>
        /// Fixed, non-localized message; there is no constructor that takes a custom one.
        /// </summary>
        public AsyncOperationAlreadyRunningException() : base("Asynchronous operation already running")
        {
        }
    }
}
