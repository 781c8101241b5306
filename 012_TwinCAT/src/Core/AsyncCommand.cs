/*
 * Adds task-based execute and undo to the Command base. ExecuteAsync and UndoAsync store the given
 * SynchronizationContext and, when one is present, wrap the progress provider in
 * ProgressAsynchronizer so that every progress call is marshalled to that context; both then hand
 * off to processAsync. processAsync runs prepare, the async execute or undo hook, and in its
 * finally block the finished notification and clean-up, and returns processResult. The synchronous
 * OnExecute and OnUndo overrides block on the async hooks through AsyncHelper.RunSync. The started
 * and finished overrides raise the *Async events on the current thread first, then forward to the
 * base handlers through the context when one is set.
 */
using TwinCAT.Core;
using System;
using System.Threading;
using System.Globalization;
using System.Threading.Tasks;

namespace TwinCAT.Core;

/// <summary>
/// Subclasses must implement OnExecuteAsync and may override OnUndoAsync and Dispose(bool) to add
/// undo logic and resource release.
/// </summary>
public abstract class AsyncCommand : Command, IDisposable
{
    /// <summary>
    /// Set only by Dispose(); InjectError checks it and refuses to store an error once it is true.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// Context used to marshal the base started and finished handlers. Every ExecuteAsync or
    /// UndoAsync call overwrites it, so a value set through Synchronizer lasts only until the next
    /// run unless that run passes it back in, as BeginExecute does.
    /// </summary>
    private SynchronizationContext _synchronizer;
    /// <summary>
    /// The provider actually handed to processAsync: either the caller's provider or a
    /// ProgressAsynchronizer wrapped around it.
    /// </summary>
    private IProgressProvider _progress;
    /// <summary>
    /// Written under lock(this) by InjectError; read by InjectedError and IsErrorInjected.
    /// </summary>
    private Exception injectedError;

    protected AsyncCommand(string name, CommandContext context) : base(name, context)
    {
    }

    protected AsyncCommand(string name, ProgressStatusMode writeStatus, CommandContext context) : base(name, writeStatus, context)
    {
    }

    /// <summary>
    /// Name-only constructor; the command runs with CommandContext.Empty.
    /// </summary>
    protected AsyncCommand(string name) : base(name, CommandContext.Empty)
    {
    }

    /// <summary>
    /// The finalizer passes false, so an override of Dispose(bool) must touch only unmanaged state
    /// on that path. It does not run after Dispose() because that call suppresses finalization.
    /// </summary>
    ~AsyncCommand()
    {
        Dispose(false);
    }

    public bool Disposed
    {
        get
        {
            return disposed;
        }
    }

