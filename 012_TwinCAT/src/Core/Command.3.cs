namespace TwinCAT.Core
{
    using TwinCAT.PlugInFramework;

    /// <summary>
    /// Indicates the status of a command 
    /// </summary>
    public enum CommandResult
    {
        /// <summary>Has not been processed</summary>
        NotProcessed = 0,
        /// <summary>
        /// Alias with the same value, so NotProcessed and None compare equal and format alike.
        /// </summary>
        None = NotProcessed,
        /// <summary> Was ok</summary>
        Ok,
        /// <summary>Failed</summary>
        Failed,
        /// <summary>Command was cancelled</summary>
        Canceled,
        /// <summary>Command timeout expired</summary>
        Timeout,
        /// <summary>Command is currently processed</summary>
        Processing,
        /// <summary>Command has been skipped</summary>
        Skipped
    }

    /// <summary>
    /// Indicates what was executed
    /// </summary>
    public enum CommandAction 
    {
        /// <summary>Command execution has stopped</summary>
        Stopped    = 0,
        /// <summary>Command has been executed</summary>
        Execute    = 1,
        /// <summary>Command has been undone. This means that the command was reset to 
        /// state before it has been executed</summary>
        Undo       = 2,
        /// <summary>Command has been skipped</summary>
        Skipped    = 3
    }
}
