namespace TwinCAT.SystemService.Commands
{
    using TwinCAT.Ads;
    using TwinCAT.Core;
    using TwinCAT.Management;
    using TwinCAT.Network;
    using TwinCAT.Services;
    using System;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Enum addressMode
    /// </summary>
    enum addressMode
    {
        NetId,
        Ip,
        AddressString
    }
    /// <summary>
    /// Class SearchTargetsCommand.
    /// </summary>
    public class SearchTargetsCommand : SearchTargetsBaseCommand
    {
        private addressMode _mode;
        private RouteInfo _addressInfo;
        private bool _onlyFirst;
        private bool _forceSearch;
        private TimeSpan _broadcastTimeout;
        private string[] _networkAdapters;
        private BroadcastCommand _broadcastCommand;

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchTargetsCommand"/> class.
        /// </summary>
        /// <param name="destination">The destination.</param>
        /// <param name="netId">The net id.</param>
        /// <param name="onlyFirst">Indicates if only the first result shall be returned from a multicast. Otherwise all discovered routes are returned.</param>
        /// <param name="forceSearch">if set to <c>true</c> [force search].</param>
        /// <param name="broadcastTimeout">The broadcast timeout.</param>
        /// <param name="context">The context.</param>
        public SearchTargetsCommand(AmsNetId destination, AmsNetId netId, bool onlyFirst, bool forceSearch, TimeSpan broadcastTimeout, SystemServiceContext context)
            : base("SearchTargets", destination, context)
        {
            // Net id searches go through Init with no adapter filter.
            _addressInfo = new RouteInfo(netId);
            Init(addressMode.NetId, null, onlyFirst, forceSearch, broadcastTimeout);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchTargetsCommand"/> class.
        /// </summary>
        /// <param name="destination">The destination.</param>
        /// <param name="netId">The net id.</param>
        /// <param name="context">The context.</param>
        public SearchTargetsCommand(AmsNetId destination, AmsNetId netId, SystemServiceContext context) : this(destination, netId, false, false, CommunicationService.DefaultDiscoveryDuration, context)
        {
        }



        /// <summary>
        /// Initializes a new instance of the <see cref="SearchTargetsCommand"/> class.
        /// </summary>
        /// <param name="destination">The destination.</param>
        /// <param name="ip">The ip.</param>
        /// <param name="broadcastTimeout">The broadcast timeout.</param>
        /// <param name="context">The context.</param>
        public SearchTargetsCommand(AmsNetId destination, IPAddress ip, TimeSpan broadcastTimeout, SystemServiceContext context) : base("SearchTargets", destination, context)
        {
            _addressInfo = new RouteInfo(ip);
            // An IP search always stops at the first answer and never forces a search, whatever
            // the caller wanted.
            Init(addressMode.Ip, null, true, false, broadcastTimeout);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchTargetsCommand"/> class.
        /// </summary>
        /// <param name="destination">The destination.</param>
        /// <param name="ip">The ip.</param>
        /// <param name="context">The context.</param>
        public SearchTargetsCommand(AmsNetId destination, IPAddress ip, SystemServiceContext context) : this(destination, ip, CommunicationService.DefaultDiscoveryDuration, context)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchTargetsCommand"/> class.
        /// </summary>
        /// <param name="destination">The destination.</param>
        /// <param name="nameOrAddress">The name or address.</param>
        /// <param name="context">The context.</param>
        public SearchTargetsCommand(AmsNetId destination, string nameOrAddress, SystemServiceContext context) : this(destination, nameOrAddress, null, false, false, CommunicationService.DefaultDiscoveryDuration, context)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchTargetsCommand"/> class.
        /// </summary>
        /// <param name="destination">The destination.</param>
        /// <param name="nameOrAddress">The name or address.</param>
        /// <param name="networkAdapters">The network adapters.</param>
        /// <param name="onlyfirst">The value that indicates that search shall be continued for further results of not.</param>
        /// <param name="forceSearch">The value that indicates that the route properties shall be read explicitly.</param>
        /// <param name="broadcastTimeout">The broadcast timeout.</param>
        /// <param name="context">The context.</param>
        /// <exception cref="System.ArgumentException">nameOrAddress</exception>
        public SearchTargetsCommand(AmsNetId destination, string nameOrAddress, string[] networkAdapters, bool onlyfirst, bool forceSearch, TimeSpan broadcastTimeout, SystemServiceContext context) : base("SearchTargets", destination, context)
        {
            // Null or empty input is rejected because it cannot be classified as an IP address, a
            // net id or a host name.
            if (string.IsNullOrEmpty(nameOrAddress))
            {
                throw new ArgumentException(nameof(nameOrAddress));
            }

            addressMode mode = addressMode.AddressString;
            RouteInfo info = null;

            IPAddress ip = null;
            // The IP parse is tried before the net id parse, so input that both parsers accept is
            // treated as an IP address.
            if (IPAddress.TryParse(nameOrAddress, out ip))
            {
                mode = addressMode.Ip;
                info = new RouteInfo(ip);
            }
            else
            {
                AmsNetId netId = null;
                if (AmsNetId.TryParse(nameOrAddress, out netId))
                {
                    mode = addressMode.NetId;
                    info = new RouteInfo(netId);
                }
                else
                {
                    // Anything that is neither an IP address nor a net id is passed on as a name
                    // or address string.
                    mode = addressMode.AddressString;
                    info = new RouteInfo(nameOrAddress);
                }
            }
            this._addressInfo = info;
            Init(mode, networkAdapters, onlyfirst, forceSearch, broadcastTimeout);
        }

        /// <summary>
        /// Gets the value that indicates that search shall be continued for further results of not.
        /// </summary>
        /// <value><c>true</c> if [only first]; otherwise, <c>false</c>.</value>
        public bool OnlyFirst
        {
            get
            {
                return _onlyFirst;
            }
        }
        /// <summary>
        /// Gets a value indicating whether [force search]. 
        /// If true, every route host IP will be contacted in case it defers.
        /// </summary>
        /// <value><c>true</c> if [force search]; otherwise, <c>false</c>.</value>
        public bool ForceSearch
        {
            get
            {
                return _forceSearch;
            }
        }

        /// <summary>
        /// Gets the timeout.
        /// </summary>
        /// <value>The timeout.</value>
        public TimeSpan Timeout
        {
            get
            {
                return _broadcastTimeout;
            }
        }

        /// <summary>
        /// Gets the network adapters.
        /// </summary>
        /// <value>The network adapters.</value>
        public string[] NetworkAdapters
        {
            get
            {
                return _networkAdapters;
            }
        }

        /// <summary>
        /// Inits the specified address mode.
        /// </summary>
        /// <param name="addressMode">The address mode.</param>
        /// <param name="networkAdapters">The network adapters.</param>
        /// <param name="onlyFirst">The only first.</param>
        /// <param name="forceSearch">If true, every route host IP will be contacted in case it defers.</param>
        /// <param name="timeout">The timeout.</param>
        private void Init(addressMode addressMode, string[] networkAdapters, bool onlyFirst, bool forceSearch, TimeSpan timeout)
        {
            this._mode = addressMode;

            this._networkAdapters = networkAdapters;
            this._onlyFirst = onlyFirst;
            this._forceSearch = forceSearch;
            // The broadcast timeout is clamped to the range 1 to 60 seconds; for example, 500 ms
            // becomes 1 s and 90 s becomes 60 s.
            if (timeout >= TimeSpan.FromSeconds(1) && timeout <= TimeSpan.FromSeconds(60))
            {
                this._broadcastTimeout = timeout;
            }
            else if (timeout < TimeSpan.FromSeconds(1))
            {
                this._broadcastTimeout = TimeSpan.FromSeconds(1);
            }
            else
            {
                this._broadcastTimeout = TimeSpan.FromSeconds(60);
            }
        }

        /// <summary>
        /// Commands for asynchronous execution.
        /// </summary>
        /// <param name="progress">The progress.</param>
        /// <param name="cancel">The cancel.</param>
        protected override async Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            // The search reports success even when nothing is found, because execAsync returns an
            // empty collection instead of null.
            result = await execAsync(progress, cancel).ConfigureAwait(false);
            SetSucceeded(true);
            return IsSucceeded;
        }

        /// <summary>
        /// Execute broadcast search asynchronously.
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="cancel"></param>
        /// <returns></returns>
        async private Task<RouteTargetCollection> execAsync(IProgressProvider progress, CancellationToken cancel)
        {
            if (Disposed)
            {
                throw new ObjectDisposedException(nameof(SearchTargetsCommand));
            }
            RouteTargetCollection ret = null;

            if (progress == null)
            {
                progress = new NullProgress();
            }
            // Cancellation before the search starts gives an empty result rather than an
            // exception.
            if (cancel.IsCancellationRequested)
            {
                return RouteTargetCollection.Empty;
            }
            if (ret == null)
            {
                // The lock makes building and wiring the broadcast command atomic with respect to
                // the cleanup in the finally block, which takes the same lock.
                lock (this)
                {
                    switch (_mode)
                    {
                        case addressMode.NetId: _broadcastCommand = new BroadcastCommand(targetContext, _addressInfo.NetId, this.Context); break;
                        // An IP route info carries its address as the first entry of IPAddresses.
                        case addressMode.Ip: _broadcastCommand = new BroadcastCommand(targetContext, _addressInfo.IPAddresses[0], this.Context); break;
                        case addressMode.AddressString:
                            _broadcastCommand = new BroadcastCommand(targetContext, _addressInfo.Address, this.Context);
                            break;
                        default:
                            throw new NotSupportedException();
                    }

                    _broadcastCommand.ForceConnectionMode = this.ForceConnectionMode;
                    // Starting this search cancels any broadcasts that are still running, so two
                    // searches do not overlap.
                    _broadcastCommand.CancelRunningBroadcasts = true;
                    _broadcastCommand.SearchDuration = _broadcastTimeout;
                    _broadcastCommand.OnlyFirst = _onlyFirst;
                    _broadcastCommand.ForceSearch = _forceSearch;
                    // Events from the inner broadcast are forwarded, so subscribers see targets as
                    // they are discovered rather than only at the end.
                    _broadcastCommand.TargetSystemsChanged += c_TargetSystemsChanged;
                }
                try
                {

                    // Returning here still runs the finally block, so the broadcast command is
                    // disposed even if it never ran.
                    if (cancel.IsCancellationRequested)
                    {
                        return ret ?? RouteTargetCollection.Empty;
                    }
                    if (await _broadcastCommand.ExecuteAsync(progress, cancel).ConfigureAwait(false) == CommandResult.Completed)
                    {
                        ret = _broadcastCommand.ResultTargets;
                    }
                    else
                    {
                        // A result other than Completed is turned into an exception here, if the
                        // command holds an error.
                        _broadcastCommand.ThrowOnError();
                    }

                }
                finally
                {
                    // The broadcast command is single use and is discarded after every run,
                    // whatever the outcome.
                    lock (this)
                    {
                        _broadcastCommand.Dispose();
                        _broadcastCommand = null;
                    }
                }
            }

            return ret ?? RouteTargetCollection.Empty;
        }

        /// <summary>
        /// Handles the TargetSystemsChanged event of the broadcast command.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutesChangedArgs"/> instance containing the event data.</param>
        private void c_TargetSystemsChanged(object sender, RoutesChangedArgs e)
        {
            OnTargetSystemsChanged(e.ChangedTargets);
        }
    }
}
