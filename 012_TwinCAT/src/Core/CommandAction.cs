namespace TwinCAT.Core
{
    using TwinCAT.PlugInFramework;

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
