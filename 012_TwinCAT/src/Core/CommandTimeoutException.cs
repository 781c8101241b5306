/*
 * Holds the commands involved in a timeout and the subset left unprocessed, each as a read-only
 * view over the caller's list.
 */
namespace TwinCAT.Core
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Exception thrown in the case of a command timeout.
    /// </summary>
    [Serializable]
    public sealed class CommandTimeoutException : ErrorException
    {
        public readonly ReadOnlyCollection<Command> NotProcessedCommands;
        public readonly ReadOnlyCollection<Command> Commands;
        /// <summary>
        /// Neither list may be null, because ReadOnlyCollection throws on a null list. The views
        /// wrap the lists passed in, so later changes to those lists show through.
        /// </summary>
        public CommandTimeoutException(string message, IList<Command> commands, IList<Command> notProcessedCommands)
            : base(message)
        {
            this.NotProcessedCommands = new ReadOnlyCollection<Command>(notProcessedCommands);
            this.Commands = new ReadOnlyCollection<Command>(commands);
        }
    }
}
