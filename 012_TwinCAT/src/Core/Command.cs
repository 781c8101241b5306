using System;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.ComponentModel;
using System.Globalization;

using static TwinCAT.Core.CoreModule;
using TwinCAT.Core.Properties;

namespace TwinCAT.Core
{
    /// <summary>
    /// Provides typed access to a queued command.
    /// </summary>
    [DebuggerDisplay("ID = {id}, Name = {Name}, Result = {ProcessingResult}")]
    public abstract class Command
    {
        /// <summary>
        /// Next ID to be assigned to a created command
        /// </summary>
        protected static int currentId = 1;
        /// <summary>
        /// The ID for this Command
        /// </summary>
        protected int id;
        /// <summary>
        /// The command name
        /// </summary>
        protected string commandName;
        /// <summary>
        /// CommandContext for the command
        /// </summary>
        protected CommandContext commandContext = CommandContext.Empty;
        /// <summary>
        /// Indicates if the command can be skipped
        /// </summary>
        protected bool canSkipCommands;
        /// <summary>
        /// The command action of the command
        /// </summary>
        protected CommandAction commandProcessingStatus;
        /// <summary>
        /// Indicates whether a command is allowed to write status informations to the <see cref="IProgressProvider"/>.
        /// This flag can be used to disable status information writing for commands without changing their code. (<see langword="true"/>).
        /// </summary>
        protected bool allowStatusWrite = true;

        /// <summary>
        /// <see cref="ProgressStatusMode"/> to be used for guiding command status handling.
        /// </summary>
        protected ProgressStatusMode progressStatusMode = ProgressStatusMode.All;

        /// <summary>
        /// Description of command
        /// </summary>
        protected string descript;
        /// <summary>
        /// CommandResult of the command
        /// </summary>
        protected CommandResult processResult;
        /// <summary>
        /// Occured exception in command
        /// </summary>
        protected System.Exception ex;

        /// <summary>
        /// Constructor for <see cref="Command"/>.
        /// </summary>
        /// <param name="name">The name of the command</param>
        /// <param name="context">command context to be stored in the command</param>
        protected Command(string name, CommandContext context)
        {
            // A null or empty name is rejected, because the name also seeds the initial status
            // text.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            this.commandName = name;
            this.commandContext = context;
            canSkipCommands = true;
            this._status = name;
            // The ID counter is a static increment without a lock, so commands created
            // concurrently may share an ID.
            this.id = currentId++;
        }




        /// <summary>
        /// Constructor for <see cref="Command"/>.
        /// </summary>
        /// <param name="name">The name of the command</param>
        /// <param name="writeStatus">
        /// Controls progress reporting and whether status informations are written.
        /// </param>
        /// <param name="context">Command context to be stored in the command</param>
        protected Command(string name, ProgressStatusMode writeStatus, CommandContext context) 
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            this.commandName = name;
            this.commandContext = context;
            canSkipCommands = true;
            this._status = name;
            // Runs after the fields are set, so a derived override of SetProgressStatusMode sees
            // the name and context already assigned.
            SetProgressStatusMode(writeStatus);
            
            this.id = currentId++;
        }


        /// <summary>
        /// Constructor for <see cref="Command"/> without progress support.
        /// </summary>
        /// <param name="name">The name of the command</param>
        protected Command(string name)
        {
            // This overload leaves the context as CommandContext.Empty from the field initializer.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            this.commandName = name;
            canSkipCommands = true;
            this._status = name;
            
            this.id = currentId++;
        }


        /// <summary>
        /// Command Context.
        /// </summary>
        public CommandContext Context { get { return this.commandContext;} }
        /// <summary>
        /// Name.
        /// </summary>
        public string Name
        {
            get { return this.commandName; }
        }

