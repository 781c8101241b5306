namespace TwinCAT.Core
{
    using System;

    /// <summary>
    /// Event arguments for progress indicators.
    /// </summary>
    public class ProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the progress percentage.
        /// </summary>
        /// <value>The progress percentage.</value>
        public readonly double ProgressPercentage;

        /// <summary>
        /// Initializes a new instance of the <see cref="TwinCAT.Core.ProgressChangedEventArgs"/> class.
        /// </summary>
        /// <param name="value">The progress percentage.</param>
        public ProgressChangedEventArgs(double value)
        {
            // Holds whatever the caller passes; ProgressIndicator passes the percentage.
            this.ProgressPercentage = value;
        }
    }
}
