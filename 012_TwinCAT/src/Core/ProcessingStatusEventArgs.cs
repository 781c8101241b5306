using System;

namespace TwinCAT.Core
{
    /// <summary>
    /// <see cref="Command"/> start with processing EventArgs
    /// </summary>
    public class ProcessingStartedEventArgs : EventArgs
    {
        /// <summary>
        /// Command for this EventArgs
        /// </summary>
        public readonly Command Command;
        /// <summary>
        /// CommandAction for this EventArgs
        /// </summary>
        public readonly CommandAction Action;
        /// <summary>
        /// IProgressProvider for this EventArgs
        /// </summary>
        public readonly IProgressProvider Progress;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="command">The command object</param>
        /// <param name="action">The executing action</param>
        /// <param name="progress">Provider to show the progress</param>
        public ProcessingStartedEventArgs(Command command, CommandAction action, IProgressProvider progress)
        {
            // The three fields are readonly, so a handler cannot swap the command, action or
            // provider seen by later handlers.
            this.Command = command;
            this.Action = action;
            this.Progress = progress;
        }
    }

    /// <summary>
    /// <see cref="Command"/> processing completed EventArgs
    /// </summary>
    public class ProcessingFinishedEventArgs : ProcessingStartedEventArgs
    {
        /// <summary>
        /// CommandResult for this EventArgs
        /// </summary>
        public readonly CommandResult Result;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="command">Command for this EventArgs</param>
        /// <param name="result">CommandResult for this ProcessingFinishedEventArgs object</param>
        /// <param name="action">CommandAction for this EventArgs</param>
        /// <param name="progress">IProgressProvider for this EventArgs</param>
        public ProcessingFinishedEventArgs(Command command, CommandResult result, CommandAction action, IProgressProvider progress)
            : base(command, action, progress)
        {
            // Holds the result at the moment the event is raised; the command's own
            // ProcessingResult can change afterwards.
            this.Result = result;
        }
    }

	/// <summary>
	/// Provides data for the command status events of a command.
	/// </summary>
	public class ProcessingStatusChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Previous status.
		/// </summary>
		public readonly CommandAction OldStatus;

		/// <summary>
		/// Current status.
		/// </summary>
		public readonly CommandAction NewStatus;

		/// <summary>
		/// Command of the event.
		/// </summary>
		public readonly Command Command;

		/// <summary>
		/// The status provider.
		/// </summary>
		public readonly IProgressProvider Progress;

		/// <summary>
		/// Creates EventArguments.
		/// </summary>
		/// <param name="command">Command.</param>
		/// <param name="newStatus">New command status.</param>
		/// <param name="oldStatus">Previous command status.</param>
		/// <param name="progress">Progress provider.</param>
		public ProcessingStatusChangedEventArgs(Command command, CommandAction newStatus, CommandAction oldStatus, IProgressProvider progress)
		{
			// The constructor takes the new status before the old one, so swapped arguments still
			// compile; callers must keep this order.
			this.NewStatus = newStatus;
			this.OldStatus = oldStatus;
			this.Command = command;
			this.Progress = progress;
		}
	}
}