        /// <summary>
        /// Some internal name, to be used for debugging purpose.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string InternalName
        {
            get
            {
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}(ID:{1})", this.GetType().Name, this.id);
            }

        }

        /// <summary>
        /// Indicate if the <see cref="Command"/> can be skipped.
        /// </summary>
        public bool AllowSkip
        {
            get { return this.canSkipCommands; }
            set { this.canSkipCommands = value; }
        }

        /// <summary>
        /// Indicates whether a command is allowed to write status informations to the <see cref="IProgressProvider"/>.
        /// This flag can be used to disable status information writing for commands without changing their code. (<see langword="true"/>).
        /// </summary>
        public bool WriteProgressStatus
        {
            get { return allowStatusWrite; }
            set { this.allowStatusWrite = value; }
        }

        /// <summary>
        /// Defines how a <see cref="Command"/> uses the <see cref="IProgressProvider"/> 
        /// to provide information about the execution status.
        /// </summary>
        internal ProgressStatusMode ProgressStatusMode { get { return this.progressStatusMode;}}



        /// <summary>
        /// Sets <see cref="Command"/> operation (or progress reporting) behavior.
        /// </summary>
        /// <param name="mode">The intended behavior to be adopted when processing is commenced.</param>
        public virtual void SetProgressStatusMode(ProgressStatusMode mode)
        {
            switch (mode)
            {
                case ProgressStatusMode.None:
                    this.allowStatusWrite = false;
                    this.progressStatusMode = ProgressStatusMode.None;
                    break;
                case ProgressStatusMode.Message:
                case ProgressStatusMode.Override:
                case ProgressStatusMode.All:
                    this.allowStatusWrite = true;
                    // Message and Override are collapsed to All, so ProgressStatusMode never
                    // reports those two values afterwards.
                    this.progressStatusMode = ProgressStatusMode.All;
                    break;
                default:
                    // Unknown enum values disable status writing instead of throwing.
                    this.allowStatusWrite = false;
                    this.progressStatusMode = ProgressStatusMode.None;
                    break;
            }
        }


        /// <summary>
        /// Writes progress data enabling percentage and status information. This method is meant to be called from derived command classes
        /// to write progress data to the <see cref="IProgressProvider"/>-derived instance provided as an argument to <see cref="Execute"/>
        /// or <see cref="Undo"/>.
        /// </summary>
        /// <param name="progress">The percentage of work performed from 0.0 to 100.0. This
        /// value represents the desired result of the status provider's <see cref="IProgressProvider.ProgressPercentage"/> property.
        /// </param>
        /// <param name="status">A meaning string for a status indication to the user. Typicall a string will 
        /// be asigned to the provider's <see cref="IProgressProvider.Status"/> property, however, some progress providers can shwos those 
        /// string at other key locations in an application.</param>
        /// <param name="progressProvider">The <see cref="IProgressProvider"/>-derived instance provided to the <see cref="Command"/> 
        /// instance's <see cref="Execute"/> or <see cref="Undo"/> methods.</param>
        protected void WriteProgress(double progress, string status, IProgressProvider progressProvider)
        {
            if (progressProvider != null)
            {
                progressProvider.ProgressPercentage = progress;
                // SetStatus also checks WriteProgressStatus, so the percentage is written even
                // when status text is suppressed.
                this.SetStatus(status, progressProvider);
            }
        }


        /// <summary>
        /// Writes percentage progress for a service (for example, file download or localizing). This method is meant to be called from derived command classes
        /// to write progress data to the <see cref="IProgressProvider"/>-derived instance provided as an argument to <see cref="Execute"/>
        /// or <see cref="Undo"/>.
        /// </summary>
        /// <param name="progress">The percentage of work performed from 0.0 to 100.0. This
        /// value represents the desired result of the status provider's <see cref="IProgressProvider.ProgressPercentage"/> property.
        /// </param>
        /// <param name="progressProvider">The <see cref="IProgressProvider"/>-derived instance provided to the <see cref="Command"/> 
        /// instance's <see cref="Execute"/> or <see cref="Undo"/> methods.</param>
        protected void WriteProgress(double progress, IProgressProvider progressProvider)
        {
            if (progressProvider != null)
            {
                progressProvider.ProgressPercentage = progress;
            }
        }

        /// <summary>
        /// Writes progress data using only progress status string. This method is meant to be called from derived command classes
        /// to write progress data to the <see cref="IProgressProvider"/>-derived instance provided as an argument to <see cref="Execute"/>
        /// or <see cref="Undo"/>.
        /// </summary>
        /// <param name="status">A meaning string for a status indication to the user. Typicall a string will 
        /// be asigned to the provider's <see cref="IProgressProvider.Status"/> property, however, some progress providers can shwos those 
        /// string at other key locations in an application.</param>
        /// <param name="progressProvider">The <see cref="IProgressProvider"/>-derived instance provided to the <see cref="Command"/> 
        /// instance's <see cref="Execute"/> or <see cref="Undo"/> methods.</param>
        protected void WriteProgress(string status, IProgressProvider progressProvider)
        {
            if (progressProvider != null)
            {
                this.SetStatus(status, progressProvider);
            }
        }
        /// <summary>
        /// Returns the status of the command. This information is for data exchange between 
        /// the worker instance and the methods triggering operations of the worker.
        /// </summary>
        public CommandAction ProcessingStatus
        {
            get { return this.commandProcessingStatus; }
        }


        #region Status Events


        /// <summary>
        /// Fires after the command has finished <see cref="Execute"/> or <see cref="Undo"/>
        /// </summary>
        public event EventHandler<ProcessingFinishedEventArgs> ProcessingFinished;


        /// <summary>
        /// Fires when the command starts processing
        /// </summary>
        public event EventHandler<ProcessingStartedEventArgs> ProcessingStarted;


        #endregion


        #region Process members

        /// <summary>
        /// Executes the current command.
        /// </summary>
        /// <param name="progress">An <see cref="IProgressProvider"/> object to support the progress bar.</param>
        public CommandResult Execute(IProgressProvider progress)
        {

            return this.process(CommandAction.Execute, progress);
        }

        /// <summary>
        /// Undo the current command.
        /// </summary>
        /// <param name="progress">A IProgress objet to support a progress bar.</param>
        public CommandResult Undo(IProgressProvider progress)
        {
            return this.process(CommandAction.Undo, progress);
        }


        private CommandResult process(CommandAction action, IProgressProvider progress)
        {
            TraceCommand.TraceInformation(String.Format(System.Globalization.CultureInfo.InvariantCulture, "Command.process: Command '{0}' processing start as action '{1}'!", this.InternalName, action.ToString()));
            TraceCommand.TraceVerbose(String.Format(System.Globalization.CultureInfo.InvariantCulture, "Command.process: CommandName: '{0}'", this.Name));
            TraceCommand.TraceVerbose(String.Format(System.Globalization.CultureInfo.InvariantCulture, "Command.process: Description: {0}", this.Description));

            // Only Execute and Undo are valid; any other action throws before any event or
            // progress write happens.
            if (action != CommandAction.Execute && action != CommandAction.Undo)
            {
                throw new ArgumentException("Wrong command action");
            }
            if (progress == null)
            {
                progress = new NullProgress();
            }
            // Progress is reset to 0 before preparation, so a reused provider does not show the
            // previous command's value.
            this.WriteProgress(0, progress);
            try
            {
                try
                {
                    TraceCommand.TraceStart(this.GetType(), "OnProcessingPrepare", "Command Name: '{0}'", this.InternalName);
                    // Preparation sets the result to Processing and clears the previous exception
                    // before the work runs.
                    this.OnProcessingPrepare(action, progress);
                    TraceCommand.TraceStop(this.GetType(), "OnProcessingPrepare", "CommandName '{0}'", this.InternalName);

                    if (action == CommandAction.Execute)
                    {
                        TraceCommand.TraceStart(this.GetType(), "OnExecute", string.Format(CultureInfo.InvariantCulture, "CommandName '{0}'", this.InternalName), Array.Empty<object>());
                        // The bool returned by OnExecute and OnUndo is ignored; derived commands
                        // report their result through SetSucceeded or SetError.
                        OnExecute(progress);
                        TraceCommand.TraceStop(this.GetType(), "OnExecute", string.Format(CultureInfo.InvariantCulture, "CommandName '{0}'", this.InternalName));
                    }
                    else
                    {
                        TraceCommand.TraceStart(this.GetType(), "OnUndo", string.Format(CultureInfo.InvariantCulture, "CommandName '{0}'", this.InternalName), Array.Empty<object>());
                        OnUndo(progress);
                        TraceCommand.TraceStop(this.GetType(), "OnUndo", string.Format(CultureInfo.InvariantCulture, "CommandName '{0}'", this.InternalName));
                    }
                    // This only means no exception was thrown; the result can still be Processing
                    // if the derived command never set it.
                    TraceCommand.TraceInformation("Command.process: Command '{0}' succeeded!",this.InternalName);
                }
                catch (Exception exc)
                {
                    TraceCommand.TraceError(String.Format(System.Globalization.CultureInfo.InvariantCulture, "Command.process: Command '{0}' failed!", this.InternalName), exc);
                    // Any exception from preparation or the work becomes Failed with the exception
                    // stored, so it never leaves this method.
                    this.SetError(exc, CommandResult.Failed);
                }
                finally
                {
                    // Progress always reaches 100 here, whether the work succeeded or failed.
                    this.WriteProgress(100, progress);
                }
            }
            catch (ThreadAbortException abortEx)
            {
                // An earlier Timeout and its exception are kept; any other result is overwritten
                // with Timeout.
                if (this.processResult != CommandResult.Timeout)
                {
                    this.SetError(abortEx, CommandResult.Timeout);
                }
                if (this.processResult != CommandResult.Timeout) TraceCommand.TraceWarning("Command.process: Aborted Command '{0}' has CommandResult '{1}'", this.InternalName, this.processResult.ToString());
                if (this.ProcessingStatus != CommandAction.Stopped) TraceCommand.TraceWarning("Command.process: Aborted Command '{0}' has ExecutingStatus '{1}'", this.InternalName, this.ProcessingStatus.ToString());
                string msg = abortEx.Message;
                TraceCommand.TraceWarning("Command.process: Command '{0}' failed because the worker thread was aborted ({1})", this.InternalName, msg);
            }
            finally
            {
                TraceCommand.TraceStop(this.GetType(),"OnProcessingFinished","CommandName: {0} Status: {1}",InternalName, this.commandProcessingStatus);
                // Receives the current status (Execute or Undo), not the result; the finished
                // event reads processResult itself.
                OnProcessingFinished(this.commandProcessingStatus, progress);
                TraceCommand.TraceStop(this.GetType(), "OnProcessingFinished", "CommandName: {0} Status: {1}", InternalName, this.commandProcessingStatus);
                TraceCommand.TraceStart(this.GetType(), "OnProcessingCleanup", "CommandName: {0} Action: {1}", InternalName, action);
                // Cleanup runs after the finished event, so handlers of that event still see the
                // Execute or Undo status.
                OnProcessingCleanUp(action, progress);
                TraceCommand.TraceStop(this.GetType(), "OnProcessingCleanup", "CommandName: {0} Action: {1}", InternalName, action);

                TraceCommand.TraceInformation(String.Format(System.Globalization.CultureInfo.InvariantCulture, "Command '{0}' processing ended with result '{1}'!", this.InternalName, this.ProcessingResult.ToString()));
                if (ex != null)
                {
                    TraceCommand.TraceError(String.Format(System.Globalization.CultureInfo.InvariantCulture, "Command.process: Commmand '{0}' processing ended with the following error:", this.InternalName), ex);
                }
            }
            // The returned result is the one in effect after cleanup.
            return this.processResult;
        }



        /// <summary>
        /// Performs the data processing or worker operations.
        /// </summary>
        /// <returns>A value specifying the results of the operation.</returns>
        protected virtual bool OnExecute(IProgressProvider progress)
        {

            // The default does no work; without SetSucceeded the result stays Processing.
            return this.processResult == CommandResult.Ok;
        }


        /// <summary>
        /// Sets the processing state for the given action and raises the 
        /// started and status changed events.
        /// </summary>
        /// <param name="mode">Operation type</param>
        /// <param name="progress">Progress reporting object</param>
        protected virtual void OnProcessingPrepare(CommandAction mode, IProgressProvider progress)
        {
            CommandAction oldState = CommandAction.Stopped;
            // State, result and exception change together under the lock, so IsExecuting and
            // IsUndoing never see a half-updated mix.
            lock (this)
            {
                oldState = this.commandProcessingStatus;
                this.commandProcessingStatus = mode;
                this.processResult = CommandResult.Processing;
                this.ex = null;
            }
            // Events are raised outside the lock, so handlers may read the locked properties
            // without deadlocking.
            this.OnProcessingStarted(mode, progress);

            this.OnProcessingStatusChanged(mode, oldState, progress);
        }



        /// <summary>
        /// Resets the processing state to stopped and raises the status changed event.
        /// </summary>
        protected virtual void OnProcessingCleanUp(CommandAction action, IProgressProvider progress)
        {
            // The old state is read before the lock; it is what the status changed event reports
            // as previous.
            CommandAction oldState = this.commandProcessingStatus;
            lock (this)
            {
                this.commandProcessingStatus = CommandAction.Stopped;
            }
            this.OnProcessingStatusChanged(this.commandProcessingStatus, oldState, progress);
        }



        #region Internal command status change event

        /// <summary>
        /// Fires when the Action of the current processing action has changed
        /// </summary>
        public event EventHandler<ProcessingStatusChangedEventArgs> ProcessingStatusChanged;

        /// <summary>
        /// Raises the <see cref="ProcessingStatusChanged"/> event.
        /// </summary>
        /// <param name="newStatus"></param>
        /// <param name="oldStatus"></param>
        /// <param name="progress"></param>
        protected virtual void OnProcessingStatusChanged(CommandAction newStatus, CommandAction oldStatus, IProgressProvider progress)
        {
            if (this.ProcessingStatusChanged != null)
            {
                ProcessingStatusChangedEventArgs args = new ProcessingStatusChangedEventArgs(this, newStatus, oldStatus, progress);
                this.ProcessingStatusChanged(this, args);
            }
        }
        #endregion

        /// <summary>
        /// Performs the data processing or worker undo operations.
        /// </summary>
        /// <returns><c>true</c> if processing succeeds, <c>false</c> otherwise.</returns>
        protected virtual bool OnUndo(IProgressProvider progress)
        {
            if (progress != null)
            {
                progress.ProgressPercentage = 100.0;
            }
            // The default undo raises the finished event itself, so with process a handler
            // receives it twice.
            this.OnProcessingFinished(CommandAction.Undo, progress);
            return this.processResult == CommandResult.Ok;
        }

        #endregion

        #region Command members

        /// <summary>
        /// Descriptive text of the command
        /// </summary>
        public string Description
        {
            get
            {
                if (descript == null)
                {
                    descript = OnGetDescription();
                }
                return descript;
            }
            set
            {
                // Null is accepted and makes the next read call OnGetDescription again.
                if (descript != value)
                {
                    descript = value;
                }
            }
        }

        /// <summary>
        /// Query function for long description of the command.
        /// </summary>
        /// <returns></returns>
        protected virtual string OnGetDescription()
        {
            return String.Empty;
        }
        /// <summary>
        /// Reset recent description, so <see cref="OnGetDescription"/> will be called by demand
        /// </summary>
        protected void ResetDescription()
        {
            descript = null;
        }

        #region Status events from outside


        /// <summary>
        /// Raises the <see cref="ProcessingStarted"/> event.
        /// </summary>
        protected virtual void OnProcessingStarted(CommandAction action, IProgressProvider progress)
        {
            if (this.ProcessingStarted != null)
            {
                this.ProcessingStarted(this, new ProcessingStartedEventArgs(this, action, progress));
            }
        }

        /// <summary>
        /// Raises the <see cref="ProcessingFinished"/> event with the current result.
        /// </summary>
        protected virtual void OnProcessingFinished(CommandAction action, IProgressProvider progress)
        {
            if (this.ProcessingFinished != null)
            {
                // The event args carry processResult as it is at this moment.
                this.ProcessingFinished(this, new ProcessingFinishedEventArgs(this, this.processResult, action, progress));
            }
        }
        /// <summary>
        /// Raises the <see cref="ProcessingFinished"/> event with the given arguments.
        /// </summary>
        protected void OnProcessingFinished(ProcessingFinishedEventArgs args, IProgressProvider progress)
        {
            if (this.ProcessingFinished != null)
            {
                this.ProcessingFinished(this, args);
            }
        }

        #endregion

        #region Result, Execution and Undo state


        /// <summary>
        /// Result after command ending
        /// </summary>
        public CommandResult ProcessingResult
        {
            get { return this.processResult; }
        }

        /// <summary>
        /// Returns <c>true</c> if the command processing was succeeded, <c>false</c> if any error occured
        /// </summary>
        public bool IsSucceeded
        {
            get { return (this.processResult == CommandResult.Ok); }
        }

        /// <summary>
        /// Returns an exception exported from the command processing. This exception occurred is handled to the
        /// main application process
        /// </summary>
        public Exception Exception
        {
            get { return this.ex; }
        }

        /// <summary>
        /// Sets the error and the processing result.
        /// </summary>
        /// <param name="error">The exception if an error has occured.</param>
        /// <param name="result"></param>
        public void SetError(Exception error, CommandResult result)
        {
            // The trace call runs inside the lock, so a slow trace listener holds up the state
            // readers.
            lock (this)
            {
                TraceCommand.TraceWarning(String.Format(System.Globalization.CultureInfo.InvariantCulture, "Command '{0}' setting error", this.Name), error);
                this.ex = error;
                this.processResult = result;
            }
        }

        /// <summary>
        /// Sets the processing result to the <see cref="CommandResult.Failed"/>.
        /// </summary>
        /// <param name="error">The exception if an error has occured.</param>
        public void SetError(Exception error)
        {
            this.SetError(error, CommandResult.Failed);
        }


        /// <summary>
        /// Sets the processing result to <see cref="CommandResult.Failed"/> 
        /// or <see cref="CommandResult.Ok"/>, depending on the value of <paramref name="succeeded"/> and the 
        /// current result.
        /// </summary>
        /// <param name="succeeded">If <see langword="true"/>, then the result is <see cref="CommandResult.Ok"/>, false 
        /// the result is <see cref="CommandResult.Failed"/>.</param>
        protected virtual void SetSucceeded(bool succeeded)
        {
            lock (this)
            {
                // Timeout and Canceled are final; neither success nor failure overwrites them.
                if (processResult == CommandResult.Timeout || processResult == CommandResult.Canceled)
                {
                    return;
                }
                else if (succeeded)
                {
                    // Only a Processing result is changed, so calling this outside processing, or
                    // after SetError set Failed, has no effect.
                    if (processResult == CommandResult.Processing)
                    {
                        processResult = CommandResult.Ok;
                    }
                }
                else
                {
                    if (processResult == CommandResult.Processing)
                    {
                        processResult = CommandResult.Failed;
                    }
                }
            }

            TraceCommand.TraceInformation("Command '{0}' setting succeeded flag to '{1}' (Processing state: '{2}')", InternalName, succeeded.ToString(), processResult);
        }

        /// <summary>
        /// Sets the progress and result status to <see cref="CommandResult.Ok"/>.
        /// </summary>
        protected void SetSucceeded()
        {
            this.SetSucceeded(true);
        }

        /// <summary>
        /// Throws the stored exception (or a generic error) if the processing did not succeed.
        /// </summary>
        public void ThrowOnError()
        {
            // Canceled and Skipped return without throwing; NotSet, Processing, Failed and Timeout
            // throw.
            if (this.processResult == CommandResult.Ok
                || this.processResult == CommandResult.Canceled
                || this.processResult == CommandResult.Skipped)
            { return; }
            Exception exc;
            if (this.ex != null)
            {
                exc = this.ex;
            }
            else
            {
                    // With no stored exception, a generic error built from the command's name and
                    // result is thrown instead.
                    exc = new ErrorException(
                        string.Format(CultureInfo.InvariantCulture, Resources.Command_UnkownError_Message, this.ToString(), this.processResult.ToString()));
            }
            TraceCommand.TraceWarning(String.Format(System.Globalization.CultureInfo.InvariantCulture, "Command.ThrowError() Command: '{0}'", this.InternalName), exc);

            // Rethrowing the stored exception this way replaces its original stack trace.
            throw exc;

        }


        /// <summary>
        /// Gets value indicating that the command is currently processing 
        /// and an execution <see cref="Execute(IProgressProvider)"/> has initiated the processing.
        /// </summary>
        /// <returns><c>true</c> if it is executing, <c>false</c> otherwise.</returns>
        public bool IsExecuting
        {
            get
            {
                lock (this)
                {
                    return (this.processResult == CommandResult.Processing && this.commandProcessingStatus == CommandAction.Execute);
                }
            }
        }

        /// <summary>
        /// Gets value indicating that the command is currently processing 
        /// and an undo process <see cref="Undo(IProgressProvider)"/> has initiated the processing.
        /// </summary>
        /// <returns><c>true</c> if it is undoing, <c>false</c> otherwise.</returns>
        public bool IsUndoing
        {
            get
            {
                lock (this)
                {
                    return (this.processResult == CommandResult.Processing && this.commandProcessingStatus == CommandAction.Undo);
                }
            }
        }

        /// <summary>
        /// Gets value indicating that any processing is ongoing.
        /// </summary>
        /// <returns><c>true</c> if any processing is ongoing, <c>false</c> otherwise.</returns>
        public virtual bool IsRunning
        {
            get
            {
                lock (this)
                {
                    return this.processResult == CommandResult.Processing;
                }
            }
        }

        /// <summary>
        /// Gets value indicating that the command is currently completed.
        /// </summary>
        /// <returns><c>true</c> if it is no more
        /// in progress of Stopped, <c>false</c> otherwise.</returns>
        public virtual bool IsCompleted
        {
            get
            {
                // NotSet is treated as not completed, so a command never run reports false.
                return this.processResult != CommandResult.Processing && this.processResult != CommandResult.NotSet;
            }
        }

        #endregion


        #endregion




        /// <summary>
        /// Returns the name alone; InternalName adds the type and ID.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }



        #region Status indication
        /// <summary>
        /// The constructors set this to the command name, so the status text starts as the name.
        /// </summary>
        private string _status = string.Empty;
        /// <summary>
        /// Gets or sets a text to show the current status
        /// </summary>
        public string StatusText
        {
            get
            {
                return _status;
            }
            set
            {
                this._status = value;
            }
        }
        /// <summary>
        /// Write status to the <see cref="IProgressProvider"/>
        /// </summary>
        /// <param name="status"></param>
        /// <param name="progress"></param>
        protected internal void SetStatus(string status, IProgressProvider progress)
        {
            // The text is always stored locally, even when writing to the provider is disabled.
            this._status = status;
            if (this.allowStatusWrite && progress != null)
            {
                progress.Status = status;
            }
        }
        #endregion
    }
}