    /// <summary>
    /// The work hook awaited by processAsync. The outcome recorded there comes from processResult,
    /// so a failure has to surface as an exception or through SetError, SetCanceled or SetTimeout.
    /// </summary>
    protected abstract Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel);

    /// <summary>
    /// Safe to call repeatedly: a second call returns before Dispose(bool) runs again.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;

        Dispose(true);

        disposed = true;
        // Stops the finalizer from calling Dispose(false) after the managed release has already
        // happened.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Empty by default. disposing is true when called from Dispose() and false when called from
    /// the finalizer.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }

	#region Events

    /// <summary>
    /// Raised directly on the thread that runs processAsync, before the base handler and without
    /// going through the Synchronizer.
    /// </summary>
    public event EventHandler<ProcessingFinishedEventArgs> ProcessingFinishedAsync;

    public event EventHandler<ProcessingStartedEventArgs> ProcessingStartedAsync;

    #endregion

    /// <summary>
    /// Raises ProcessingStartedAsync inline, then runs the base handler either on the
    /// Synchronizer's thread or inline when no context is set.
    /// </summary>
    protected override void OnProcessingStarted(CommandAction action, IProgressProvider progress)
    {
        if (ProcessingStartedAsync != null)
        {
            ProcessingStartedEventArgs args = new ProcessingStartedEventArgs(
                this,
                action,
                progress);
            ProcessingStartedAsync(this, args);
        }
        new ProcessingStartedEventArgs(
            this,
            action,
            progress);
        if (_synchronizer != null)
        {
            // SendOrPostCallback accepts a single object, so action and progress are packed into
            // an array and unpacked by index. The order must match the array built at the Send
            // call.
            SendOrPostCallback delegateObj = (object result) =>
            {
                object[] array = (object[])result;
                base.OnProcessingStarted((CommandAction)array[0], (IProgressProvider)array[1]);
            };
            // Send is synchronous: the worker thread blocks until the base handler has finished on
            // the context's thread.
            _synchronizer.Send(delegateObj,
                new object[] { action, progress });
        }
        else
        {
            base.OnProcessingStarted(action, progress);
        }
    }

    /// <summary>
    /// Called from processAsync's finally block and from the default OnUndoAsync. The event args
    /// carry the current processResult. Marshalling follows the same path as OnProcessingStarted.
    /// </summary>
    protected override void OnProcessingFinished(CommandAction action, IProgressProvider progress)
    {
        if (ProcessingFinishedAsync != null)
        {
            ProcessingFinishedEventArgs args = new ProcessingFinishedEventArgs(
                this,
                processResult,
                action,
                progress);
            ProcessingFinishedAsync(this, args);
        }
        if (_synchronizer != null)
        {
            SendOrPostCallback delegateObj = (object result) =>
            {
                object[] array = (object[])result;
                base.OnProcessingFinished((CommandAction)array[0], (IProgressProvider)array[1]);
            };
            _synchronizer.Send(delegateObj,
                new object[] { action, progress });
        }
        else
        {
            base.OnProcessingFinished(action, progress);
        }
    }

    /// <summary>
    /// Reads and writes are guarded by lock(this). BeginExecute reads this value before it switches
    /// threads.
    /// </summary>
    public SynchronizationContext Synchronizer
    {
        get
        {
            lock (this)
            {
                return _synchronizer;
            }
        }
        set
        {
            lock (this)
            {
                _synchronizer = value;
            }
        }
    }

    /// <summary>
    /// True when a context is set, meaning the base started and finished handlers are marshalled
    /// through it.
    /// </summary>
    public bool AreEventsSynchronized
    {
        get
        {
            lock (this)
            {
                return _synchronizer != null;
            }
        }
    }

    /// <summary>
    /// For example, when called from a UI thread with that thread's context, every progress update
    /// issued by OnExecuteAsync on a pool thread is sent back to the UI thread.
    /// </summary>
    public Task<CommandResult> ExecuteAsync(IProgressProvider progress, SynchronizationContext synchronizer,
                                         CancellationToken cancel)
    {
        // Replaces whatever Synchronizer held before, including null.
        _synchronizer = synchronizer;
        if (_synchronizer != null)
        {
            // From here on, each progress call blocks the worker until the context's thread has
            // executed it.
            _progress = new ProgressAsynchronizer(synchronizer, progress);
        }
        else
        {
            _progress = progress;
        }
        return processAsync(CommandAction.Execute, _progress, cancel);
    }

    /// <summary>
    /// Captures SynchronizationContext.Current. On a thread-pool thread this is null, so progress
    /// is used directly without marshalling.
    /// </summary>
    public Task<CommandResult> ExecuteAsync(IProgressProvider progress, CancellationToken cancel)
    {
        return ExecuteAsync(progress, SynchronizationContext.Current, cancel);
    }

    /// <summary>
    /// Starts an asynchronous execution. 
    /// </summary>
    /// <returns>see <see cref="Task"/></returns>
    public Task<CommandResult> ExecuteAsync(CancellationToken cancel)
    {
        // Runs with NullProgress.Create as the progress sink.
        return ExecuteAsync(NullProgress.Create, cancel);
    }

    /// <summary>
    /// Source of the most recent BeginExecute call. Each call replaces it, so CancelRequest reaches
    /// only the latest run.
    /// </summary>
    private CancellationTokenSource _cancelRequest;

    /// <summary>
    /// Starts the execution on a worker thread and returns at once (with the <see cref="Synchronizer"/> set
    /// before); <see cref="ProcessingFinishedAsync"/> and the callback report the end, <see cref="CancelRequest"/>
    /// cancels it.
    /// </summary>
    public IAsyncResult BeginExecute(AsyncCallback callback, IProgressProvider progress)
    {
        var cancel = new CancellationTokenSource();
        _cancelRequest = cancel;
        // Read before Task.Run because SynchronizationContext.Current is null on the pool thread;
        // passing the stored value explicitly keeps marshalling active there.
        var synchronizer = Synchronizer;
        // Task.Run with an async delegate yields the unwrapped Task<CommandResult>, which is also
        // the IAsyncResult handed back to the caller.
        var task = Task.Run(() => ExecuteAsync(progress, synchronizer, cancel.Token));
        if (callback != null)
        {
            // The callback receives the completed task as its IAsyncResult. It runs on the default
            // scheduler, not on the Synchronizer.
            task.ContinueWith(t => callback(t), TaskScheduler.Default);
        }
        return task;
    }

    /// <summary>
    /// Cancels the execution started by <see cref="BeginExecute"/>.
    /// </summary>
    public void CancelRequest()
    {
        // Does nothing if BeginExecute has never been called. The token reaches OnExecuteAsync,
        // and the hook decides how to honour it.
        _cancelRequest?.Cancel();
    }

    /// <summary>
    /// Mirrors ExecuteAsync with CommandAction.Undo, including the overwrite of Synchronizer and
    /// the progress wrapping.
    /// </summary>
    public Task<CommandResult> UndoAsync(IProgressProvider progress, SynchronizationContext synchronizer,
                                         CancellationToken cancel)
    {
        _synchronizer = synchronizer;
        if (_synchronizer != null)
        {
            _progress = new ProgressAsynchronizer(synchronizer, progress);
        }
        else
        {
            _progress = progress;
        }
        return processAsync(CommandAction.Undo, _progress, cancel);
    }

    public Task<CommandResult> UndoAsync(IProgressProvider progress, CancellationToken cancel)
    {
        // Passes a null context instead of the current one, so this overload never marshals
        // progress or base handlers.
        return UndoAsync(progress, null, cancel);
    }

    public Task<CommandResult> UndoAsync(CancellationToken cancel)
    {
        return UndoAsync(NullProgress.Create, cancel);
    }
	
    /// <summary>
    /// The synchronous path blocks the caller while OnExecuteAsync runs on the thread pool via
    /// RunSync, without a cancellation token. It returns whatever base.OnExecute returns.
    /// </summary>
    protected override bool OnExecute(IProgressProvider progress)
    {
        bool result = AsyncHelper.RunSync(() =>
        {
            return this.OnExecuteAsync(progress, CancellationToken.None);
        });
       
        return base.OnExecute(progress);
    }

    /// <summary>
    /// Same blocking pattern as OnExecute, applied to OnUndoAsync, and it returns whatever
    /// base.OnUndo returns.
    /// </summary>
    protected override bool OnUndo(IProgressProvider progress)
    {
        var asyncResult = AsyncHelper.RunSync(() =>
        {
            return this.OnUndoAsync(progress, CancellationToken.None);
        });
        
        return base.OnUndo(progress);
    }

    public Exception InjectedError
    {
        get
        {
            lock (this)
            {
                return injectedError;
            }
        }
    }

    /// <summary>
    /// Throws ObjectDisposedException after Dispose(). Passing null clears a previously injected
    /// error.
    /// </summary>
    public void InjectError(Exception error)
    {
        if (disposed)
            throw new ObjectDisposedException("AsyncCommand");

        lock (this)
        {
            injectedError = error;
        }
    }

    /// <summary>
    /// True once a non-null error has been stored by InjectError.
    /// </summary>
    public bool IsErrorInjected
    {
        get
        {
            return injectedError != null;
        }
    }

    protected override void OnProcessingPrepare(CommandAction mode, IProgressProvider progress) => base.OnProcessingPrepare(mode, progress);

    protected override void OnProcessingCleanUp(CommandAction action, IProgressProvider progress) => base.OnProcessingCleanUp(action, progress);

    /// <summary>
    /// Default undo sets progress to 100, raises the finished notification and reports true only
    /// when processResult is Ok. The null check matters when it is called directly, since
    /// processAsync never passes null.
    /// </summary>
    protected virtual Task<bool> OnUndoAsync(IProgressProvider progress, CancellationToken cancel)
    {
        if (progress != null)
        {
            progress.ProgressPercentage = 100;
        }
        OnProcessingFinished(CommandAction.Undo, progress);
        bool ret = (processResult == CommandResult.Ok);
        return Task.FromResult(ret);
    }

    /// <summary>
    /// The order is: trace, validate, progress 0, prepare, hook, progress 100. Afterwards, even on
    /// failure, come the finished notification and then clean-up. The result is processResult, not
    /// the hook's return value.
    /// </summary>
    protected async Task<CommandResult> processAsync(CommandAction action, IProgressProvider progress,
                                                     CancellationToken cancel)
    {
        CoreModule.TraceCommand.TraceInformation(string.Format(CultureInfo.InvariantCulture, "{0}: Command '{1}' processing start as action '{2}'!", "Command.process", InternalName, action.ToString()));
        CoreModule.TraceCommand.TraceVerbose(string.Format(CultureInfo.InvariantCulture, "{0}: {1}: '{2}'", "Command.process", "CommandName", Name));
        CoreModule.TraceCommand.TraceVerbose(string.Format(CultureInfo.InvariantCulture, "{0}: {1}: {2}", "Command.process", "Description", Description));
        // Only Execute and Undo are accepted. Because the method is async, the ArgumentException
        // ends up in the returned task, and neither the finished notification nor clean-up runs.
        if ((action != CommandAction.Execute) && (action != CommandAction.Undo))
            throw new ArgumentException("Wrong command action");
        // Guarantees that prepare, the hooks, finished and clean-up never receive a null provider.
        if (progress == null)
            progress = new NullProgress();
        WriteProgress(0, progress);
        try
        {
            // Any exception from prepare or the hook, OperationCanceledException included since it
            // derives from Exception, is caught here and recorded as Failed instead of
            // propagating.
            try
            {
                CoreModule.TraceCommand.TraceStart(GetType(), "OnProcessingPrepare", "Command Name: '{0}'", InternalName);
                OnProcessingPrepare(action, progress);
                CoreModule.TraceCommand.TraceStop(GetType(), "OnProcessingPrepare", "CommandName '{0}'", InternalName);

                if (action == CommandAction.Execute)
                {
                    CoreModule.TraceCommand.TraceStart(GetType(), "OnExecute", string.Format(CultureInfo.InvariantCulture, "{0} '{1}'", "CommandName", InternalName));
                    // ConfigureAwait(false) lets the rest of the method resume on a pool thread.
                    // Progress and base handlers still reach the context only through the wrapper
                    // and _synchronizer.
                    await OnExecuteAsync(progress, cancel).ConfigureAwait(false);
                    CoreModule.TraceCommand.TraceStop(GetType(), "OnExecute", string.Format(CultureInfo.InvariantCulture, "{0} '{1}'", "CommandName", InternalName));
                }
                else
                {
                    CoreModule.TraceCommand.TraceStart(GetType(), "OnUndo", string.Format(CultureInfo.InvariantCulture, "{0} '{1}'", "CommandName", InternalName));
                    await OnUndoAsync(progress, cancel).ConfigureAwait(false);
                    CoreModule.TraceCommand.TraceStop(GetType(), "OnUndo", string.Format(CultureInfo.InvariantCulture, "{0} '{1}'", "CommandName", InternalName));
                }

                CoreModule.TraceCommand.TraceInformation("{0}: Command '{1}' succeeded!", "Command.process", InternalName);
            }
            catch (Exception ex)
            {
                CoreModule.TraceCommand.TraceError(string.Format(CultureInfo.InvariantCulture, "{0}: Command '{1}' failed!", "Command.process", InternalName), ex);
                SetError(ex, CommandResult.Failed);
            }
            finally
            {
                // Progress is written as 100 even when the hook threw.
                WriteProgress(100, progress);
            }
        }
        catch (OperationCanceledException aex)
        {
            if ((processResult != CommandResult.Timeout) || (processResult != CommandResult.Canceled))
                SetError(aex, CommandResult.Timeout);
            if (processResult != CommandResult.Timeout)
                CoreModule.TraceCommand.TraceWarning("{0}: Aborted Command '{1}' has CommandResult '{2}'", "Command.process", InternalName, processResult.ToString());
            if (ProcessingStatus != CommandAction.Stopped)
                CoreModule.TraceCommand.TraceWarning("{0}: Aborted Command '{1}' has ExecutingStatus '{2}'", "Command.process", InternalName, ProcessingStatus.ToString());
            var msg = aex.Message;
            CoreModule.TraceCommand.TraceWarning("{0}: Command '{1}' failed because the worker thread was aborted ({2})", "Command.process", InternalName, msg);
        }
        finally
        {
            CoreModule.TraceCommand.TraceStart(GetType(), "OnProcessingFinished",
                "CommandName: {0} Status: {1}", InternalName, commandProcessingStatus);
            // Runs after every path through the try blocks, so subscribers are notified on
            // success, failure and cancellation alike.
            OnProcessingFinished(commandProcessingStatus, progress);
            CoreModule.TraceCommand.TraceStop(GetType(), "OnProcessingFinished",
                "CommandName: {0} Status: {1}", InternalName, commandProcessingStatus);

            CoreModule.TraceCommand.TraceStart(GetType(), "OnProcessingCleanup",
                "CommandName: {0} Action: {1}", InternalName, action);
            // Clean-up always follows the finished notification, never precedes it.
            OnProcessingCleanUp(action, progress);
            CoreModule.TraceCommand.TraceStop(GetType(), "OnProcessingCleanup",
                "CommandName: {0} Action: {1}", InternalName, action);

            CoreModule.TraceCommand.TraceInformation(string.Format(CultureInfo.InvariantCulture, "{0} '{1}' {2} '{3}'!", "Command", InternalName, "processing ended with result", ProcessingResult.ToString()));
            if (ex != null)
            {
                CoreModule.TraceCommand.TraceError(string.Format(CultureInfo.InvariantCulture, "{2}: {0} '{1}' {3}:", "Commmand", InternalName, "Command.process", "processing ended with the following error"), ex);
            }
        }
        // Reflects whatever the hooks, SetError, SetCanceled or SetTimeout left in processResult.
        return processResult;
    }

    /// <summary>
    /// For use inside the hooks: records a TaskCanceledException with result Canceled, which
    /// processAsync then returns.
    /// </summary>
    protected void SetCanceled()
    {
        SetError(new TaskCanceledException(), CommandResult.Canceled);
    }

    /// <summary>
    /// Same as SetCanceled, but the recorded result is Timeout.
    /// </summary>
    protected void SetTimeout()
    {
        SetError(new TaskCanceledException(), CommandResult.Timeout);
    }

    /// <summary>
    /// The default token never cancels; subclasses may override this.
    /// </summary>
    protected virtual CancellationToken CreateCancellationToken()
    {
        return CancellationToken.None;
    }

    private delegate CommandResult ProcessingDelegate(IProgressProvider progress);

    /// <summary>
    /// Forwards each IProgressProvider member to the wrapped provider via
    /// SynchronizationContext.Send. The calling thread blocks until the context's thread has run
    /// the call. Any value read inside the callback is stored in a captured local and returned
    /// after Send completes.
    /// </summary>
    private class ProgressAsynchronizer : IProgressProvider
    {
        private delegate void setDoubleDelegate(double dbl);

        private delegate void setStringDelegate(string str);

        private delegate string getStringDelegate();

        private delegate double getDoubleDelegate();

        private delegate void setProgressStatusDelegate(double val, string status);

        private delegate void initDelegate(double start, double stop);

        private delegate void resetDelegate();

        private delegate IProgressProvider getSubProgressDelegate(double dbl);

        private delegate IProgressProvider getSubProgressDelegate2(double start, double stop);

        private delegate IProgressProvider getAvailableSubProgressDelegate();

        /// <summary>
        /// Never null: the constructor substitutes a NullProgress when given null.
        /// </summary>
        private IProgressProvider external;

        private SynchronizationContext _syncContext;


        public ProgressAsynchronizer(SynchronizationContext syncContext, IProgressProvider external)
        {
            // The context is mandatory, because every member sends through it.
            if (syncContext == null) throw new ArgumentNullException("syncContext");
            if (external == null)
            {
                this.external = new NullProgress();
            }
            else
            {
                this.external = external;
            }
            _syncContext = syncContext;
        }

        #region IProgressProvider Members

        /// <summary>
        /// Sub-providers obtained this way are returned unwrapped, so calls made on them run on the
        /// caller's thread rather than through the context.
        /// </summary>
        public IProgressProvider GetSubProgress(double percentage)
        {
            IProgressProvider ret = new NullProgress();
            SendOrPostCallback del = (object s) =>
            {
                object[] o = (object[])s;
                ret = external.GetSubProgress((double)o[0]);
            };
            _syncContext.Send(del, new object[] { percentage });
            return ret;
        }

        public double AvailableSubProgressPercentage
        {
            get
            {
                double ret = 0;
                SendOrPostCallback del = (object s) =>
                {
                    object[] o = (object[])s;
                    ret = external.AvailableSubProgressPercentage;
                };
                // Members without arguments send an empty array, which the callback ignores.
                _syncContext.Send(del, new object[0]);
                return ret;
            }
        }

        public IProgressProvider GetAvailableSubProgress()
        {
            IProgressProvider ret = NullProgress.Create;
            SendOrPostCallback del = (object s) =>
            {
                object[] o = (object[])s;
                ret = external.GetAvailableSubProgress();
            };
            _syncContext.Send(del, new object[0]);
            return ret;
        }

        /// <summary>
        /// Both bounds are packed in order and unpacked by the same indices.
        /// </summary>
        public IProgressProvider GetSubProgress(double startPercentage, double endPercentage)
        {
            IProgressProvider ret = NullProgress.Create;
            SendOrPostCallback del = (object s) =>
            {
                object[] o = (object[])s;
                ret = external.GetSubProgress((double)o[0], (double)o[1]);
            };
            _syncContext.Send(del, new object[] { startPercentage, endPercentage });
            return ret;
        }

        public void Init(double startValue, double stopValue)
        {
            SendOrPostCallback del = (object s) =>
            {
                object[] o = (object[])s;
                external.Init((double)o[0], (double)o[1]);
            };
            _syncContext.Send(del, new object[] { startValue, stopValue });
        }

        public void Reset()
        {
            SendOrPostCallback del = (object s) =>
            {
                external.Reset();
            };
            _syncContext.Send(del, new object[0]);
        }

        public string Status
        {
            get
            {
                string ret = string.Empty;
                SendOrPostCallback del = (object s) =>
                {
                    object[] o = (object[])s;
                    ret = external.Status;
                };
                _syncContext.Send(del, new object[0]);
                return ret;
            }
            set
            {
                SendOrPostCallback del = (object s) =>
                {
                    object[] o = (object[])s;
                    external.Status = (string)o[0];
                };
                // The new status travels as the single array element and is cast back to string on
                // the context's thread.
                _syncContext.Send(del, new object[] { value });
            }
        }

        public double ScaledProgress
        {
            get
            {
                double ret = 0;
                SendOrPostCallback del = (object s) =>
                {
                    object[] o = (object[])s;
                    ret = external.ScaledProgress;
                };
                _syncContext.Send(del, new object[] { });
                return ret;
            }
            set
            {
                SendOrPostCallback del = (object s) =>
                {
                    object[] o = (object[])s;
                    external.ScaledProgress = (double)o[0];
                };
                _syncContext.Send(del, new object[] { value });
            }
        }

        public double ProgressPercentage
        {
            get
            {
                double ret = 0;
                SendOrPostCallback del = (object s) =>
                {
                    object[] o = (object[])s;
                    ret = external.ProgressPercentage;
                };
                _syncContext.Send(del, new object[0]);
                return ret;
            }
            set
            {
                SendOrPostCallback del = (object s) =>
                {
                    object[] o = (object[])s;
                    external.ProgressPercentage = (double)o[0];
                };
                _syncContext.Send(del, new object[] { value });
            }
        }

        public double StartValue
        {
            get
            {
                double ret = 0;
                SendOrPostCallback del = (object s) =>
                {
                    object[] o = (object[])s;
                    ret = external.StartValue;
                };
                _syncContext.Send(del, new object[0]);
                return ret;
            }
        }

        public double EndValue
        {
            get
            {
                double ret = 0;
                SendOrPostCallback del = (object s) =>
                {
                    object[] o = (object[])s;
                    ret = external.EndValue;
                };
                _syncContext.Send(del, new object[0]);
                return ret;
            }
        }

        public double StartPercentage
        {
            get
            {
                double ret = 0;
                SendOrPostCallback del = (object s) =>
                {
                    object[] o = (object[])s;
                    ret = external.StartPercentage;
                };
                _syncContext.Send(del, new object[0]);
                return ret;
            }
        }

        public double EndPercentage
        {
            get
            {
                double ret = 0;
                SendOrPostCallback del = (object s) =>
                {
                    object[] o = (object[])s;
                    ret = external.EndPercentage;
                };
                _syncContext.Send(del, new object[0]);
                return ret;
            }
        }

        public void ProgressFinalize()
        {
            SendOrPostCallback del = (object a) =>
            {
                external.ProgressFinalize();
            };
            _syncContext.Send(del, new object[0]);
        }

        /// <summary>
        /// Percentage and status are sent together in one Send, so the wrapped provider sees them
        /// as one update.
        /// </summary>
        public void SetProgress(double percentage, string status)
        {
            SendOrPostCallback del = (object a) =>
            {
                object[] o = (object[])a;
                external.SetProgress((double)o[0], (string)o[1]);
            };
            _syncContext.Send(del, new object[] { percentage, status });
        }

        public void SetProgressScaled(double scaled, string status)
        {
            SendOrPostCallback del = (object a) =>
            {
                object[] o = (object[])a;
                external.SetProgressScaled((double)o[0], (string)o[1]);
            };
            _syncContext.Send(del, new object[] { scaled, status });
        }

        #endregion
    }
}
