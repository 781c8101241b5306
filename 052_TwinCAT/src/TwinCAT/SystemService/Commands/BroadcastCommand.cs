/*
 * Searches the network for target systems by sending UDP discovery requests over an ADS connection
 * to the system service of the executing system, and collects the answers as routes. Each
 * constructor picks a search mode: broadcast, IP address, device name or AMS Net ID. For narrow
 * local searches, execAsync first tries cached routes; otherwise it runs sendSearchRequestsAsync.
 * That method registers a device notification, writes one request per broadcast target (or one
 * unicast request), and polls a concurrent queue that browseFunctionEx fills, turning answers into
 * BroadcastRoute objects through processBrowseData. Static fields record the running search and
 * its cancellation source, so a second search throws unless CancelRunningBroadcasts is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.Ads.Native;
using TwinCAT.Ams;
using TwinCAT.Core;
using TwinCAT.Management;
using TwinCAT.Network;
using TwinCAT.PlugInFramework;
using TwinCAT.Services;
using TwinCAT.SystemService.Properties;
using TwinCAT.Utilities;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Requests Routes from the actual system, allows for searching certain, and all routes
    /// </summary>
    public class BroadcastCommand : SearchTargetsBaseCommand
    {
        private System.Threading.CancellationTokenSource? _cancel;

        #region Parameters

        /// <summary>
        /// A SearchDuration of zero selects the dynamic end in CalcTimings. The poll loop then
        /// stops once no answer has arrived for three sleep intervals, or when the fixed 5000 ms
        /// total timeout runs out.
        /// </summary>
        private static TimeSpan DynamicSearchDuration = TimeSpan.Zero;

        private static TimeSpan DynamicSearchTimeout = TimeSpan.FromMilliseconds(200);

        private static TimeSpan MinSearchDuration = TimeSpan.FromMilliseconds(1000);

        private static TimeSpan MaxSearchDuration = TimeSpan.FromMilliseconds(60000);

        /// <summary>
        /// Base setup for a broadcast search. Requests are addressed to the SystemService port of
        /// executingSystem. Duration and per-request timeout start from the communication service
        /// defaults. _remote is true for a non-local target context, which disables the
        /// cached-route shortcut in execAsync and makes createBroadcastList ask the target for its
        /// adapters.
        /// </summary>
        public BroadcastCommand(AmsNetId executingSystem, SystemServiceContext context) :
    base(@"BroadcastCommand", executingSystem, context)
        {
            _mode = SearchMode.Broadcast;

            _targetAddress = new AmsAddressType(executingSystem, AmsPort.SystemService);

            _ipAddressToFind = IPAddress.Broadcast;
            _netIdToFind = null;
            _nameToFind = null;

            _systemsToFindHint = IPAddress.Broadcast.ToString();
            _remote = !targetContext.IsLocal;
            _commandDuration = GetCommunicationService().DiscoveryDuration;
            _discoveryRequestTimeout = GetCommunicationService().DiscoveryRequestTimeout;
        }

        public BroadcastCommand(AmsNetId executingSystem, IPAddress ipAddress, SystemServiceContext context) :
            this(executingSystem, context)
        {
            if (!ipAddress.Equals(IPAddress.Broadcast))
            {
                _mode = SearchMode.IPAddress;
            }
            else
            {
                _mode = SearchMode.Broadcast;
            }

            _ipAddressToFind = ipAddress;
            _systemsToFindHint = ipAddress.ToString();
        }

        /// <summary>
        /// The IP to send to stays the broadcast address: answers are matched against the
        /// computer-name tag, unless sendSearchRequestsAsync resolves the name by DNS and switches
        /// to an IP search.
        /// </summary>
        public BroadcastCommand(AmsNetId executingSystem, string deviceName, SystemServiceContext context) :
            this(executingSystem, context)
        {
            _mode = SearchMode.DeviceName;
            _nameToFind = deviceName;

            _ipAddressToFind = IPAddress.Broadcast;
            _nameToFind = deviceName;

            _systemsToFindHint = deviceName;
        }

        /// <summary>
        /// Still broadcasts; processBrowseData keeps only answers whose Net ID equals toFind.
        /// </summary>
        public BroadcastCommand(AmsNetId executingSystem, AmsNetId toFind, SystemServiceContext context) :
            this(executingSystem, context)
        {
            _mode = SearchMode.AmsNetID;
            _netIdToFind = toFind;

            _systemsToFindHint = toFind.ToString();
        }
        #endregion Parameters

        #region Properties
        public bool Broadcast => _mode == SearchMode.Broadcast;

        public bool Remote => _remote;
        /// <summary>
        /// Zero or negative values are stored as DynamicSearchDuration (zero), so -5 s and 0 s both
        /// select the dynamic end in CalcTimings.
        /// </summary>
        public TimeSpan SearchDuration
        {
            get
            {
                return _commandDuration;
            }
            set
            {
                if (value > TimeSpan.Zero)
                {
                    _commandDuration = value;
                }
                else
                {
                    _commandDuration = DynamicSearchDuration;
                }
            }
        }

        /// <summary>
        /// Sets or gets the network interfaces that are used for a broadcast search.
        /// If this parameter is not set, then all available network(s) will be used.
        /// <para/>
        /// NOTE: This parameter has an effect only for local broadcast searches (not clients)!
        /// </summary>
        public string[]? NetworkInterfaces { get => _networkInterfaces; set => _networkInterfaces = value; }

        /// <summary>
        /// Overall limit of a network search, linked to the caller's token in
        /// sendSearchRequestsAsync. For example, a SearchDuration of 1000 ms gives 6 steps × 200 ms
        /// × 2 = 2400 ms.
        /// </summary>
        public TimeSpan TotalTimeout
        {
            get
            {
                CalcTimings(out var totalTimeout, out var _, out var _, out var _);
                return TimeSpan.FromMilliseconds(totalTimeout);
            }
        }
        /// <summary>
        /// True when SearchDuration is zero or less, i.e. when the poll loop ends on silence
        /// instead of a fixed step count.
        /// </summary>
        public bool IsDynamicTimeout
        {
            get
            {
                return CalcTimings(out var _, out var _, out var _, out var _);
            }
        }

        /// <summary>
        /// Derives the poll plan from SearchDuration and returns whether the end is dynamic. In
        /// dynamic mode it uses fixed values: 5 steps of 200 ms, 20 % per step, 5000 ms in total. A
        /// fixed duration is split either into 100 equal steps or into 200 ms steps. The total
        /// timeout is twice the planned polling time.
        /// </summary>
        private bool CalcTimings(out int totalTimeout, out double stepPercentage, out int sleepTime, out int steps)
        {
            var dynamicBroadcastEnd = SearchDuration <= TimeSpan.Zero;

            if (dynamicBroadcastEnd)
            {
                stepPercentage = 20.0;
                sleepTime = 200;
                steps = 5;
                totalTimeout = 5000;
                return dynamicBroadcastEnd;
            }

            // The ratio exceeds 100 only for durations above 20000 ms. For example, 60000 ms gives
            // sleepTime 600, steps 100 and a total timeout of 120000 ms.
            if ((SearchDuration.TotalMilliseconds / 200.0) > 100.0)
            {
                // more as 100 steps, start -> sleep = 200 msec
                stepPercentage = 1.0;                                   // -> 1 steps = 1%
                sleepTime = (int)(SearchDuration.TotalMilliseconds / 100.0);   // 100 steps = SearchDuration
                steps = 100;                                               // sleepTime * 100 = SearchDuration
            }
            else
            {
                // For example, 1000 ms gives steps = 5 + 1 = 6 and about 16.67 % per step. A 100
                // ms duration still gives one step, because the integer division yields 0 before
                // the +1.
                sleepTime = 200;                                         // default waiting
                steps = (int)(SearchDuration.TotalMilliseconds / 200.0) + 1; // steps = SearchDuration / 200
                stepPercentage = 100.0 / steps;                         // stepPercentage = 100% / steps
            }

            // Doubles the planned polling time. For 1000 ms that is 6 × 200 × 2 = 2400 ms.
            totalTimeout = steps * sleepTime * 2;

            return dynamicBroadcastEnd;
        }

        /// <summary>
        /// Locked while the command runs. In AmsNetID and DeviceName mode, the first matching
        /// answer ends the poll loop through processBrowseData, and, unless ForceSearch is set,
        /// execAsync may answer from cached routes instead.
        /// </summary>
        public bool OnlyFirst
        {
            get => _onlyFirst;
            set
            {
                if (IsRunning)
                {
                    throw new CommandRunningException(this);
                }
                _onlyFirst = value;
            }
        }

        /// <summary>
        /// Locked while running. When true, execAsync skips the cached-route shortcut for
        /// device-name and Net ID searches; IP-address searches still check the cache.
        /// </summary>
        public bool ForceSearch
        {
            get => _forceSearch;
            set
            {
                if (IsRunning)
                {
                    throw new CommandRunningException(this);
                }
                _forceSearch = value;
            }
        }

        #endregion

        /// <summary>
        /// Static flag shared by every instance, set and cleared only through OnSetRunning.
        /// </summary>
        public static bool IsSearchRequestRunning => _running;

        /// <summary>
        /// Cancels an already running broadcast search
        /// </summary>
        /// <param name="timeout"> delayed until </param>
        /// <returns></returns>
        public static CommandResult CancelAnyRunningSearch(TimeSpan timeout)
        {
            if (s_cancel != null)
            {
                if (!s_cancel.IsCancellationRequested)
                {
                    s_cancel.CancelAfter(timeout);
                }
            }
            return CommandResult.Cancelled;
        }

        /// <summary>
        /// Cancels an already running broadcast search
        /// </summary>
        /// <returns></returns>
        public static CommandResult CancelAnyRunningSearch()
        {
            if (s_cancel != null)
            {
                if (!s_cancel.IsCancellationRequested)
                {
                    s_cancel.Cancel();
                }
            }
            return CommandResult.Cancelled;
        }

        /// <summary>
        /// Gets only searched interfaces.
        /// </summary>
        /// <param name="useNetworkInterfaces">null or any pre-selection for filtering active net adapters</param>
        /// <returns>list of found network adapters</returns>
        private List<NetworkInterface> GetLocalInterfaces(string[]? useNetworkInterfaces)
        {
            var localInterfaces = new List<NetworkInterface>();
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            for (int i = 0; i < networkInterfaces.Length; i++)
            {
                var ni = networkInterfaces[i];
                if (ni.OperationalStatus == OperationalStatus.Up
                    && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && ni.Supports(NetworkInterfaceComponent.IPv4))
                {
                    if (useNetworkInterfaces is not null)
                    {
                        var cmp = StringComparer.OrdinalIgnoreCase;
                        if (useNetworkInterfaces.FirstOrDefault(n => cmp.Equals(n, ni.Name)) is not null)
                        {
                            localInterfaces.Add(ni);
                        }
                    }
                    else
                    {
                        localInterfaces.Add(ni);
                    }
                }
            }
            return localInterfaces;
        }

        /// <summary>
        /// Returns the first IPv4 unicast address of the adapter, or null if it has none.
        /// </summary>
        private UnicastIPAddressInformation? GetIPV4Address(NetworkInterface ni)
        {
            var retVal = default(UnicastIPAddressInformation);
            foreach (var ip in ni.GetIPProperties().UnicastAddresses)
            {
                if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    retVal = ip;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// One entry per adapter: its directed broadcast address and the timeout for writing the
        /// request through it.
        /// </summary>
        private struct BroadcastTarget
        {
            public string AdapterName;
            public IPAddress MaskedAddress;
            public TimeSpan Timeout;
        }

        /// <summary>
        /// Runs a network search. It clears or rejects a running search, marks this one as running
        /// under a linked timeout, and may turn a name search into an IP search via DNS. It then
        /// builds targets, checks the session mode, registers the notification, writes the requests
        /// and polls for answers. Finally it unregisters and clears the running state. It returns
        /// the notification registration result; send failures surface as exceptions instead.
        /// </summary>
        private async Task<ResultAds> sendSearchRequestsAsync(IProgressProvider progress, CancellationToken cancel)
        {
            if (progress is not null)
            {
                progress.Status = string.Format(CultureInfo.CurrentCulture, Resources.SearchTargetCommand_SearchingTarget, _systemsToFindHint);
            }

            // Any earlier search is cancelled, and its end awaited, before the running check below.
            // Without this, that check would throw BroadcastSearchAlreadyRunningException.
            if (CancelRunningBroadcasts)
            {
                CancelAnyRunningSearch();
                while (IsSearchRequestRunning)
                    await Task.Delay(10, cancel).ConfigureAwait(false);
            }

            // Also reached when CancelRunningBroadcasts is false, so a concurrent search makes
            // this call throw.
            if (IsSearchRequestRunning)
                throw new BroadcastSearchAlreadyRunningException();

            CancellationTokenSource? timeoutSource = null;

            ResultAds result = ResultAds.Empty;

            try
            {
                // The token of this source is what the poll loop checks. The source is also handed
                // to OnSetRunning, so CancelAnyRunningSearch and browseFunctionEx act on it.
                timeoutSource = cancel.LinkTimeout(TotalTimeout);

                lock (this)
                {
                    // Sets s_cancel before any notification is registered; browseFunctionEx drops
                    // frames while s_cancel is null.
                    OnSetRunning(true, this, timeoutSource);
                }

                // A fresh queue per run keeps frames of an earlier run out of this one.
                _nativeBrowseResults = new ConcurrentQueue<UdpDiscoveryAddressed>();

                uint notificationHandle = 0;

                // Reset so browseFunctionEx accepts frames again after a previous run set it.
                _finishedIndicator = false;

                bool searchRequestRunning = false;

                // If the name resolves and the resolver picks an address, the search becomes a
                // unicast IP search, and processBrowseData then matches on the answering address
                // instead of the name. A SocketException leaves the name search unchanged.
                if (_mode == SearchMode.DeviceName)
                {
                    try
                    {
                        var hostname = await Dns.GetHostEntryAsync(_nameToFind).ConfigureAwait(false);
                        var addresses = hostname.AddressList;
                        if (addresses.Length > 0)
                        {
                            var resolver = PlugInFramework.SingletonPlugIn<TwinCAT.Network.IPResolverService>.GetInstanceOrThrow();
                            if (resolver.TryGetBestInterface(TwinCAT.Ads.AmsNetId.Local, addresses, out var _, out _ipAddressToFind))
                            {
                                _mode = SearchMode.IPAddress;
                            }
                        }
                    }
                    catch (SocketException)
                    {
                        // Name couldn't be resolved, proceed with device name search
                    }
                }

                // Built before the session checks; for a local target context it throws when no
                // usable adapter is found.
                var targets = createBroadcastList(_networkInterfaces, _discoveryRequestTimeout);
                var sessions = GetSessions();
                if (sessions is null)
                    throw new ErrorException("No sessions available. Request cannot be sent.");
                // With no targets, nothing is sent and the method returns the initial
                // ResultAds.Empty.
                if (targets.Count > 0)
                {
                    if (!sessions.Contains(_targetAddress))
                    {
                        sessions.CreateSession(_targetAddress, this);
                    }

                    // A connection is allowed only when it is forced, when the sessions are
                    // online, or in smart mode when the target is local. Every other combination
                    // throws ConnectionOfflineException.
                    if (!(ForceConnectionMode == SearchTargetsBaseCommand.ForceConnectionType.ForceOnOffline || sessions.OnlineMode == OnlineModeType.ForceOnline || (sessions.OnlineMode == OnlineModeType.SmartMode && _targetAddress.NetId.IsLocal)))
                    {
                        //Error: Cannot send broadcast search (device is offline) ...
                        throw new ConnectionOfflineException(_targetAddress);
                    }

                    // This check runs even after the first one passed, so ForceOffline sessions,
                    // and SmartMode with a non-local target, throw here.
                    if (sessions.OnlineMode == OnlineModeType.ForceOffline || (sessions.OnlineMode == OnlineModeType.SmartMode && _targetAddress.NetId != AmsNetId.Local))
                    {
                        throw new TargetNotOnlineException(_targetAddress);
                    }

                    if (!sessions.IsConnected())
                    {
                        sessions.Connect();
                    }

                    var session = sessions[_targetAddress];
                    var client = session.GetConnectionOrThrow();

                    try
                    {
                        // When the executing target itself matches the search, its reachable route
                        // is added and reported before any UDP answer arrives.
                        lock (this)
                        {
                            if (targetContextFits())
                            {
                                RouteTarget? routeTarget = systemService.LookupReachableRoute(targetContext);
                                if (routeTarget is not null)
                                {
                                    this.result.Add(routeTarget);
                                    OnTargetSystemsChanged(routeTarget);
                                }
                            }
                        }

                        // The handler is attached before the notification is registered, so that
                        // no notification raised right after registration is missed.
                        client.AdsNotification += browseFunctionEx;

                        if (client.IsLost)
                        {
                            client.TryResurrect(out _);
                        }

                        // The handle returned here is used as the offset of the write in
                        // writeUdpDiscoveryAsync.
                        var res = await client.AddDeviceNotificationAsync(
                            141u,
                            0u,
                            2048,
                            new NotificationSettings(AdsTransMode.OnChange, 0, 0),
                            null,
                            cancel).ConfigureAwait(false);

                        // The method's return value is the registration result; later send
                        // failures are thrown rather than stored here.
                        result = res;
                        if (res.Succeeded)
                        {
                            notificationHandle = res.Handle;


                            // Create Udp Discovery Request object
                            var udp = new UdpDiscoveryInfo(
                                    invokeId: 0,
                                    serviceId: UdpDiscoveryServiceID.ServerInfo,
                                    response: false,
                                    address: _targetAddress,
                                    tags: Array.Empty<UdpDiscoveryTag>(),
                                    magicCookie: UdpDiscoSocket.UDPDISCO_MAGIC_COOKIE);

                            // Broadcast, AmsNetID and DeviceName searches send to every target;
                            // IPAddress mode sends a single unicast request to _ipAddressToFind.
                            if (_mode == SearchMode.Broadcast || _mode == SearchMode.AmsNetID || _mode == SearchMode.DeviceName)
                            {
                                // Perform discovery on all targets
                                var errorCount = 0;
                                Exception? err = null;
                                // Each target gets its own linked timeout (five times longer for
                                // local WLAN adapters). A failed write is traced and the loop goes
                                // on. For example, with 3 targets and 1 failure, the search
                                // continues on the other 2.
                                foreach (var target in targets)
                                {
                                    var request = new UdpDiscoveryRequest(new sockaddr_in(target.MaskedAddress, (ushort)AmsConfiguration.UdpDiscoveryPort), udp);

                                    var timeoutSource_ = cancel.LinkTimeout(target.Timeout);
                                    try
                                    {
                                        // Send Udp Discovery Request
                                        await writeUdpDiscoveryAsync(client, notificationHandle, request, timeoutSource_.Token).ConfigureAwait(false);
                                        err = null;
                                        searchRequestRunning = true;

                                    }
                                    catch (Exception e)
                                    {
                                        err = new BroadcastSearchInvalidAdapterException(target.AdapterName, e);
                                        errorCount++;
                                        SystemServiceModule.Trace.TraceError(err);
                                    }
                                    finally
                                    {
                                        timeoutSource_.Dispose();
                                    }
                                }
                                // Throws only when no write succeeded and every target failed. err
                                // is reset after each success, so it holds the last error only if
                                // the final write failed.
                                if (!searchRequestRunning)
                                {
                                    if (err is not null)
                                    {
                                        if (errorCount >= targets.Count)
                                        {
                                            throw new ErrorException($"Send Discovery failed (Error: {err.Message})", err);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Perform discovery on one specific target
                                var timeoutSource_ = cancel.LinkTimeout(GetCommunicationService().DiscoveryRequestTimeout);
                                // A unicast send has no fallback: any exception propagates and
                                // ends the search.
                                try
                                {
                                    var unicast = new UdpDiscoveryRequest(new sockaddr_in(_ipAddressToFind, (ushort)AmsConfiguration.UdpDiscoveryPort), udp);
                                    // Send Udp Discovery Request
                                    await writeUdpDiscoveryAsync(client, notificationHandle, unicast, timeoutSource_.Token).ConfigureAwait(false);
                                    searchRequestRunning = true;
                                }
                                catch (Exception)
                                {
                                    throw;
                                }
                                finally
                                {
                                    timeoutSource_.Dispose();
                                }
                            }

                            // Polling happens only when at least one request was written.
                            if (searchRequestRunning)
                            {
                                // Starts the silence clock from now, so the dynamic end counts
                                // quiet time from the first send.
                                _lastReceived = DateTimeOffset.Now;

                                // The total timeout is ignored here because it is already built
                                // into timeoutSource.
                                var dynamicBroadcastEnd = CalcTimings(out var _, out var stepPercentage, out var sleepTime, out var steps);

                                var discoveredList = new Queue<UdpDiscoveryAddressed>();
                                bool searchDuration;
                                int actStep = 0;
                                // Each pass publishes progress, sleeps, drains the queue and
                                // processes new frames. The loop ends on timeout or cancellation,
                                // when processBrowseData sets _finishedIndicator, or when the step
                                // or silence condition fails.
                                do
                                {
                                    if (timeoutSource.IsCancellationRequested ||
                                    _finishedIndicator)
                                    {
                                        break;
                                    }

                                    // For 6 steps of 16.67 %, pass 0 shows 0 % and pass 5 shows
                                    // 83.3 %; the finally block sets 100 %. In dynamic mode, the
                                    // cap holds percentages at 100 after pass 5.
                                    double percentage = actStep * stepPercentage;
                                    if (percentage > 100.0)
                                    {
                                        percentage = 100.0;
                                    }
                                    if (progress is not null)
                                    {
                                        progress.ProgressPercentage = percentage;
                                    }

                                    // The delay takes no token, so a cancellation is noticed only
                                    // at the next check, up to sleepTime later.
                                    await Task.Delay(sleepTime).ConfigureAwait(false);

                                    UdpDiscoveryAddressed? frame = null;

                                    var newFrame = false;
                                    // Drains every frame queued by browseFunctionEx so far and
                                    // refreshes the silence clock for each.
                                    while (_nativeBrowseResults.TryDequeue(out frame))
                                    {
                                        newFrame = true;
                                        _lastReceived = DateTimeOffset.Now;
                                        _receivedTargets++;
                                        discoveredList.Enqueue(frame);
                                    }
                                    if (newFrame)
                                    {
                                        // discoveredList keeps every frame of this run, so each
                                        // call walks all frames received so far; result.Contains
                                        // keeps routes from being added twice.
                                        processBrowseData(discoveredList, progress);
                                    }
                                    actStep++;

                                    if (dynamicBroadcastEnd)
                                    {
                                        // Continues while the last frame came less than 3 × 200 =
                                        // 600 ms ago. With no answers at all, the loop ends after
                                        // about three passes.
                                        searchDuration = DateTimeOffset.Now - _lastReceived < TimeSpan.FromMilliseconds(3 * sleepTime);
                                    }
                                    else
                                    {
                                        // A fixed search runs exactly steps passes unless it is
                                        // stopped earlier. For example, 1000 ms gives 6 passes of
                                        // 200 ms.
                                        searchDuration = actStep < steps;
                                    }
                                } while (searchDuration);
                            }
                        }
                    }
                    finally
                    {
                        // Set first so browseFunctionEx drops late frames while the notification
                        // is being removed.
                        _finishedIndicator = true;

                        if (client is not null && !client.Disposed)
                        {
                            client.AdsNotification -= browseFunctionEx;

                            // The handle is non-zero only if registration succeeded. A delete
                            // error is swallowed so that cleanup and the running-state reset still
                            // happen.
                            if (notificationHandle != 0)
                            {
                                try
                                {
                                    client.DeleteDeviceNotification(notificationHandle);
                                }
                                catch (AdsErrorException)
                                {
                                    // error is already handled by the OnTrace
                                    // ignore it, because it's not relevant if it was cancelled
                                    // (in case we send a broadcast to multiple adapters we have an delete issue for all but one)
                                }
                            }
                        }
                        if (progress is not null)
                        {
                            progress.ProgressPercentage = 100.0;
                        }

                        await Task.Delay(100).ConfigureAwait(false);

                        SystemServiceModule.Trace.TraceStop();
                    }
                }
            }
            finally
            {
                // Runs even when an exception ends the search, so IsSearchRequestRunning is
                // cleared and the static source is cancelled. That source is timeoutSource, so the
                // following check usually finds it already cancelled.
                OnSetRunning(false, null, null);
                if (timeoutSource is not null && !timeoutSource.IsCancellationRequested)
                {
                    timeoutSource.Cancel();
                }
            }
            return result;
        }

        /// <summary>
        /// Creates a list of targets for a broadcast search
        /// </summary>
        /// <param name="usedNetworkInterfaces">pre-selection of broadcast network adapters</param>
        /// <param name="discoveryRequestTimeout">resend timeout of the search request</param>
        /// <returns>list of broadcast targets</returns>
        /// <exception cref="BroadcastSearchInvalidAdapterException"></exception>
        private List<BroadcastTarget> createBroadcastList(string[]? usedNetworkInterfaces, TimeSpan discoveryRequestTimeout)
        {
            var bcastAddresses = new List<BroadcastTarget>();
            if (targetContext.IsLocal)
            {
                var localInterfaces = GetLocalInterfaces(usedNetworkInterfaces);

                // Distinguishes having no usable adapter at all from having none of the named
                // adapters available.
                if (localInterfaces.Count == 0 && usedNetworkInterfaces is null)
                {
                    throw new BroadcastSearchInvalidAdapterException(@"Couldn't find any available Network adapter. Cannot broadcast!");
                }
                else if (localInterfaces.Count == 0)
                {
                    var lst = string.Join(",", usedNetworkInterfaces!);
                    throw new BroadcastSearchInvalidAdapterException("None of the specified Network adapters is available: '" + lst + "'. Cannot broadcast!");
                }

                for (int i = 0; i < localInterfaces.Count; ++i)
                {
                    var ni = localInterfaces[i];
                    if (ni.OperationalStatus == OperationalStatus.Up && ni.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        var ipv4Address = GetIPV4Address(ni);
                        if (ipv4Address is not null)
                        {
                            IPAddress ipV4Mask = ipv4Address.IPv4Mask;
                            IPAddress ipv4HostAddress = ipv4Address.Address;

                            var bitMask = (ulong)(~ipV4Mask.Address & 0xFFFFFFFF);

                            var maskedIp = new IPAddress(ipv4HostAddress.Address | (long)bitMask);

                            // Local targets read the timeout from the communication service here,
                            // rather than using the discoveryRequestTimeout parameter.
                            var timeout = GetCommunicationService().DiscoveryRequestTimeout;

                            // For example, a 1000 ms request timeout becomes 5000 ms on a wireless
                            // adapter.
                            if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                            {
                                // WLAN: extend the general timeout, because WLAN is slower on broadcast
                                timeout = TimeSpan.FromMilliseconds(5.0 * timeout.TotalMilliseconds);
                            }

                            var target = new BroadcastTarget
                            {
                                AdapterName = ni.Name,
                                MaskedAddress = maskedIp,
                                Timeout = timeout
                            };
                            bcastAddresses.Add(target);
                        }
                    }
                }
            }
            else
            {
                // Runs synchronously; ThrowOnError turns a failed adapter query into an exception.
                // An empty adapter list does not throw here, so sendSearchRequestsAsync sends
                // nothing.
                var nicsCmd = new GetEthernetAdaptersCommand(targetContext, commandContext);
                nicsCmd.Execute(null);
                nicsCmd.ThrowOnError();
                foreach (var adapter in nicsCmd.ResultAdapters)
                {
                    foreach (var nic in adapter.NICs)
                    {
                        if (nic.NetworkIP.Equals(IPAddress.Any))
                        {
                            continue;
                        }
                        var target = new BroadcastTarget();
                        target.AdapterName = adapter.Description;
                        var bitMask = (ulong)(~nic.Mask.Address & 0xFFFFFFFF);
                        target.MaskedAddress = new IPAddress(nic.IP.Address | (long)bitMask);

                        target.Timeout = discoveryRequestTimeout;

                        bcastAddresses.Add(target);
                    }
                }
            }
            return bcastAddresses;
        }

        #region thread critical static code
        /// <summary>
        /// Shared across all BroadcastCommand instances, so at most one search is marked as
        /// running.
        /// </summary>
        static bool _running = false;

        private static BroadcastCommand? _runningSearchCommand = null;

        /// <summary>
        /// Source of the running search, read by CancelAnyRunningSearch, browseFunctionEx and
        /// processBrowseData. After a search ends it stays assigned in a cancelled state until the
        /// next search replaces it.
        /// </summary>
        static CancellationTokenSource? s_cancel = null;

        /// <summary>
        /// Requires a command and a source when starting. It acts only when the state actually
        /// changes: starting while already running keeps the earlier source, and stopping while
        /// idle does nothing. Stopping cancels the stored source.
        /// </summary>
        private static void OnSetRunning(bool running, BroadcastCommand? command, CancellationTokenSource? cancel)
        {
            if (running && command is null)
            {
                throw new System.ArgumentNullException(nameof(command));
            }

            if (running && cancel is null)
            {
                throw new System.ArgumentNullException(nameof(cancel));
            }

            if (running != _running)
            {
                if (running)
                {
                    // reset status
                    _running = true;
                    _runningSearchCommand = command;
                    s_cancel = cancel;
                }
                else

                {
                    _running = false;
                    if (s_cancel is not null)
                    {
                        if (!s_cancel.IsCancellationRequested)
                        {
                            s_cancel.Cancel();
                        }
                    }
                }
            }
        }
        #endregion thread critical static code

        /// <summary>
        /// Marshals the request into a buffer sized by the marshaler and writes it using the
        /// notification handle as the offset. A failed write is only traced, not thrown. Returns
        /// the marshalled byte count. _startTime is reset on each send, so with several targets
        /// Duration is measured from the last one.
        /// </summary>
        private async Task<int> writeUdpDiscoveryAsync(AdsConnection client, uint notificationHandle, UdpDiscoveryRequest request, CancellationToken cancel)
        {
            // Marshal Udp Discovery Request data into byte array
            var txBuf = new byte[UdpDiscoveryRequestMarshaler.MarshalSize(request)];
            var marshalled = UdpDiscoveryRequestMarshaler.Marshal(request, txBuf);

            _startTime = DateTime.Now;

            // Send Udp Discovery Request and await a confirmation before returning
            ResultWrite res = await client.WriteAsync(
                141u,
                notificationHandle,
                txBuf,
                cancel).ConfigureAwait(false);
            if (res.Failed)
            {
                var ex = AdsErrorException.Create("Discovery failed!", res.ErrorCode);
                SystemServiceModule.Trace.TraceError("Error: {0}", ex);
            }
            return marshalled;
        }

        private AmsAddressType _targetAddress;
        /// <summary>
        /// The broadcast address unless the IP constructor or DNS resolution in
        /// sendSearchRequestsAsync set a specific address.
        /// </summary>
        private IPAddress? _ipAddressToFind;


        private AmsNetId? _netIdToFind;
        private string? _nameToFind;

        /// <summary>
        /// Can change during a run from DeviceName to IPAddress when the name resolves.
        /// </summary>
        private SearchMode _mode;

        private bool _remote;

        /// <summary>
        /// Per-request timeout used for remote targets in createBroadcastList.
        /// </summary>
        private TimeSpan _discoveryRequestTimeout;

        private TimeSpan _commandDuration = DynamicSearchDuration;

        private string[]? _networkInterfaces;

        private bool _onlyFirst;

        private bool _forceSearch;

        private bool _cancelRunningBroadcasts;

        private DateTimeOffset _startTime;

        // used for combining the browse request
        volatile bool _finishedIndicator = false;

        /// <summary>
        /// Filled on the notification thread by browseFunctionEx and drained by the poll loop;
        /// replaced at the start of each run.
        /// </summary>
        volatile System.Collections.Concurrent.ConcurrentQueue<UdpDiscoveryAddressed> _nativeBrowseResults;

        private string _systemsToFindHint = string.Empty;


        private int _receivedTargets;

        #region Properties

        /// <summary>
        /// When true, OnExecuteAsync does not reject a concurrent search, and
        /// sendSearchRequestsAsync cancels it and waits for its running flag to clear. Setting the
        /// property also cancels _cancel when one is assigned.
        /// </summary>
        public bool CancelRunningBroadcasts
        {
            get => _cancelRunningBroadcasts;
            set
            {
                _cancelRunningBroadcasts = value;
                if (_cancel is not null)
                {
                    _cancel.Cancel();
                }
            }
        }
        #endregion Properties

        #region AsyncMethods
        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
            }
            base.Dispose(disposing);
        }



        /// <summary>
        /// Rejects unreachable targets and, unless CancelRunningBroadcasts is set, concurrent
        /// searches. It then maps the ADS result of execAsync onto the command's success or error
        /// state. Exceptions thrown during the search propagate to the caller.
        /// </summary>
        protected override async Task<bool> OnExecuteAsync(IProgressProvider? progress, CancellationToken cancel)
        {
            if (!systemService.IsReachable(_targetAddress.NetId))
            {
                throw new TargetNotConnectedException(_targetAddress);
            }

            if (IsSearchRequestRunning && !CancelRunningBroadcasts)
                throw new BroadcastSearchAlreadyRunningException();

            var res = await execAsync(progress, cancel).ConfigureAwait(false);
            if (res.Succeeded)
            {
                SetSucceeded();
            }
            else
            {
                SetError(AdsErrorException.Create(res.ErrorCode));
            }
            return IsSucceeded;
        }
        #endregion

        /// <summary>
        /// Time from the last request sent to the last processed answer; stays MinValue until an
        /// answer is processed.
        /// </summary>
        private TimeSpan _duration = TimeSpan.MinValue;

        public TimeSpan Duration => _duration;

        protected SystemServiceClass LocalSystemService => SingletonPlugIn<SystemServiceClass>.GetInstanceOrThrow();

        private DateTimeOffset _lastReceived = DateTimeOffset.MinValue;

        #region Main Search Methods
        /// <summary>
        /// Resets the result collection and checks cancellation before and after the cached-route
        /// shortcut. Only when the shortcut finds nothing does it start the network search.
        /// </summary>
        private Task<ResultAds> execAsync(IProgressProvider? progress, CancellationToken cancel)
        {
            SystemServiceModule.Trace.TraceStart();

            if (_mode == SearchMode.Unknown)
            {
                throw new ErrorException("Mode is not initialized");
            }

            result = new RouteTargetCollection();

            if (cancel.IsCancellationRequested)
            {
                return Task.FromResult(ResultAds.CreateError(AdsErrorCode.DeviceAborted));
            }

            // Local searches only. An IP search always tries the cache; a name or Net ID search
            // tries it only when OnlyFirst is set and ForceSearch is not.
            if (!_remote
                    && ((!_forceSearch && (_mode == SearchMode.DeviceName || _mode == SearchMode.AmsNetID) && _onlyFirst)
                    || _mode == SearchMode.IPAddress))
            {
                // Can local cached routes be used?
                RouteTarget? routeTarget = null;
                // If the executing target itself matches, the local route is the answer; the
                // branches below are then skipped.
                if (targetContextFits())
                {
                    routeTarget = RegisteredRoute.Local;
                }
                else if (_mode == SearchMode.AmsNetID)
                {
                    // Check if the ams net id is already cached
                    if (RegisteredRoute.Local.NetId.IsSameTarget(_netIdToFind!))
                    {
                        // The configured local udp port does not matter, communication is to ourself from/to the same port
                        routeTarget = RegisteredRoute.Local;
                    }
                    else
                    {
                        // Lookup if the system is known
                        routeTarget = LocalSystemService.LookupReachableRoute(_netIdToFind!);
                    }
                }
                else if (_mode == SearchMode.IPAddress)
                {
                    // Check if the ip address is already cached
                    var found = false;

                    // Checks whether the address belongs to one of the local machine's adapters.
                    foreach (var addr in RegisteredRoute.Local.NetworkInterfaces)
                    {
                        found = addr.IP.Equals(_ipAddressToFind);
                        if (found)
                        {
                            break;
                        }
                    }

                    if (found)
                    {
                        // The configured local udp port does not matter, communication is to ourself from/to the same port
                        routeTarget = RegisteredRoute.Local;
                    }
                    else
                    {
                        // Lookup if the system is known
                        routeTarget = LocalSystemService.LookupActualRouteInternal(_ipAddressToFind!);
                    }
                }
                else if (_mode == SearchMode.DeviceName)
                {
                    // local machine name
                    if (StringComparer.OrdinalIgnoreCase.Compare(RegisteredRoute.Local.Name, _nameToFind) == 0)
                    {
                        // The configured local udp port does not matter, communication is to ourself from/to the same port
                        routeTarget = RegisteredRoute.Local;
                    }
                    else
                    {
                        // Lookup if the system is known
                        routeTarget = LocalSystemService.ActualRoutes.LookupFirst(_nameToFind!);
                    }
                }

                // A cached hit ends the command successfully without sending any UDP request; a
                // miss falls through to the network search.
                if (routeTarget is not null)
                {
                    result.Add(routeTarget);
                    OnTargetSystemsChanged(routeTarget);
                    return Task.FromResult(ResultAds.CreateSuccess());
                }
            }

            if (cancel.IsCancellationRequested)
            {
                return Task.FromResult(ResultAds.CreateError(AdsErrorCode.DeviceAborted));
            }

            return sendSearchRequestsAsync(progress, cancel);
        }

        private RouteTarget? GetTargetContextRoute()
        {
            return systemService.LookupReachableRoute(targetContext);
        }

        /// <summary>
        /// Tells whether the target context is what the search looks for. Broadcast always fits. An
        /// AmsNetID search compares Net IDs. An IP search fits only when the context route is a
        /// ConfiguredRoute with an adapter at that address. A device-name search compares the route
        /// name ignoring case.
        /// </summary>
        private bool targetContextFits()
        {
            var fits = false;
            if (_mode == SearchMode.Broadcast)
            {
                fits = true;
            }
            else if (_mode == SearchMode.AmsNetID)
            {
                if (targetContext.IsSameTarget(_netIdToFind!))
                {
                    fits = true;
                }
            }
            else if (_mode == SearchMode.IPAddress)
            {
                if (GetTargetContextRoute() is ConfiguredRoute configRoute)
                {
                    foreach (var addr in configRoute.NetworkInterfaces)
                    {
                        fits = addr.IP.Equals(_ipAddressToFind);
                        if (fits)
                        {
                            break;
                        }
                    }
                }
            }
            else if (_mode == SearchMode.DeviceName)
            {
                // local machine
                var cmp = StringComparer.OrdinalIgnoreCase;
                var routeTarget = GetTargetContextRoute();
                if (routeTarget is not null
                    && cmp.Compare(routeTarget.Name, _nameToFind) == 0)
                {
                    fits = true;
                }
            }
            return fits;
        }
        #endregion Main methods

        #region Browse Methods
        /// <summary>
        /// Runs on the notification thread for every notification raised by the client. It drops
        /// frames when no search is registered, the search is cancelled or the run has finished.
        /// Otherwise it reads a socket address followed by a discovery record, each from the slice
        /// after the bytes already consumed, and queues both for the poll loop. Parse errors are
        /// traced and the frame is dropped.
        /// </summary>
        private void browseFunctionEx(object sender, AdsNotificationEventArgs e)
        {
            if (s_cancel is null)
                return;

            if (s_cancel.IsCancellationRequested)
                return;

            if (_finishedIndicator)
                return;

            try
            {
                UdpDiscoveryInfo? udp = null;
                var sockAddrIn = new sockaddr_in();

                // Parse Received Data
                var cnt = 0;
                cnt += SockAddrInMarshaler.Unmarshal(e.Data.Span.Slice(cnt), out sockAddrIn);
                cnt += UdpDiscoveryMarshaler.Unmarshal(e.Data.Span.Slice(cnt), out udp);

                var res = new UdpDiscoveryAddressed(sockAddrIn.IPAddress, udp);

                _nativeBrowseResults.Enqueue(res);
            }
            catch (Exception ex)
            {
                SystemServiceModule.Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Turns frames into routes and adds routes not yet in the result. It reports all routes of
        /// this call in one change event. Routes found after the search was cancelled are dropped.
        /// </summary>
        private void processBrowseData(Queue<UdpDiscoveryAddressed> browseData, IProgressProvider? progress)
        {
            // broadcast changes
            var changes = new RouteTargetCollection();
            foreach (var res in browseData)
            {
                var rIp = res.IPAddress;
                var udpDiscovery = res.Data;
                var registeredRoute = processBrowseData(rIp, udpDiscovery);
                if (registeredRoute is not null)
                {
                    if (s_cancel is null || !s_cancel.IsCancellationRequested)
                    {
                        if (!result.Contains(registeredRoute))
                        {
                            result.Add(registeredRoute);
                        }
                        if (!changes.Contains(registeredRoute))
                        {
                            changes.Add(registeredRoute);
                        }
                    }
                }
            }
            if (changes.Count > 0)
            {
                OnTargetSystemsChanged(changes);
            }
        }

        protected override void OnTargetSystemsChanged(RouteTargetCollection coll)
        {
            var _ = new RoutesChangedArgs(RouteTargetChangedReason.Added, coll);
            base.OnTargetSystemsChanged(coll);
        }

        /// <summary>
        /// Processes the Udp Discovery data: Converts from network data.
        /// Adds ipAdress and data to a queue and converts the queue dataserie wise to ClientTargets
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="udpDisco"></param>
        /// <returns></returns>
        private RegisteredRoute? processBrowseData(IPAddress ipAddress, UdpDiscoveryInfo udpDisco)
        {
            RegisteredRoute? routeTarget = null;
            try
            {
                // for later use
                var amsNetIdAddress = new AmsNetId(udpDisco.Address.NetId);
                NICInfo? nicInfo = null;
                NICInfo? actNicInfo = null;

                // Only the mask is taken from the known adapter; the address stays the one that
                // answered.
                if (targetContextNics is not null && targetContextNics.TryGetAdapterOfIP(ipAddress, out nicInfo))
                {
                    actNicInfo = new NICInfo(ipAddress, nicInfo.Mask);
                }
                else if (RegisteredRoute.Local.NetworkInterfaces.TryGetAdapterOfIP(ipAddress, out nicInfo))
                {
                    // add all found Interfaces to route target
                    actNicInfo = new NICInfo(ipAddress, nicInfo.Mask);
                }
                else
                {
                    actNicInfo = new NICInfo(ipAddress, IPAddress.None);
                }

                var isTarget = false;
                if (_mode == SearchMode.AmsNetID)
                {
                    // not a matching host
                    isTarget = !amsNetIdAddress.Equals(_netIdToFind);
                }

                var netInfos = new NICInfoCollection();
                netInfos.Add(actNicInfo);

                if (_mode == SearchMode.IPAddress)
                {
                    // In IP mode, an answer matches only if it came from exactly _ipAddressToFind.
                    isTarget = !_ipAddressToFind.Equals(ipAddress);
                }

                var remoteComputerName = udpDisco.GetTagComputerNameValue();
                if (_mode == SearchMode.DeviceName)
                {
                    // Names are compared ignoring case, so "PLC01" matches "plc01".
                    isTarget = !StringComparer.OrdinalIgnoreCase.Equals(_nameToFind, remoteComputerName);
                }

                if (!isTarget)
                {
                    //  remote protocol version doesn't matter

                    // fqdn name is optional and only available if tcp/ip is installed
                    var fqdn = udpDisco.GetTagFQDNNameValue() ?? string.Empty;

                    // description is optional and only available if user configures desc in TcSystem
                    var desc = udpDisco.GetTagDescriptionValue() ?? string.Empty;

                    var tcVersion = udpDisco.GetTagTcVersionValue();

                    var os = new RTOperatingSystem(udpDisco.GetTagTargetOsValue(), tcVersion);

                    // Fingerprint is optional and only available in set length on >= SOLLAVEL.1 runtime
                    var fpr = udpDisco.GetTagFingerprintValue() ?? string.Empty;

                    // Store for later reference
                    if (!string.IsNullOrEmpty(remoteComputerName) || amsNetIdAddress != AmsNetId.Empty)
                    {
                        routeTarget = new BroadcastRoute(
                            remoteComputerName,
                            amsNetIdAddress,
                            fqdn,
                            fpr,
                            netInfos,
                            os,
                            desc,
                            _targetAddress.NetId);

                        // A unicast IP search ends at its first match; Net ID and name searches
                        // end there only when OnlyFirst is set.
                        if (_mode == SearchMode.IPAddress)
                        {
                            _finishedIndicator = true;
                        }
                        else if (_mode == SearchMode.AmsNetID || _mode == SearchMode.DeviceName)
                        {
                            if (_onlyFirst)
                            {
                                _finishedIndicator = true;
                            }
                        }
                    }
                }
                // Updated for every parsed answer, matching or not, measured from the last request
                // written.
                _duration = DateTimeOffset.Now - _startTime;
            }
            catch (Exception e)
            {
                SystemServiceModule.Trace.TraceError(e.ToString());
            }
            return routeTarget;
        }
        #endregion Browse Methods
    }
}
