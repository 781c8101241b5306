namespace TwinCAT.Core
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using TwinCAT.Core.Properties;

    /// <summary>
    /// Class CommandCollection.
    /// </summary>
    /// <seealso cref="AsyncCommand" />
    /// <seealso cref="ICollection{Command}" />
    [DebuggerDisplay("ID ={id},Name={Name},Result={ProcessingResult},Count={Count},Mode={Parallelization} Pending = {PendingCommands.Count}, Processed = {ProcessedCommands.Count}")]
    public class CommandCollection : AsyncCommand, ICollection<Command>
    {
        /// <summary>
        /// The parallelization mode.
        /// </summary>
        protected ParallelizationType parallelizationMode;

        /// <summary>
        /// The progress interface of the running collection.
        /// </summary>
        private IProgressProvider progressInterface;

        /// <summary>
        /// Indicates whether the deep dispose of sub-commands is prevented.
        /// </summary>
        protected bool preventDeepDispose;

        /// <summary>
        /// The processing timeout.
        /// </summary>
        private TimeSpan _procTimeout = TimeSpan.MinValue;

        /// <summary>
        /// Indicates whether processing breaks on error.
        /// </summary>
        protected bool breakOnErr = true;

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandCollection"/> class.
        /// </summary>
        /// <remarks>
        /// The sub-commands cannot be skipped, are processed serialized, processing breaks on error
        /// and no timeout is set.
        /// </remarks>
        /// <param name="name">Name of the command.</param>
        /// <param name="context">The command context.</param>
        public CommandCollection(string name, CommandContext context)
            : base(name, ProgressStatusMode.Root, context)
        {
            // Serial mode, breaking on error, no skipping and no timeout; deep dispose stays
            // enabled, so disposing this collection also disposes every sub-command.
            init(false, ParallelizationType.Serialized, true, TimeSpan.MinValue, false);
            this.preventDeepDispose = false;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="CommandCollection" /> class.
        /// </summary>
        /// <param name="name">Name of the command.</param>
        /// <param name="canSkip">Indicates whether the command can be skipped in case an error in another command occured.</param>
        /// <param name="parallelization">Specifies how tasks are processed: serialized or parallelized.</param>
        /// <param name="breakOnError">if set to <c>true</c> [break on error].</param>
        /// <param name="processingTimeout">Maximum time frame for processing all sub-commands.</param>
        /// <param name="context">The command context.</param>
        protected CommandCollection(string name, bool canSkip, ParallelizationType parallelization, bool breakOnError, TimeSpan processingTimeout, CommandContext context)
            : base(name, ProgressStatusMode.Root, context)
        {
            // A negative timeout, including TimeSpan.MinValue, means the synchronous run gets no
            // time limit; any value of zero or more becomes a cancellation deadline in OnExecute
            // and OnUndo.
            init(canSkip, parallelization, breakOnError, processingTimeout, false);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandCollection" /> class.
        /// </summary>
        /// <param name="name">Name of the command.</param>
        /// <param name="canSkip">Indicates whether the command can be skipped in case an error in another command occured.</param>
        /// <param name="parallelization">Specifies how tasks are processed: serialized or parallelized.</param>
        /// <param name="breakOnError">if set to <c>true</c> [break on error].</param>
        /// <param name="processingTimeout">Maximum time frame for processing all sub-commands.</param>
        /// <param name="context">The command context.</param>
        protected CommandCollection(string name, bool canSkip, ParallelizationType parallelization, bool breakOnError, int processingTimeout, CommandContext context)
            : this(name, canSkip, parallelization, breakOnError, TimeSpan.FromMilliseconds(processingTimeout), context)
        {
        }

        /// <summary>
        /// Initializes the collection settings.
        /// </summary>
        /// <param name="canSkip">if set to <c>true</c> [can skip].</param>
        /// <param name="mode">The execution mode.</param>
        /// <param name="breakOnError">if set to <c>true</c> [break on error].</param>
        /// <param name="processingTimeout">The processing timeout.</param>
        /// <param name="prevDeepDispose">if set to <c>true</c> prevents deep dispose of child commands.</param>
        private void init(bool canSkip, ParallelizationType mode, bool breakOnError, TimeSpan processingTimeout, bool prevDeepDispose)
        {
            // The canSkipCommands field is declared in the base class; this method only stores it.
            this.canSkipCommands = canSkip;
            this.preventDeepDispose = prevDeepDispose;
            this.parallelizationMode = mode;
            this._procTimeout = processingTimeout;
            this.breakOnErr = breakOnError;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandCollection"/> class.
        /// </summary>
        /// <param name="commands">The commands.</param>
        /// <param name="preventDeepDispose">
        /// Should deep dispose be prevented. This is the default setting in order to not create double disposals of sub commands.
        /// </param>
        /// <exception cref="System.ArgumentNullException">commands</exception>
        public CommandCollection(CommandCollection commands, bool preventDeepDispose)
            : base(commands.Name, commands.progressStatusMode, commands.Context)
        {
            // The base initializer has already read commands.Name before this check, so a null
            // argument fails there with a NullReferenceException, and this ArgumentNullException
            // is never reached.
            if (commands == null)
            {
                throw new System.ArgumentNullException(nameof(commands));
            }
            // The commands are shared with the source collection, so the default advice is to
            // prevent deep dispose; otherwise disposing either collection disposes commands the
            // other still holds.
            this.preventDeepDispose = preventDeepDispose;
            this.init(commands.canSkipCommands, commands.parallelizationMode, commands.breakOnErr, commands._procTimeout, preventDeepDispose);
            // Every added command gets its progress status mode rewritten to match this
            // collection, which also changes it as seen through the source collection.
            this.AddRange(commands);
        }
        public CommandCollection(string name, IEnumerable<Command> commands, bool preventDeepDispose, CommandContext context)
            : base(name, ProgressStatusMode.Root, context)
        {
            // Commands are added before init runs, so the settings of init do not affect the add;
            // Add only reads progressStatusMode, which the base constructor has already set to
            // Root.
            this.AddRange(commands);
            this.init(false, ParallelizationType.Serialized, true, TimeSpan.MinValue, preventDeepDispose);
        }
        #endregion

        /// <summary>
        /// The maximum time in milliseconds to wait for a command collection to finish after 
        /// it has been canceled.
        /// </summary>
        private int _cancelTimeout = 60 * 1000;

        /// <summary>
        /// The list containing all commands.
        /// </summary>
        private List<Command> _commands = new List<Command>();
        /// <summary>
        /// Replaced on every run and never disposed here; it holds the token for the run that is
        /// currently active.
        /// </summary>
        private CancellationTokenSource _cancel;

        /// <summary>
        /// Sets the progress status mode.
        /// </summary>
        /// <param name="mode">The value.</param>
        public override void SetProgressStatusMode(ProgressStatusMode mode)
        {
            // Only a change of mode is passed on, so setting the same mode again leaves
            // sub-commands as they are, even if they were changed by hand.
            if (this.progressStatusMode != mode)
            {
                this.progressStatusMode = mode;
                // All passes All down the whole tree. Root passes SubRoot to direct children, and
                // SubRoot passes None. For example, under a Root collection a child collection
                // becomes SubRoot and its own children become None, so status text shows only two
                // levels deep.
                if (mode == ProgressStatusMode.All)
                {
                    this.allowStatusWrite = true;
                    //Recursively visit all sub-commands
                    foreach (Command cmd in this._commands)
                    {
                        cmd.SetProgressStatusMode(ProgressStatusMode.All);
                    }
                }
                else if (mode == ProgressStatusMode.Root)
                {
                    this.allowStatusWrite = true;
                    foreach (Command cmd in this._commands)
                    {
                        cmd.SetProgressStatusMode(ProgressStatusMode.SubRoot);
                    }
                }
                else if (mode == ProgressStatusMode.SubRoot)
                {
                    this.allowStatusWrite = true;
                    foreach (Command cmd in this._commands)
                    {
                        cmd.SetProgressStatusMode(ProgressStatusMode.None);
                    }

                }
                else
                {
                    // Any other mode, None included, silences this collection and all of its
                    // children.
                    this.allowStatusWrite = false;
                    foreach (Command cmd in this._commands)
                    {
                        cmd.SetProgressStatusMode(ProgressStatusMode.None);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the parallelization mode of the command collection.
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <param name="breakOnError">if set to <c>true</c> [break on error].</param>
        /// <param name="processingTimeout">The processing timeout.</param>
        /// <exception cref="CommandRunningException">Exception in case the command is running when changing parallelization mode. This is not allowed</exception>
        public void SetParallelization(ParallelizationType mode, bool breakOnError, TimeSpan processingTimeout)
        {
            // The mode, the break flag and the timeout are read while a run is active, so they may
            // only change while the collection is idle.
            if (this.IsRunning)
            {
                throw new CommandRunningException(this);
            }
            this.parallelizationMode = mode;
            this.breakOnErr = breakOnError;
            this._procTimeout = processingTimeout;
        }

        /// <summary>
        /// Gets the parallelization mode of the command collection.
        /// </summary>
        /// <value>The mode.</value>
        public ParallelizationType Parallelization
        {
            get
            {
                return this.parallelizationMode;
            }
        }

        /// <summary>
        /// Indicates whether the processing mode is parallel or not.
        /// </summary>
        public bool IsParallelized
        {
            get
            {
                return this.parallelizationMode == ParallelizationType.Parallel;
            }
        }

        /// <summary>
        /// Gets or sets the collection processing timeout.
        /// </summary>
        /// <value>The processing timeout.</value>
        public TimeSpan ProcessingTimeout
        {
            get
            {
                return this._procTimeout;
            }
            set
            {
                if (this.IsRunning)
                {
                    throw new CommandRunningException(this);
                }
                this._procTimeout = value;
            }
        }

        /// <summary>
        /// Indicates whether the sub-commands shall break at error or not.
        /// </summary>
        public bool BreakOnError
        {
            get
            {
                return this.breakOnErr;
            }
            set
            {
                if (this.IsRunning)
                {
                    throw new CommandRunningException(this);
                }
                this.breakOnErr = value;
            }
        }

        /// <summary>
        /// Indexer for commands.
        /// </summary>
        /// <value>The command.</value>
        public Command this[int index]
        {
            get
            {
                return this._commands[index];
            }
        }

        /// <summary>
        /// Executes all commands of this execution container.
        /// </summary>
        /// <param name="progress">The progress indicator.</param>
        /// <returns><c>true</c> if commands were successfully executed.</returns>
        protected override bool OnExecute(IProgressProvider progress)
        {
            // A negative timeout gives a source with no deadline. Otherwise the source cancels
            // itself once the timeout has elapsed, counted from the start of execution.
            _cancel = _procTimeout < TimeSpan.Zero ? new CancellationTokenSource() : new CancellationTokenSource(_procTimeout);
            return this.processCommandCollection(CommandAction.Execute, progress, _cancel.Token);
        }
        protected override Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            // The asynchronous path links to the caller's token and ignores _procTimeout, so
            // ProcessingTimeout has no effect on it.
            _cancel = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            return this.processCommandCollectionAsync(CommandAction.Execute, progress, _cancel.Token);
        }

        /// <summary>
        /// Undos all commands of this execution container. The commands are processed in opposite order in order to establish a rollback.
        /// </summary>
        /// <param name="progress">The progress indicator.</param>
        /// <returns><c>true</c> if commands were successfully executed.</returns>
        protected override bool OnUndo(IProgressProvider progress)
        {
            // Uses the same timeout rule as OnExecute.
            _cancel = _procTimeout < TimeSpan.Zero ? new CancellationTokenSource() : new CancellationTokenSource(_procTimeout);
            return this.processCommandCollection(CommandAction.Undo, progress, _cancel.Token);
        }
        protected override Task<bool> OnUndoAsync(IProgressProvider progress, CancellationToken cancel)
        {
            _cancel = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            return this.processCommandCollectionAsync(CommandAction.Undo, progress, _cancel.Token);
        }

        /// <summary>
        /// Processes all sub-commands of the collection.
        /// </summary>
        private bool processCommandCollection(CommandAction action, IProgressProvider progress, CancellationToken cancel)
        {
            try
            {
                this.progressInterface = progress;
                // With an empty collection this is 100/0.0, which gives positive infinity; no
                // sub-progress is requested in that case, because the loops do not run.
                double percentPerCommand = 100 / (double)this._commands.Count;
                try
                {
                    Dictionary<Command, CommandResult> commandResults = new Dictionary<Command, CommandResult>();
                    List<Command> processingCommands = new List<Command>(this._commands);
                    if (action == CommandAction.Undo)
                    {
                        // The undo runs over a copy in reverse order, so a rollback undoes the
                        // last step first and the stored order is left unchanged.
                        processingCommands.Reverse();
                    }
                    if (this.IsParallelized)
                    {
                        List<Task<CommandResult>> tasks = new List<Task<CommandResult>>();

                        foreach (Command processingCommand in processingCommands)
                        {
                            // Each sub-command gets an equal share of the total. For example, four
                            // commands give 25 percent each.
                            IProgressProvider subProgress = progress == null ? NullProgress.Create : progress.GetSubProgress(percentPerCommand);
                            AsyncCommand processingCommandAsync = processingCommand as AsyncCommand;

                            // The handlers are attached before the start, so a command that
                            // finishes at once still reports to this collection.
                            processingCommand.ProcessingStarted += this.subCommand_ProcessingStarted;
                            processingCommand.ProcessingFinished += this.subCommand_ProcessingFinished;
                            Task<CommandResult> task = null;

                            if (processingCommandAsync != null)
                            {
                                if (action == CommandAction.Execute)
                                {
                                    // Commands that derive from AsyncCommand run on their own
                                    // asynchronous path. Plain commands are moved onto the thread
                                    // pool so that they can run side by side.
                                    task = processingCommandAsync.ExecuteAsync(subProgress, Synchronizer, cancel);
                                }
                                else if (action == CommandAction.Undo)
                                {
                                    task = processingCommandAsync.UndoAsync(subProgress, Synchronizer, cancel);
                                }
                            }
                            else
                            {
                                if (action == CommandAction.Execute)
                                {
                                    task = Task.Run(() => processingCommand.Execute(subProgress), cancel);
                                }
                                else if (action == CommandAction.Undo)
                                {
                                    task = Task.Run(() => processingCommand.Undo(subProgress), cancel);
                                }
                            }
                            tasks.Add(task);
                        }

                        // Blocks until every task has finished. If one of them throws, the catch
                        // below records the exception, and the handlers are then not detached.
                        AsyncHelper.RunSync(() => Task.WhenAll(tasks));
                        //Unregister event handlers
                        foreach (Command processingCommand in processingCommands)
                        {
                            processingCommand.ProcessingStarted -= this.subCommand_ProcessingStarted;
                            processingCommand.ProcessingFinished -= this.subCommand_ProcessingFinished;
                        }
                    }
                    else
                    {
                        // Serial path: each command runs only after the one before it has
                        // returned.
                        foreach (Command cmd in processingCommands)
                        {
                            IProgressProvider subProgress = progress == null ? NullProgress.Create : progress.GetSubProgress(percentPerCommand);

                            CommandResult result = CommandResult.NotProcessed;
                            cmd.ProcessingStarted += this.subCommand_ProcessingStarted;
                            cmd.ProcessingFinished += this.subCommand_ProcessingFinished;
                            if (action == CommandAction.Execute)
                            {
                                result = cmd.Execute(subProgress);
                            }
                            else if (action == CommandAction.Undo)
                            {
                                result = cmd.Undo(subProgress);
                            }
                            // Adding the same command instance twice to the collection makes this
                            // Add throw on the second occurrence.
                            commandResults.Add(cmd, result);
                            cmd.ProcessingStarted -= this.subCommand_ProcessingStarted;
                            cmd.ProcessingFinished -= this.subCommand_ProcessingFinished;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Keeps the first exception found during processing. The ex field can also
                    // have been set earlier by subCommand_ProcessingFinished.
                    this.ex = e;

                    if ((progress != null) && this.allowStatusWrite)
                    {
                        progress.Status = e.Message;
                    }
                }

                if (progress != null)
                {
                    // Progress is forced to 100 percent even when processing failed.
                    progress.ProgressPercentage = 100;
                }

                // Success depends only on ex being null. The ex field stays null when a failing
                // sub-command was ignored through CommandError.
                if (this.ex == null)
                {
                    this.SetSucceeded(true);
                    return true;
                }
                return false;
            }
            finally
            {
                // Cleared so that finish events arriving after the run cannot write to the
                // progress object of a run that has ended.
                this.progressInterface = null;
            }
        }

        /// <summary>
        /// Processes all sub-commands of the collection asynchronously.
        /// </summary>
        private async Task<bool> processCommandCollectionAsync(CommandAction action, IProgressProvider progress, CancellationToken cancel)
        {
            try
            {
                this.progressInterface = progress;
                double percentPerCommand = 100 / (double)this._commands.Count;
                // Replaced by a null-object progress, so the loops below can call GetSubProgress
                // without checking for null.
                if (progress == null)
                {
                    progress = NullProgress.Create;
                }

                try
                {
                    List<Command> processingCommands = new List<Command>(this._commands);
                    if (action == CommandAction.Undo)
                    {
                        processingCommands.Reverse();
                    }
                    CommandResult[] results = null;
                    if (this.IsParallelized)
                    {
                        List<Task<CommandResult>> tasks = new List<Task<CommandResult>>();

                        for (int i = 0; i < processingCommands.Count; i++)
                        {
                            Command processingCommand = processingCommands[i];
                            IProgressProvider subProgress = progress.GetSubProgress(percentPerCommand);
                            AsyncCommand processingCommandAsync = processingCommand as AsyncCommand;

                            processingCommand.ProcessingStarted += this.subCommand_ProcessingStarted;
                            processingCommand.ProcessingFinished += this.subCommand_ProcessingFinished;
                            Task<CommandResult> task;

                            if (processingCommandAsync != null)
                            {
                                if (action == CommandAction.Execute)
                                {
                                    // The Synchronizer is not passed here, unlike the synchronous
                                    // parallel path.
                                    task = processingCommandAsync.ExecuteAsync(subProgress, null, cancel);
                                }
                                else if (action == CommandAction.Undo)
                                {
                                    task = processingCommandAsync.UndoAsync(subProgress, null, cancel);
                                }
                                else
                                {
                                    throw new NotSupportedException();
                                }
                            }
                            else
                            {
                                if (action == CommandAction.Execute)
                                {
                                    // This Execute call does not take the token, so a cancellation
                                    // before the start does not stop it; the Undo branch does take
                                    // it.
                                    task = Task.Run(() => processingCommand.Execute(subProgress));
                                }
                                else if (action == CommandAction.Undo)
                                {
                                    task = Task.Run(() => processingCommand.Undo(subProgress), cancel);
                                }
                                else
                                {
                                    throw new NotSupportedException();
                                }
                            }
                            tasks.Add(task);
                        }
                        // Unlike the synchronous path, this waits without blocking. The results
                        // are collected but not used to decide success.
                        results = await Task.WhenAll(tasks).ConfigureAwait(false);

                        //Unregister event handlers
                        for (int i = 0; i < processingCommands.Count; i++)
                        {
                            Command processingCommand = processingCommands[i];
                            processingCommand.ProcessingStarted -= this.subCommand_ProcessingStarted;
                            processingCommand.ProcessingFinished -= this.subCommand_ProcessingFinished;
                        }
                    }
                    else
                    {
                        results = new CommandResult[processingCommands.Count];

                        for (int i = 0; i < processingCommands.Count; i++)
                        {
                            Command processingCommand = processingCommands[i];
                            AsyncCommand cmdAsync = processingCommand as AsyncCommand;
                            IProgressProvider subProgress = progress.GetSubProgress(percentPerCommand);

                            processingCommand.ProcessingStarted += this.subCommand_ProcessingStarted;
                            processingCommand.ProcessingFinished += this.subCommand_ProcessingFinished;
                            if (cmdAsync != null)
                            {
                                if (action == CommandAction.Execute)
                                {
                                    // Awaited one by one, so even commands of type AsyncCommand
                                    // run strictly one after another in this mode.
                                    results[i] = await cmdAsync.ExecuteAsync(subProgress, cancel).ConfigureAwait(false);
                                }
                                else if (action == CommandAction.Undo)
                                {
                                    results[i] = await cmdAsync.UndoAsync(subProgress, cancel).ConfigureAwait(false);
                                }
                                else
                                {
                                    throw new NotSupportedException();
                                }
                            }
                            else
                            {
                                if (action == CommandAction.Execute)
                                {
                                    // A plain command runs on the calling thread after the await,
                                    // because the await above uses ConfigureAwait(false).
                                    results[i] = processingCommand.Execute(subProgress);
                                }
                                else if (action == CommandAction.Undo)
                                {
                                    results[i] = processingCommand.Undo(subProgress);
                                }
                                else
                                {
                                    throw new NotSupportedException();
                                }
                            }
                            processingCommand.ProcessingStarted -= this.subCommand_ProcessingStarted;
                            processingCommand.ProcessingFinished -= this.subCommand_ProcessingFinished;
                        }
                    }
                }
                catch (Exception e)
                {
                    this.ex = e;

                    // The progress cannot be null at this point because it was replaced above. The
                    // check only matters for allowStatusWrite.
                    if ((progress != null) && this.allowStatusWrite)
                    {
                        progress.Status = e.Message;
                    }
                }
                if (progress != null)
                {
                    progress.ProgressPercentage = 100;
                }

                if (this.ex == null)
                {
                    this.SetSucceeded(true);
                    return true;
                }
                return false;
            }
            finally
            {
                this.progressInterface = null;
            }
        }

        /// <summary>
        /// Sets the progress status text.
        /// </summary>
        /// <param name="subCommand">The sub command.</param>
        /// <param name="index">The index of the finished sub command.</param>
        /// <param name="count">The number of sub commands.</param>
        /// <param name="collectionProgress">The collection progress.</param>
        private void setStatusText(Command subCommand, int index, int count, IProgressProvider collectionProgress)
        {
            string text = String.Empty;
            string status = String.Empty;
            // The counter suffix is left out for a single command. Note that the format uses
            // _commands.Count, not count.
            if (count > 1)
            {
                status = String.Format(CultureInfo.CurrentCulture, Resources.CommandCollection_Progress_Status, index, this._commands.Count);
            }

            if (collectionProgress != null)
            {
                // This sets the collection percentage from the number finished. For example,
                // finishing 3 of 4 gives 75. It overwrites the additive share of the
                // sub-progresses.
                collectionProgress.ProgressPercentage = (100 * index) / (double)count;
            }

            if (subCommand.WriteProgressStatus)
            {
                text = subCommand.StatusText;
            }

            // An empty text falls back to the sub-command's own status text. A null StatusText
            // would make this check throw.
            if (text.Length == 0)
            {
                text = subCommand.StatusText;
            }

            this.SetStatus(text + status, collectionProgress);
        }


        /// <summary>
        /// Gets or sets the maximum time in milliseconds to wait for the command collection to cancel.
        /// </summary>
        /// <value>The cancel timeout.</value>
        public int CancelTimeout
        {
            get
            {
                return this._cancelTimeout;
            }

            set
            {
                if (this.IsRunning)
                {
                    throw new CommandRunningException(this);
                }
                this._cancelTimeout = value;
            }
        }

        /// <summary>
        /// Counts the recursive.
        /// </summary>
        /// <param name="coll">The coll.</param>
        private int countRecursive(IEnumerable<Command> coll)
        {
            // The lock can be entered again by the same thread, so the recursive calls into nested
            // collections do not deadlock.
            lock (this)
            {
                // Starts at 1, so each collection counts itself. For example, a collection holding
                // two plain commands and one empty collection gives 1 + 1 + 1 + 1 = 4.
                int count = 1;
                foreach (Command cmd in coll)
                {
                    if (cmd is IEnumerable<Command> collection)
                    {
                        count += this.countRecursive(collection);
                    }
                    else
                    {
                        count += 1;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Recursively counts all sub-commands.
        /// </summary>
        /// <value>The count recursive.</value>
        public int CountRecursive
        {
            get
            {
                lock (this)
                {
                    return countRecursive(this);
                }
            }
        }


        /// <summary>
        /// Recursively counts all processed sub-commands.
        /// </summary>
        /// <value>The count recursive.</value>
        public int ProcessedCountRecursive
        {
            get
            {
                lock (this)
                {
                    return this.countRecursive(this.ProcessedCommands);
                }
            }
        }

        /// <summary>
        /// Gets the pending commands.
        /// </summary>
        /// <value>The pending commands.</value>
        private ICollection<Command> PendingCommands
        {
            get
            {
                List<Command> pending = null;
                lock (this)
                {
                    // The filter takes a snapshot under the lock, so callers can enumerate the
                    // result while commands keep finishing.
                    pending = new List<Command>(_commands.Where(c => !c.IsCompleted));
                }
                return pending;
            }
        }

        /// <summary>
        /// Gets the commands that have been processed already.
        /// </summary>
        /// <value>The processed commands.</value>
        private ICollection<Command> ProcessedCommands
        {
            get
            {
                List<Command> processed = null;
                lock (this)
                {
                    processed = new List<Command>(_commands.Where(c => c.IsCompleted));
                }

                // The snapshot is returned as read-only, unlike PendingCommands.
                return processed.AsReadOnly();
            }
        }

        /// <summary>
        /// The exceptions thrown as a dictionary where the command is the key.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentDictionary<Command, Exception> _exceptionsDict = new System.Collections.Concurrent.ConcurrentDictionary<Command, Exception>();


        /// <summary>
        /// Gets a list containing all exceptions that have been thrown
        /// during processing of all sub-commands.
        /// </summary>
        /// <value>The exceptions.</value>
        public IList<Exception> SubCommandExceptions
        {
            get
            {
                lock (this)
                {
                    List<Exception> exceptions = new List<Exception>();
                    // Copies the values into a new list, so callers cannot change the stored
                    // exceptions. The order is not defined.
                    foreach (Exception ex in this._exceptionsDict.Values)
                    {
                        exceptions.Add(ex);
                    }
                    return exceptions;
                }
            }
        }

        /// <summary>
        /// Handles the ProcessingStarted event of the subCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ProcessingStartedEventArgs"/> instance containing the event data.</param>
        private void subCommand_ProcessingStarted(object sender, ProcessingStartedEventArgs e)
        {
            if (this.SubCommandStarted != null)
            {
                this.SubCommandStarted.Invoke(this, e);
            }
        }

        /// <summary>
        /// Occurs when a sub-command enters "Active" or "Aborted" state.
        /// </summary>
        public event EventHandler<ProcessingStartedEventArgs> SubCommandStarted;

        /// <summary>
        /// Occurs when a sub-command finished processing.
        /// </summary>
        public event EventHandler<SubCommandFinishedEventArgs> SubCommandFinished;

        /// <summary>
        /// Called after a sub-command has finished processing.
        /// </summary>
        /// <param name="command">The command where the event occured.</param>
        protected virtual void OnSubCommandFinishedErrorInjection(Command command)
        {
        }

        /// <summary>
        /// Called when sub-command finished.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="collectionProgress">The collection progress.</param>
        protected virtual void OnSubCommandFinished(Command cmd, IProgressProvider collectionProgress)
        {
            // Event arguments are only built when someone is listening, because taking the
            // snapshots requires the lock.
            if (this.SubCommandFinished != null)
            {
                ICollection<Command> processed, pending;
                lock (this)
                {
                    processed = this.ProcessedCommands;
                    pending = this.PendingCommands;
                }
                // commandProcessingStatus is passed where the constructor expects an action.
                SubCommandFinishedEventArgs e = new SubCommandFinishedEventArgs(this, cmd, processed, pending, this.commandProcessingStatus, collectionProgress);
                try
                {
                    if (this.SubCommandFinished != null)
                    {
                        // Exceptions from subscribers are swallowed, so a failing listener cannot
                        // break processing.
                        this.SubCommandFinished.Invoke(this, e);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Handles the <see cref="E:subCommand_ProcessingFinished" /> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The <see cref="Core.ProcessingFinishedEventArgs"/> instance containing the event data.</param>
        private void subCommand_ProcessingFinished(object sender, ProcessingFinishedEventArgs args)
        {
            Command subCmd = args.Command;

            // A hook for tests or subclasses. It runs before the result is read, so it can change
            // what is evaluated below.
            this.OnSubCommandFinishedErrorInjection(subCmd);

            switch (subCmd.ProcessingResult)
            {
                case CommandResult.Ok:
                    CoreModule.Trace.TraceInformation("CommandCollection::Asynchronous subcommand '{0}' Succeeded", subCmd.GetType().Name);
                    break;
                case CommandResult.Timeout:
                    CoreModule.Trace.TraceWarning("CommandCollection::Asynchronous subcommand '{0}' Timeout!", subCmd.GetType().Name);
                    // Only the first exception per sub-command is kept. GetOrAdd alone already
                    // gives this guarantee; the check before it only avoids the call.
                    if (!(this._exceptionsDict.ContainsKey(subCmd)))
                    {
                        this._exceptionsDict.GetOrAdd(subCmd, subCmd.Exception);
                    }
                    break;
                case CommandResult.Failed:
                    CoreModule.Trace.TraceError("CommandCollection::Asynchronous subcommand '{0}' Failed with Exception:\n{1}", subCmd.GetType().Name, subCmd.Exception);

                    if (!(this._exceptionsDict.ContainsKey(subCmd)))
                    {
                        this._exceptionsDict.GetOrAdd(subCmd, subCmd.Exception);
                    }
                    break;
                case CommandResult.Canceled:
                    CoreModule.Trace.TraceWarning("CommandCollection::Asynchronous subcommand '{0}' Canceled", subCmd.GetType().Name);
                    if (!(this._exceptionsDict.ContainsKey(subCmd)))
                    {
                        this._exceptionsDict.GetOrAdd(subCmd, subCmd.Exception);
                    }
                    break;
                case CommandResult.NotProcessed:
                default:
                    CoreModule.Trace.TraceWarning("CommandCollection::Asynchronous subcommand '{0}' Not Processed", subCmd.GetType().Name);
                    break;
            }

            if (subCmd.ProcessingResult != CommandResult.Ok)
            {
                // If a CommandError handler sets IgnoreError, the failure does not mark the
                // collection as failed. Otherwise only the first failure is recorded, in both ex
                // and processResult.
                if (!this.OnCommandError(subCmd))
                    if (this.ex == null)
                    {
                        this.ex = subCmd.Exception;
                        this.processResult = subCmd.ProcessingResult;
                    }
            }
            // A local copy is taken, because a concurrent end of the run can set progressInterface
            // to null.
            IProgressProvider collectionProgress = this.progressInterface;
            this.OnSubCommandFinished(subCmd, collectionProgress);

            // The index counts all completed commands at this moment. Under parallel processing,
            // two finish events can read the same number.
            int eventIndex = this.ProcessedCommands.Count;
            this.setStatusText(subCmd, eventIndex, this.Count, collectionProgress);
        }

        /// <summary>
        /// Occurs when a sub-command encounters an error.
        /// </summary>
        public event EventHandler<CommandErrorEventArgs> CommandError;

        /// <summary>
        /// Called after a sub-command encounters an error.
        /// </summary>
        /// <param name="command">The command where the event occured.</param>
        /// <returns><c>true</c> if the error shall be ignored.</returns>
        protected virtual bool OnCommandError(Command command)
        {
            if (command == null)
            {
                throw new System.ArgumentNullException(nameof(command));
            }
            bool ignoreError = false;
            // With no subscriber the error is never ignored, and the collection fails.
            if (this.CommandError != null)
            {
                CommandErrorEventArgs e = new CommandErrorEventArgs(command, command.Exception);
                this.CommandError.Invoke(this, e);
                ignoreError = e.IgnoreError;
            }

            return ignoreError;
        }

        #region ICollection<Command> Members

        /// <summary>
        /// Adds an item to the <see cref="T:TwinCAT.Core.CommandCollection" />.
        /// </summary>
        /// <param name="item">The item to be added to the collection.</param>
        /// <exception cref="TwinCAT.Core.CommandRunningException">Command is running and can not be added for processing else.</exception>
        /// <exception cref="System.ArgumentNullException">Argument command was null.</exception>
        public virtual void Add(Command item)
        {
            // The running check happens outside the lock, so an Add that races with the start of a
            // run can still get through.
            if (this.IsRunning)
            {
                throw new CommandRunningException(this);
            }
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            lock (this)
            {
                this._commands.Add(item);
                // The new child's mode is adjusted to the level of this collection, following the
                // same scheme as SetProgressStatusMode. A child of an All collection keeps its own
                // mode.
                switch (this.progressStatusMode)
                {
                    case ProgressStatusMode.Root:
                        if ((item.ProgressStatusMode == ProgressStatusMode.All) || (item.ProgressStatusMode == ProgressStatusMode.Root))
                        {
                            item.SetProgressStatusMode(ProgressStatusMode.SubRoot);
                        }
                        else
                        {
                            item.SetProgressStatusMode(ProgressStatusMode.None);
                        }
                        break;
                    case ProgressStatusMode.All:
                        break;
                    default:
                        item.SetProgressStatusMode(ProgressStatusMode.None);
                        break;
                }
            }

        }

        /// <summary>
        /// Adds a range of commands to collection.
        /// </summary>
        /// <param name="commands">The item to be added to the collection.</param>
        public virtual void AddRange(IEnumerable<Command> commands)
        {
            if (this.IsRunning)
            {
                throw new CommandRunningException(this);
            }
            if (commands == null)
            {
                throw new ArgumentNullException(nameof(commands));
            }
            // The lock can be entered again, so the lock inside Add does not deadlock.
            lock (this)
            {
                foreach (Command command in commands)
                {
                    this.Add(command);
                }
            }
        }
        /// <summary>
        /// Removes all elements from this collection.
        /// </summary>
        /// <exception cref="TwinCAT.Core.CommandRunningException">Command is running and can not be cleared.</exception>
        public void Clear()
        {
            if (this.IsRunning)
            {
                throw new CommandRunningException(this);
            }
            lock (this)
            {
                this._commands.Clear();
            }
        }

        /// <summary>
        /// Determines whether the <see cref="T:TwinCAT.Core.CommandCollection" /> contains a specific value.
        /// </summary>
        /// <param name="item">The object to locate in the <see cref="T:TwinCAT.Core.CommandCollection" />.</param>
        /// <returns><c>true</c> if item is found in the <see cref="T:TwinCAT.Core.CommandCollection" />; otherwise, <c>false</c>.</returns>
        public bool Contains(Command item)
        {
            lock (this)
            {
                return this._commands.Contains(item);
            }
        }

        /// <summary>
        /// Copies to commands.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="arrayIndex">Index of the array.</param>
        public void CopyTo(Command[] array, int arrayIndex)
        {
            lock (this)
            {
                this._commands.CopyTo(array, arrayIndex);
            }
        }

        /// <summary>
        /// Gets the number of elements contained in this collection.
        /// </summary>
        /// <value>The count.</value>
        public int Count
        {
            // Read without the lock. The value can be out of date while another thread adds or
            // removes commands.
            get { return this._commands.Count; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is read only.
        /// </summary>
        /// <value><c>true</c> if this instance is read only; otherwise, <c>false</c>.</value>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Removes an element (command) from this collection.
        /// </summary>
        /// <param name="item">The command to remove.</param>
        /// <returns><c>true</c> if command was successfully removed.</returns>
        public bool Remove(Command item)
        {
            if (this.IsRunning)
            {
                throw new CommandRunningException(this);
            }
            lock (this)
            {
                return this._commands.Remove(item);
            }
        }

        #endregion

        #region IEnumerable<Command> Members

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>A <see cref="T:System.Collections.Generic.IEnumerator`1" /> that can be used to iterate through the collection.</returns>
        public IEnumerator<Command> GetEnumerator()
        {
            // Returns the live enumerator of the list without the lock. Changing the collection
            // during enumeration throws.
            return this._commands.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>An <see cref="T:System.Collections.IEnumerator" /> that can be used to iterate through the collection.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this._commands.GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // Sub-commands are disposed only when deep dispose is allowed. The base dispose
                // always runs, even if a sub-command's Dispose throws.
                if (disposing && (!this.preventDeepDispose))
                {
                    foreach (Command subCommand in this._commands)
                    {
                        if (subCommand is IDisposable disposable)
                        {
                            disposable.Dispose();
                        }
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        protected override void OnProcessingPrepare(CommandAction mode, IProgressProvider progress)
        {

            // Clears the exceptions of the previous run before the next one starts, so
            // SubCommandExceptions only shows the current run.
            this._exceptionsDict.Clear();
            base.OnProcessingPrepare(mode, progress);
        }

        /// <summary>
        /// Called when processing of a command has been started.
        /// </summary>
        /// <param name="action">The command action that will be executed next.</param>
        /// <param name="progress">The progress interface.</param>
        protected override void OnProcessingStarted(CommandAction action, IProgressProvider progress)
        {

            this._startTime = DateTime.Now;
            base.OnProcessingStarted(action, progress);
        }

        /// <summary>
        /// MaxValue marks the state of not running. The value is set at start and reset after the
        /// finish handling in the base class.
        /// </summary>
        private DateTime _startTime = DateTime.MaxValue;


        /// <summary>
        /// Called when processing of a command has been finished.
        /// </summary>
        /// <param name="action">The command action that will be executed next.</param>
        /// <param name="progress">The progress interface.</param>
        protected override void OnProcessingFinished(CommandAction action, IProgressProvider progress)
        {
            base.OnProcessingFinished(action, progress);
            this._startTime = DateTime.MaxValue;

        }

        /// <summary>
        /// Called when execution/undo of a command finished at all.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="progress">The progress.</param>
        protected override void OnProcessingCleanUp(CommandAction action, IProgressProvider progress)
        {
            base.OnProcessingCleanUp(action, progress);
        }
    }

    /// <summary>
    /// Class SubCommandFinishedEventArgs.
    /// </summary>
    public class SubCommandFinishedEventArgs : ProcessingFinishedEventArgs
    {
        /// <summary>
        /// The command collection where the event originated from.
        /// </summary>
        public readonly CommandCollection CommandSet;

        /// <summary>
        /// The list of commands pending.
        /// </summary>
        public readonly ICollection<Command> Pending;

        /// <summary>
        /// The list of commands already processed.
        /// </summary>
        public readonly ICollection<Command> Processed;

        /// <summary>
        /// Initializes a new instance of the <see cref="SubCommandFinishedEventArgs"/> class.
        /// </summary>
        /// <param name="commandContainer">The command container.</param>
        /// <param name="command">The command.</param>
        /// <param name="processed">The processed.</param>
        /// <param name="pending">The pending.</param>
        /// <param name="action">The action.</param>
        /// <param name="progress">The progress.</param>
        public SubCommandFinishedEventArgs(CommandCollection commandContainer, Command command, ICollection<Command> processed, ICollection<Command> pending, CommandAction action, IProgressProvider progress)
            : base(command, command.ProcessingResult, action, progress)
        {
            this.CommandSet = commandContainer;
            this.Processed = processed;
            this.Pending = pending;
        }
    }

    /// <summary>
    /// Class StartProcessCommand2.
    /// </summary>
    /// <seealso cref="AsyncCommand" />
    [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
    public class StartProcessCommand2 : AsyncCommand
    {
        /// <summary>
        /// The arguments.
        /// </summary>
        protected string args = string.Empty;
        /// <summary>
        /// The command.
        /// </summary>
        protected string cmd = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="StartProcessCommand2"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="context">The context.</param>
        protected StartProcessCommand2(string name, CommandContext context)
            : base(name, context)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="StartProcessCommand2"/> class.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="arguments">The arguments.</param>
        /// <param name="context">The context.</param>
        public StartProcessCommand2(string command, string arguments, CommandContext context)
            : base("Start process command", context)
        {
            // StartProcessCommand2 does not check command; a null command only fails when
            // Process.Start runs.
            this.args = arguments;
            this.cmd = command;
        }

        /// <summary>
        /// Gets the arguments.
        /// </summary>
        /// <value>The arguments.</value>
        public string Arguments
        {
            get
            {
                return this.args;
            }
        }

        /// <summary>
        /// Gets the command.
        /// </summary>
        /// <value>The command.</value>
        public string Command
        {
            get
            {
                return this.cmd;
            }
        }

        /// <summary>
        /// Starts execution.
        /// </summary>
        /// <param name="progress">The progress.</param>
        /// <param name="cancel">The cancel.</param>
        /// <returns></returns>
        /// <exception cref="ErrorException">Arguments not specified</exception>
        protected override Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            if (this.args == null)
            {
                throw new ErrorException("Arguments not specified");
            }

            // Process.Start returns null when no new process was started, for example when an
            // existing process was reused, so that case is reported as an error. The process
            // object is not kept.
            if (Process.Start(new ProcessStartInfo(this.cmd, this.Arguments)) != null)
            {
                this.SetSucceeded(true);
            }
            else
            {
                this.SetError(new ErrorException("Could not start process!"));
            }
            return Task.FromResult(this.IsSucceeded);
        }
    }

    /// <summary>
    /// Class StartProcessCommand.
    /// </summary>
    /// <seealso cref="AsyncCommand" />
    public class StartProcessCommand : AsyncCommand
    {
        /// <summary>
        /// The passwd.
        /// </summary>
        protected System.Security.SecureString passwd;
        /// <summary>
        /// The exit wait.
        /// </summary>
        protected bool exitWait;
        /// <summary>
        /// The process.
        /// </summary>
        protected Process process;
        /// <summary>
        /// The arguments.
        /// </summary>
        protected string args = string.Empty;
        /// <summary>
        /// The command.
        /// </summary>
        protected string cmd = string.Empty;
        /// <summary>
        /// The user.
        /// </summary>
        protected string userName = string.Empty;
        /// <summary>
        /// The domain.
        /// </summary>
        protected string domain = string.Empty;
        /// <summary>
        /// The result code.
        /// </summary>
        int resultCode = -1;
        /// <summary>
        /// Initializes a new instance of the <see cref="StartProcessCommand"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="context">The context.</param>
        protected StartProcessCommand(string name, CommandContext context)
            : base(name, context)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="StartProcessCommand"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="domain">The domain.</param>
        /// <param name="password">The password.</param>
        /// <param name="context">The context.</param>
        protected StartProcessCommand(string name, string userName, string domain, System.Security.SecureString password, CommandContext context)
            : base(name, context)
        {
            this.userName = userName;
            this.domain = domain;
            this.passwd = password;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="StartProcessCommand"/> class.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="arguments">The arguments.</param>
        /// <param name="context">The context.</param>
        /// <exception cref="System.ArgumentNullException">command</exception>
        public StartProcessCommand(string command, string arguments, CommandContext context)
            : base("StartProcessCommand", context)
        {
            // An empty or null command is rejected here, so the fallback on a null command in
            // OnExecuteAsync can only be reached through the protected constructors.
            if (string.IsNullOrEmpty(command))
            {
                throw new System.ArgumentNullException(nameof(command));
            }
            this.args = arguments;
            this.cmd = command;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StartProcessCommand"/> class.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="arguments">The arguments.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="domain">The domain.</param>
        /// <param name="password">The password.</param>
        /// <param name="context">The context.</param>
        /// <exception cref="System.ArgumentNullException">command</exception>
        public StartProcessCommand(string command, string arguments, string userName, string domain, System.Security.SecureString password, CommandContext context)
            : base("StartProcessCommand", context)
        {
            if (string.IsNullOrEmpty(command))
            {
                throw new System.ArgumentNullException(nameof(command));
            }
            this.args = arguments;
            this.cmd = command;
            this.userName = userName;
            this.domain = domain;
            this.passwd = password;
        }

        /// <summary>
        /// Gets the arguments.
        /// </summary>
        /// <value>The arguments.</value>
        public string Arguments
        {
            get
            {
                return this.args;
            }
        }

        /// <summary>
        /// Gets the command.
        /// </summary>
        /// <value>The command.</value>
        public string Command
        {
            get
            {
                return this.cmd;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether execution waits until the started process has exited.
        /// </summary>
        public bool WaitForExit
        {
            get { return this.exitWait; }
            set { this.exitWait = value; }
        }

        /// <summary>
        /// Starts the process.
        /// </summary>
        /// <param name="progress">The progress.</param>
        /// <param name="cancel">The cancellation token.</param>
        protected override async Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            // The message speaks of a document file because, when cmd is null, the arguments are
            // used as the program to start.
            if (this.args == null)
            {
                throw new ErrorException("Document file not specified");
            }

            string tmpCmd = string.Empty;
            string tmpArgs = string.Empty;

            if (this.cmd != null)
            {
                tmpCmd = Command;
                tmpArgs = Arguments;
            }
            else
            {
                // Quoted so that a path with spaces is passed as a single file name.
                tmpCmd = "\"" + this.Arguments + "\"";
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(tmpCmd, tmpArgs);
            // User name, domain and password are applied to the start information when a user
            // name is given; domain and password only on Windows, where they are supported.
            if (!string.IsNullOrEmpty(this.userName))
            {
                startInfo.UserName = this.userName;
                if (TcEnvironment.IsWindows)
                {
                    startInfo.Domain = this.domain;
                    startInfo.Password = this.passwd;
                }
            }


            this.process = new Process();
            this.process.StartInfo = startInfo;
            // Events must be enabled before Start, otherwise Exited does not fire and resultCode
            // stays at -1.
            this.process.Exited += new EventHandler(proc_Exited);
            this.process.EnableRaisingEvents = true;
            this.process.Start();

            if (this.exitWait)
            {
                // Waits without blocking and can be canceled. On cancel, the started process keeps
                // running.
                await this.process.WaitForExitAsync(cancel).ConfigureAwait(false);
                // resultCode is read from the exited process here, so it does not depend on
                // whether the Exited handler has run yet.
                this.resultCode = this.process.ExitCode;
                if (this.resultCode != 0)
                {
                    throw new ErrorException(string.Format(CultureInfo.CurrentCulture, "Process terminated with ErrorCode '{0}'", resultCode));
                }
            }
            // Without the wait for exit, success only means that the start succeeded. The exit
            // code is not checked.
            SetSucceeded(true);

            return this.IsSucceeded;
        }

        /// <summary>
        /// Handles the Exited event of the proc control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void proc_Exited(object sender, EventArgs e)
        {
            // This runs on a thread-pool thread and writes the field without synchronization.
            this.resultCode = this.process.ExitCode;
            this.OnProcessExit();
        }

        /// <summary>
        /// Occurs when [process exit].
        /// </summary>
        public event EventHandler ProcessExit;

        /// <summary>
        /// Raises the <see cref="ProcessExit"/> event.
        /// </summary>
        protected virtual void OnProcessExit()
        {
            if (this.ProcessExit != null)
            {
                this.ProcessExit.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Gets the result code.
        /// </summary>
        /// <value>The result code.</value>
        public int ResultCode
        {
            get
            {
                return this.resultCode;
            }
        }

    }
}
