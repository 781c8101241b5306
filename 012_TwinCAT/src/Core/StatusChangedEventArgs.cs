namespace TwinCAT.Core
{
    using System;

    /// <summary>
    /// Event arguments for progress status.
    /// </summary>
    public class StatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The new progress status.
        /// </summary>
        public readonly string Status;

        /// <summary>
        /// Initializes a new instance of the <see cref="TwinCAT.Core.StatusChangedEventArgs"/> class.
        /// </summary>
        /// <param name="newStatus">The progress status.</param>
        public StatusChangedEventArgs(string newStatus)
        {
            // The status is passed through unchanged; it may be null.
            Status = newStatus;
        }
    }
}
