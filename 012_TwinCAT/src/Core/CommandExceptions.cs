namespace TwinCAT.Core
{
    using System;
    using System.Globalization;
    using TwinCAT.Core.Properties;

    /// <summary>
    /// 
    ///                               Command exception types:
    /// **************************************************************************
    /// CommandException :: TcErrorException
    ///     CommandUndoException
    ///     CommandRunningException
    /// NoProcessingResultException :: TcErrorException
    /// CancelWarningException :: TcWarningException
    /// CommandTimeoutException :: ErrorException
    /// </summary>

    #region CommandException
    
    [Serializable]
    public class CommandException : TcErrorException
    {
        /// <summary>
        /// Gives no message, so the base message is used while the failing command is still kept.
        /// </summary>
        protected CommandException(Command command)
        {
            this._command = command;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TwinCAT.Core.CommandException"/> class.
        /// </summary>
        /// <param name="command">The command that failed.</param>
        public CommandException(string message, Command command) : base(message)
        {
            this._command = command;
        }

        /// <summary>
        /// May be null if a caller passes null; nothing here checks it.
        /// </summary>
        Command _command = null;
        public Command Command
        {
            get { return this._command; }
        }
    }
    #endregion CommandException

    #region CommandUndoException
    /// <summary>
    /// Exception thrown in case of an undo exception
    /// </summary>
    [Serializable]
    public sealed class CommandUndoException : CommandException
    {
        /// <summary>
        /// The message is built from the command's name, so the command must not be null.
        /// </summary>
        public CommandUndoException(Command command) 
            : 
                base(OnCreateMessage(command), command)
        {
        }

        /// <summary>
        /// Static because it runs in the base constructor call, before the instance exists.
        /// </summary>
        static string OnCreateMessage(Command command)
        {
            return string.Format(CultureInfo.CurrentCulture, Resources.CommandUndoException_Message, command.Name);
        }
    }
    #endregion CommandUndoException

    #region CommandRunningException
    /// <summary>
    /// Exception thrown in a the case that an asynchronous command is still running.
    /// </summary>
    [Serializable]
    public sealed class CommandRunningException : CommandException
    {
        /// <summary>
        /// Builds a localized message from the command name, so the command must not be null.
        /// </summary>
        public CommandRunningException(Command command)
            : base(OnCreateMessage(command), command)
        {
        }

        /// <summary>
        /// Lets the caller give its own message in place of the resource text.
        /// </summary>
        public CommandRunningException(string message, Command command) : base(message, command)
        {}

        static string OnCreateMessage(Command command)
        {
            return string.Format(CultureInfo.CurrentCulture, Resources.CommandRunningException_Message, command.Name);
        }
    }
    #endregion CommandRunningException

    #region NoProcessingResultException
    /// <summary>
    /// Exception thrown in the case that a command has not been processed yet. This can
    /// be caused by e.g. a drop of the underlying communication service.
    /// </summary>
    [Serializable]
    public sealed class NoProcessingResultException : TcErrorException
    {
        /// <summary>
        /// Public readonly field, set once in either constructor.
        /// </summary>
        public readonly Command Command;

        /// <summary>
        /// The command must not be null, because its name is read to build the message.
        /// </summary>
        public NoProcessingResultException(Command command) : base(OnCreateMessage(command))
        {
            this.Command = command;
        }

        public NoProcessingResultException(string message, Command command) : base(message)
        {
            this.Command = command;
        }

        /// <summary>
        /// Called before the base constructor, so it can only use its argument.
        /// </summary>
        static string OnCreateMessage(Command command)
        {
            return string.Format(CultureInfo.CurrentCulture, Resources.NoProcessingResultException_Message, command.Name);
        }
    }
    #endregion NoProcessingResultException

    #region CancelWarningException
    /// <summary>
    /// Exception thrown in the case that a command has been cancelled.
    /// </summary>
    [Serializable]
    public sealed class CancelWarningException : TcWarningException
    {
        public readonly Command Command;
    
        /// <summary>
        /// Uses a general cancel message and leaves Command null.
        /// </summary>
        public CancelWarningException() : base(Resources.CancelWarningException_Message2)
        {
        }

        public CancelWarningException(string message) : base(message)
        {
            this.Command = null;
        }

        /// <summary>
        /// The command's name goes into the message, so the command must not be null.
        /// </summary>
        public CancelWarningException(Command command) : base(OnCreateMessage(command))
        {
            this.Command = command;
        }
    
        static string OnCreateMessage(Command command)
        {
            return string.Format(CultureInfo.CurrentCulture, Resources.CancelWarningException_Message, command.Name);
        }
    }
    #endregion CancelWarningException

    #region SingletonUsedException
    /// <summary>
    /// Exception thrown in the case that a singleton class has been instantiated twice.
    /// </summary>
    [Serializable]
    public sealed class SingletonAlreadyInstantiatedException : TcFatalErrorException
    {
        /// <summary>
        /// The message names the singleton type, so the type must not be null.
        /// </summary>
        public SingletonAlreadyInstantiatedException(Type singletonType) : base(OnCreateMessage(singletonType))
        {
        }
    
        static string OnCreateMessage(Type type)
        {
            return string.Format(CultureInfo.CurrentCulture, Resources.SingletonAlreadyInstantiatedException_Message, type.Name);
        }
    }
    #endregion SingletonUsedException

}
