using System;

namespace TwinCAT.Core
{
    /// <summary>
    /// Event arguments for any emitted error or exception.
    /// </summary>
    public class CommandErrorEventArgs : EventArgs
    {
        
        /// <summary>
        /// The command that the error hit with
        /// </summary>
        public readonly Command Command;
        /// <summary>
        /// Occured exception.
        /// </summary>
        public readonly Exception Exception;
        /// <summary>
        /// Starts as false, so errors are handled unless a handler opts out.
        /// </summary>
        private bool _ignoreError;

        /// <summary>
        /// Overloaded constructor.
        /// </summary>
        /// <param name="command">The command that the error hit with</param>
        /// <param name="ex">Occured exception.</param>
        public CommandErrorEventArgs(Command command, Exception ex)
        {
           this.Command = command;
           this.Exception = ex;
        }
        /// <summary>
        /// If this value is set to true, the recent error event should be ignored.
        /// </summary>
        public bool IgnoreError
        {
            get { return _ignoreError; }
            // Writable so an event handler can mark the error as ignored for whoever raised the
            // event.
            set { _ignoreError = value; }
        }

    }
    
}
