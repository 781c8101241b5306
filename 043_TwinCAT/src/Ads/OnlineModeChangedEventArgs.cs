using System;
using TwinCAT.Services;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Represents the online mode changed event arguments.
    /// </summary>
    public class OnlineModeChangedEventArgs : EventArgs
    {
		/// <summary>
		/// Initializes a new instance of the <see cref="OnlineModeChangedEventArgs"/> class.
		/// </summary>
		/// <param name="oldMode">Old mode.</param>
		/// <param name="newMode">New mode.</param>
        public OnlineModeChangedEventArgs(OnlineModeType oldMode, OnlineModeType newMode)
        {
            // Both modes are kept as passed; nothing checks that they differ, so equal old and new
            // modes can be reported.
            this.OldMode = oldMode;
            this.NewMode = newMode; 
        }

        /// <summary>
        /// Old mode.
        /// </summary>
        public readonly OnlineModeType OldMode;

        /// <summary>
        /// New mode.
        /// </summary>
        public readonly OnlineModeType NewMode;
    }
}
