namespace TwinCAT.Core
{
    using System;

    /// <summary>
    /// Provides progress events.
    /// </summary>
    public interface IProgressEvents
    {
        /// <summary>
        /// Raised for a progress change
        /// </summary>
        event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        /// <summary>
        /// Raise for a change of the status text
        /// </summary>
        event EventHandler<StatusChangedEventArgs> StatusChanged;
    }
}
