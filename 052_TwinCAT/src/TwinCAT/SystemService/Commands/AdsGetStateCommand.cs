using System;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.PlugInFramework;
using TwinCAT.Services;
using TwinCAT.Utilities;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// AdsGetStateCommand class
    /// </summary>
    public class AdsGetStateCommand : AdsSystemServiceCommand
    {
        #region Fields
        AdsState _resultState;
        /// <summary>
        /// MaxValue marks "not measured"; it stays so when no state read took place.
        /// </summary>
        TimeSpan _resultWaitTime = TimeSpan.MaxValue;
        RouteStateInfo? _result;
        IRoute? _processingTarget;
        #endregion Fields

        #region ctor/dtor
        /// <summary>
        /// Initializes a new instance of the <see cref="AdsGetStateCommand"/> class.
        /// Default constructor.
        /// </summary>
        /// <param name="address">The backplane endpoint.</param>
        /// <param name="timeout">The communication timeout (Ms).</param>
        /// <param name="context">The context.</param>
        public AdsGetStateCommand(AmsAddress address, int timeout, bool force, SystemServiceContext context)
            : base("AdsGetStateCommand", address, force, context)
        {
            // A negative timeout selects the service default, with a separate default for the
            // local system than for remote ones.
            if (timeout < 0)
            {
                if (this.address.NetId.IsLocal)
                {
                    communicationTimeout = (int)GetCommunicationService().GetStateLocalTimeout.TotalMilliseconds;
                }
                else
                {
                    communicationTimeout = (int)GetCommunicationService().GetStateTimeout.TotalMilliseconds;
                }
            }
            else
            {
                communicationTimeout = timeout;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsGetStateCommand"/> class.
        /// AdsReadStateCommand Construtor.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="timeout">The communication timeout (Ms).</param>
        /// <param name="context">The context.</param>
        public AdsGetStateCommand(IAdsSession session, int timeout, bool force, SystemServiceContext context)
            : this(session.Address, timeout, force, context)
        {
            // The cast requires the session to be an AdsSession; any other IAdsSession throws
            // here.
            this.session = (AdsSession)session;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources;
        /// <c>false</c> to release only unmanaged resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        #endregion ctor/dtor

        #region Properties

        /// <summary>
        /// Gets the Result of the Command.
        /// </summary>
        public AdsState ResultState
        {
            get { return _resultState; }
        }

        /// <summary>
        /// Gets the result wait time.
        /// </summary>
        public TimeSpan ResultWaitTime
        {
            get { return _resultWaitTime; }
        }

        /// <summary>
        /// Gets the result.
        /// </summary>
        public RouteStateInfo? Result
        {
            get { return _result; }
        }

        /// <summary>
        /// Gets the processing target.
        /// </summary>
        public IRoute? ProcessingTarget 
        {
            get { return _processingTarget; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Executes the given <see cref="Command"/> in a Background Thread.
        /// </summary>
        /// <param name="progress">The ProgressProvider from the backgroundthread.</param>
        /// <param name="cancel"></param>
        /// <returns></returns>
        protected async override Task<bool> OnExecuteAsync(IProgressProvider? progress, System.Threading.CancellationToken cancel)
        {
            this._result = null;
            this._resultState = AdsState.Invalid;
            this._resultWaitTime = TimeSpan.MaxValue;

            // A disposed command returns the current success flag without touching the target.
            if (!Disposed)
            {
                //fetch internal instance
                _processingTarget = PlugInFramework.SingletonPlugIn<SystemServiceClass>.GetInstanceOrThrow().LookupTarget(this.address.NetId);
                if (_processingTarget == null)
                {
                    throw new TargetNotFoundException(address.NetId);
                }

                if (cancel.IsCancellationRequested)
                {
                    this.SetError(new System.Threading.Tasks.TaskCanceledException(),
                        CommandResult.Cancelled);
                    // A cancelled request still yields a result holding the Invalid state and the
                    // cancel error.
                    this._result = new RouteStateInfo(_processingTarget, Address, _resultState, _resultWaitTime, Exception);
                }
                else
                {
                    try
                    {
                        AdsSession session = Session;
                        AdsSessions sessionSettings = this.GetSessions();
                        // Offline mode blocks all reads; local-only mode blocks reads from remote
                        // sessions.
                        if (sessionSettings.OnlineMode == OnlineModeType.Offline ||
                            (sessionSettings.OnlineMode == OnlineModeType.LocalOnly && !session.NetId.IsLocal))
                        {
                            throw new SystemOfflineException();
                        }
                        // try to get connection
                        if (!session.IsConnected)
                        {
                            throw new SessionNotConnectedException(session);
                        }
                        var connection = session.EnsureConnection();
                        if (connection != null && !connection.Disposed)
                        {
                            // Wait time covers only the state read, measured with wall-clock time.
                            DateTime start = DateTime.MinValue;
                            DateTime finished = DateTime.MinValue;
                            start = DateTime.Now;

                            // The state read runs while connection-rejected errors are suppressed
                            // on this connection.
                            using (new PreventConnectionRejectedError(connection))
                            {
                                if (this.force)
                                {
                                    // Force clears the fail-fast state so a connection that
                                    // recently failed is tried again.
                                    FailFastHandlerResetter.Reset(connection);
                                }

                                TwinCAT.Ads.StateInfo stateInfo;
                                ResultReadDeviceState deviceState;
                                // The timeout applies only for the read and is restored when the
                                // block ends.
                                using (new AdsTimeoutSetter(connection, this.communicationTimeout))
                                {
                                    deviceState = await connection.ReadStateAsync(cancel).ConfigureAwait(false);
                                }
                                stateInfo = deviceState.State;
                                finished = DateTime.Now;
                                _resultState = stateInfo.AdsState;
                                _resultWaitTime = finished - start;
                                if (deviceState.Succeeded)
                                {
                                    SetSucceeded(true);
                                }
                                else
                                {
                                    // A read that returns an error still records state and wait
                                    // time before the error is set.
                                    SetError(AdsErrorException.Create(deviceState.ErrorCode));
                                }
                            }
                            _result = new RouteStateInfo(_processingTarget, Address, _resultState, _resultWaitTime, Exception);
                        }
                        else
                        {
                            // A missing or disposed connection counts as success with state
                            // Invalid.
                            this.SetSucceeded(true);
                            this._result = new RouteStateInfo(_processingTarget, Address, _resultState, _resultWaitTime, Exception);
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure counts as success here; callers must check the state in
                        // Result, not the success flag.
                        this.SetSucceeded(true);
                        this._result = new RouteStateInfo(_processingTarget, Address, _resultState, _resultWaitTime, Exception);
                    }
                }
            }
            return IsSucceeded;
        }

        /// <summary>
        /// Determines whether the specified Object is equal to this instance.
        /// </summary>
        /// <param name="obj">The object to compare with this object.</param>
        /// <returns><c>true</c> if the specified Object is equal; otherwise, <c>false</c>.</returns>
        public override bool Equals(object? obj)
        {
            // Two commands are equal when their types and addresses match; timeout and force are
            // ignored.
            if (obj == null)
            {
                return false;
            }
            if (this.GetType() != obj.GetType())
            {
                return false;
            }
            AdsGetStateCommand o2 = (AdsGetStateCommand)obj;
            if (!this.address.Equals(o2.address))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Implements the == operator.
        /// </summary>
        /// <param name="o1">The first object to compare.</param>
        /// <param name="o2">The second object to compare.</param>
        /// <returns>
        /// Returns <c>true</c> if both objects are equal, otherwise <c>false</c>.
        /// </returns>
        public static bool operator ==(AdsGetStateCommand o1, AdsGetStateCommand o2)
        {
            if (Object.Equals(o1, null))
            {
                if (Object.Equals(o2, null))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return o1.Equals(o2);
        }

        /// <summary>
        /// Implements the != operator.
        /// </summary>
        /// <param name="o1">The o1.</param>
        /// <param name="o2">The o2.</param>
        /// <returns>
        /// Returns <c>true</c> if both objects are different, otherwise <c>false</c>.
        /// </returns>
        public static bool operator !=(AdsGetStateCommand o1, AdsGetStateCommand o2)
        {
            return !(o1 == o2);
        }

        /// <summary>
        /// Serves as a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"></see>.
        /// </returns>
        public override int GetHashCode()
        {
            // Hash depends on the address only, matching Equals.
            int hash = 10;
            hash = 91 * hash + Address.GetHashCode();
            return hash;
        }

        #endregion Methods
    }
}
