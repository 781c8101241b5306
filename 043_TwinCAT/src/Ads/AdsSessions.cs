using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using TwinCAT.Services;
using TwinCAT.Tracing;
using TwinCAT.Utilities;
using TwinCAT.Utilities.Ads;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Represents an AdsSessions controlled from a logger.
    /// </summary>
    public class AdsSessions : IEnumerable<AdsSession>, IDisposable
    {
        private object _owner;

        /// <summary>
        /// Indicates whether this instance is disposed.
        /// </summary>
        protected bool disposed;

        /// <summary>
        /// The number of this instance.
        /// </summary>
        private int _i;

        /// <summary>
        /// Indicates whether the sessions are connected externally.
        /// </summary>
        protected bool externalConnected;

        /// <summary>
        /// Indicates whether the sessions are connected.
        /// </summary>
        protected bool connected;

        /// <summary>
        /// Indicates whether the reconnection timer is started.
        /// </summary>
        private bool _reconnectionTimerStarted;

        /// <summary>
        /// The reconnection timer.
        /// </summary>
        private Timer _reconnectionTimer;

        /// <summary>
        /// Gets the owning object
        /// </summary>
        public object Owner => _owner;

        #region Fields

        /// <summary>
        /// Dictionary.
        /// </summary>
        Dictionary<AmsAddress, AdsSession> _sessionDict = [];

        /// <summary>
        /// Communication timeout.
        /// </summary>
        private TimeSpan _communicationTimeout = DefaultCommunicationTimeout;

        /// <summary>
        /// Communication short timeout.
        /// </summary>
        private TimeSpan _shortCommunicationTimeout = DefaultShortCommunicationTimeout;

        /// <summary>
        /// GetState timeout.
        /// </summary>
        private TimeSpan _getStateTimeout = DefaultGetStateTimeout;

        /// <summary>
        /// GetState timeout for local access.
        /// </summary>
        private TimeSpan _getStateLocalTimeout = DefaultGetStateLocalTimeout;

        /// <summary>
        /// Time that is waited between the reconnection cycles.
        /// </summary>
        private TimeSpan _reconnectionWaitTime = DefaultReconnectionWaitTime;

        /// <summary>
        /// Duration for the discovery of one device.
        /// </summary>
        private TimeSpan _singleDiscoveryDuration = DefaultSingleDiscoveryDuration;

        /// <summary>
        /// The adjusted time for the device discovery.
        /// </summary>
        private TimeSpan _deviceDiscoveryRequestTimeout = DefaultDiscoveryRequestTimeout;

        /// <summary>
        /// Duration for discover.
        /// </summary>
        private TimeSpan _discoveryDuration = DefaultDiscoveryDuration;

        /// <summary>
        /// The repeating cycle time of routes checking.
        /// </summary>
        private TimeSpan _routesCheckCylceTime = DefaultRoutesCheckCycleTime;

        /// <summary>
        /// The local communication timeout.
        /// </summary>
        private TimeSpan _localCommunicationTimeout = DefaultLocalCommunicationTimeout;

        /// <summary>
        /// The timeout after restarting the TwinCAT runtime.
        /// </summary>
        private TimeSpan _restartTwinCATTimeout = DefaultRestartTwinCATTimeout;

        /// <summary>
        /// The onlinemode
        /// </summary>
        private OnlineModeType _onlineMode = OnlineModeType.All;

        /// <summary>
        /// Number of retries in communication session
        /// </summary>
        private int _communicationRetries = DefaultCommunicationRetries;

        /// <summary>
        /// The communication retry timeout
        /// </summary>
        private TimeSpan _communicationRetryTimeout = DefaultCommunicationRetryTimeout;

        #endregion

        /// <summary>
        /// Counter of the created instances.
        /// </summary>
        private static int instance = 1;

        /// <summary>
        /// The default/initial communication timeout for an AdsSessions instance.
        /// </summary>
        public static readonly TimeSpan DefaultCommunicationTimeout = TimeSpan.FromMilliseconds(5000);

        /// <summary>
        /// The default/initial communication short timeout for an AdsSessions instance.
        /// </summary>
        public static readonly TimeSpan DefaultShortCommunicationTimeout = TimeSpan.FromMilliseconds(DefaultCommunicationTimeout.TotalMilliseconds / 2);

        /// <summary>
        /// The default/initial GetState timeout for an AdsSessions instance.
        /// </summary>
        /// <remarks>Session dead detection uses this timeout in communication. If session dead detection shall
        /// be fast such as in gateway server use case, use smaller value than the <see cref="AdsSessions.DefaultCommunicationTimeout"/></remarks>
        public static readonly TimeSpan DefaultGetStateTimeout = TimeSpan.FromMilliseconds(1000);

        /// <summary>
        /// The default/initial GetState timeout in local communication for an AdsSessions instance.
        /// </summary>
        public static readonly TimeSpan DefaultGetStateLocalTimeout = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// The default/initial reconnection wait time for an AdsSessions instance.
        /// </summary>
        internal static TimeSpan DefaultReconnectionWaitTime = DefaultCommunicationTimeout + DefaultCommunicationTimeout;

        /// <summary>
        /// The default/initial time for the device discovery.
        /// </summary>
        internal static TimeSpan DefaultDiscoveryRequestTimeout = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// The default/initial duration for the discovery.
        /// </summary>
        internal static TimeSpan DefaultDiscoveryDuration = TimeSpan.FromMilliseconds(5000);

        /// <summary>
        /// The default/initial time for the discovery of one device.
        /// </summary>
        internal static TimeSpan DefaultSingleDiscoveryDuration = TimeSpan.FromMilliseconds(2000);

        /// <summary>
        /// The default/initial time for the routes check cycle.
        /// </summary>
        internal static TimeSpan DefaultRoutesCheckCycleTime = TimeSpan.FromMilliseconds(5000);

        /// <summary>
        /// The local communication timeout.
        /// </summary>
        internal static TimeSpan DefaultLocalCommunicationTimeout = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// The restart timeout.
        /// </summary>
        internal static TimeSpan DefaultRestartTwinCATTimeout = TimeSpan.FromMilliseconds(45000);

        internal AdsSessions(OnlineModeType onlineMode, object owner)
        {
            // The instance number is taken before the shared counter is incremented, so the first
            // instance gets 1, the next 2, and so on.
            this._i = instance;
            UtilitiesModule.TraceCommunication.TraceVerbose(string.Format(CultureInfo.CurrentCulture, "Construct AdsSessions({0})", instance));
            this.connected = false;
            _owner = owner;
            _onlineMode = onlineMode;
            instance++;
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                UtilitiesModule.TraceCommunication.TraceVerbose(string.Format(CultureInfo.CurrentCulture, "Disposing AdsSessions({0})", instance));
                // Sessions connected externally are left open. Only sessions this instance
                // connected itself are closed.
                if (!this.externalConnected)
                {
                    Disconnect(false);
                }

                UtilitiesModule.TraceCommunication.TraceVerbose(string.Format(CultureInfo.CurrentCulture, "Disposed AdsSessions({0})", instance));
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            if (!this.disposed)
            {
                Dispose(true);
                // The flag is set only after Dispose(true) has run. Disconnect returns early once
                // the instance is disposed, so setting the flag first would skip closing the
                // sessions.
                this.disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// The finalizer passes false, which does nothing, so sessions are never disconnected from
        /// the finalizer thread.
        /// </summary>
        ~AdsSessions()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns or sets the communication timeout.
        /// </summary>
        public TimeSpan CommunicationTimeout
        {
            get
            {
                return _communicationTimeout;
            }
            set
            {
                if (_communicationTimeout != value)
                {
                    _communicationTimeout = value;
                }
            }
        }

        /// <summary>
        /// Returns or sets the short communication timeout.
        /// </summary>
        public TimeSpan ShortCommunicationTimeout
        {
            get
            {
                return _shortCommunicationTimeout;
            }
            set
            {
                if (_shortCommunicationTimeout != value)
                {
                    _shortCommunicationTimeout = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets a gets state timeout
        /// </summary>
        public TimeSpan GetStateTimeout
        {
            get
            {
                return _getStateTimeout;
            }
            set
            {
                if (_getStateTimeout != value)
                {
                    _getStateTimeout = value;
                }
            }
        }

        /// <summary>
        /// Gets the get state local timeout.
        /// </summary>
        public TimeSpan GetStateLocalTimeout
        {
            get
            {
                return _getStateLocalTimeout;
            }
            set
            {
                if (_getStateLocalTimeout != value)
                {
                    _getStateLocalTimeout = value;
                }
            }
        }

        /// <summary>
        /// Returns or sets the issue period of the reconnection task.
        /// </summary>
        internal TimeSpan ReconnectionWaitTime
        {
            get
            {
                return _reconnectionWaitTime;
            }
            set
            {
                // Checked before the timer is restarted, so no new timer is created on a disposed
                // instance.
                if (this.disposed)
                {
                    throw new ObjectDisposedException(nameof(AdsSessions));
                }

                if (_reconnectionWaitTime != value)
                {
                    // Changing the value always starts a new timer with the new period, even if
                    // reconnection was not running before. Setting the same value does nothing.
                    _reconnectionWaitTime = value;

                    // restart the timer
                    startReconnectionTimer();
                }
            }
        }

        /// <summary>
        /// Gets and sets the default time for the discovery of one device.
        /// </summary>
        internal TimeSpan SingleDiscoveryDuration
        {
            get
            {
                return _singleDiscoveryDuration;
            }
            set
            {
                _singleDiscoveryDuration = value;
            }
        }

        /// <summary>
        /// Gets and sets the adjusted time for the discovery.
        /// </summary>
        internal TimeSpan DiscoveryRequestTimeout
        {
            get
            {
                return _deviceDiscoveryRequestTimeout;
            }
            set
            {
                _deviceDiscoveryRequestTimeout = value;
            }
        }

        /// <summary>
        /// Gets and sets the duration for the discovery.
        /// </summary>
        internal TimeSpan DiscoveryDuration
        {
            get
            {
                return _discoveryDuration;
            }
            set
            {
                _discoveryDuration = value;
            }
        }

        /// <summary>
        /// Gets and sets the cycle time of the routes checking. 
        /// </summary>
        internal TimeSpan RoutesCheckCycleTime
        {
            get
            {
                return _routesCheckCylceTime;
            }
            set
            {
                _routesCheckCylceTime = value;
            }
        }

        /// <summary>
        /// Gets and sets the local communication timeout.
        /// </summary>
        internal TimeSpan LocalCommunicationTimeout
        {
            get
            {
                return _localCommunicationTimeout;
            }
            set
            {
                _localCommunicationTimeout = value;
            }
        }

        /// <summary>
        /// Gets and sets the restart timeout.
        /// </summary>
        internal TimeSpan RestartTwinCATTimeout
        {
            get
            {
                return _restartTwinCATTimeout;
            }
            set
            {
                _restartTwinCATTimeout = value;
            }
        }

        /// <summary>
        /// Gets the connections that are registered but not established because the reconnection task is running.
        /// </summary>
        /// <remarks>When the reconnection is running some connections might be disconnected. Use this 
        /// list to get these connections.</remarks>
        public IList<AmsAddress> NotEstablishedConnections
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException(nameof(AdsSessions));
                }

                List<AmsAddress> result;
                lock (this)
                {
                    // The list is built under the lock, so the caller gets a stable copy that
                    // later changes do not affect.
                    result = new List<AmsAddress>(from keyValue in _sessionDict
                                                  where !keyValue.Value.IsConnected
                                                  select keyValue.Key);
                }

                return result;
            }
        }

        /// <summary>
        /// Gets the invalid connections.
        /// </summary>
        /// <remarks>When a connection is invalid its internal classes are disposed.</remarks>
        public IList<AmsAddress> InvalidConnections
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException(nameof(AdsSessions));
                }

                List<AmsAddress> result;
                lock (this)
                {
                    // Sessions without a connection are not listed. Only sessions whose connection
                    // exists but is inactive count as invalid.
                    result = new List<AmsAddress>(from keyValue in _sessionDict
                                                  where keyValue.Value.Connection != null && !keyValue.Value.Connection.IsActive
                                                  select keyValue.Key);
                }

                return result;
            }
        }

        /// <summary>
        /// Gets the addresses of the registered sessions.
        /// </summary>
        public IList<AmsAddress> Addresses
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException(nameof(AdsSessions));
                }

                // This is a copy of the keys, so the caller may change it freely without affecting
                // the registry.
                return new List<AmsAddress>(_sessionDict.Keys);
            }
        }

        /// <summary>
        /// Gets if the reconnection task is running.
        /// </summary>
        public bool ReconnectionEnabled
        {
            get
            {
                return _reconnectionTimerStarted;
            }
        }

        /// <summary>
        /// Gets a read only list of the target net ids for the ams port.
        /// </summary>
        /// <param name="port">The ams port.</param>
        /// <returns>List of net ids.</returns>
        public ReadOnlyCollection<AmsNetId> GetNetIdsForPort(AmsPort port)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(nameof(AdsSessions));
            }

            List<AmsNetId> list = [];
            foreach (AmsAddress address in Addresses)
            {
                // The port enum is compared as an int against the stored port.
                if (address.Port == (int)port)
                {
                    list.Add(address.NetId);
                }
            }

            return new ReadOnlyCollection<AmsNetId>(list);
        }

        #region  reconnection timer

        /// <summary>
        /// Starts the reconnection timer.
        /// </summary>
        private void startReconnectionTimer()
        {
            lock (this)
            {
                // Any previous timer is disposed first, so at most one reconnection timer exists
                // per instance.
                stopReconnectionTimer();

                TimerCallback del = new TimerCallback(onReconnectionTimeout);
                // The first tick and the period both use the wait time. With the default, 5000 ms
                // + 5000 ms, the first retry comes 10000 ms after start and then every 10000 ms.
                _reconnectionTimer = new Timer(del, this, _reconnectionWaitTime, _reconnectionWaitTime);
                _reconnectionTimerStarted = true;
            }
        }

        /// <summary>
        /// Stops the reconnection timer.
        /// </summary>
        private void stopReconnectionTimer()
        {
            lock (this)
            {
                if (_reconnectionTimer != null)
                {
                    _reconnectionTimer.Dispose();
                    _reconnectionTimer = null;
                }
                _reconnectionTimerStarted = false;
            }
        }

        /// <summary>
        /// The reconnection timer timeout handler.
        /// </summary>
        /// <param name="stateInfo">State info.</param>
        private void onReconnectionTimeout(object stateInfo)
        {
            try
            {
                // This runs on a thread-pool timer thread. An exception escaping there would end
                // the process, so every failure is traced instead.
                Resurrect();
            }
            catch (Exception ex)
            {
                UtilitiesModule.TraceCommunication.TraceError(ex);
            }
        }

        #endregion

        #region AdsSession creation

        /// <summary>
        /// Creates an AdsSession.
        /// </summary>
        /// <param name="address">The target address.</param>
        /// <param name="connect">If a connection shall be opened (True) or not (False).</param>
        /// <param name="timeout">The commnication timeout in msec.</param>
        /// <param name="owner">The owner of the connection.</param>
        /// <returns>AdsSession.</returns>
        private AdsSession createSession(AmsAddress address, bool connect, int timeout, int readBuffer, int writeBuffer, object owner)
        {
            // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
            AdsSession http;
            AmsNetId netId = address.NetId;
            // LocalHost is mapped to Local before every lookup and insert. This way both spellings
            // of the local target share one dictionary key and one session.
            if (netId == AmsNetId.LocalHost)
            {
                netId = AmsNetId.Local;
            }

            AmsAddress newAddress = new AmsAddress(netId, address.Port);

            // Port 100 creates an AdsLoggerSession instead of a plain AdsSession. It is still
            // stored and returned as an AdsSession.
            if (newAddress.Port == (int)AmsPort.Logger)
            {
                // seems to be a logger port -> destination is an AdsLogger
                AdsLoggerSession loggerClient = new AdsLoggerSession(newAddress.NetId, new SessionSettings(timeout), TwinCAT.Core.CoreModule.Configuration, TwinCAT.Core.CoreModule.LoggerFactory, owner);
                http = loggerClient;
                // The session is opened before it is added to the dictionary. If Connect throws,
                // nothing is registered.
                if (connect)
                {
                    connectSession(loggerClient);
                }

                // Only logger sessions forward their LoggingEvent, through TargetLoggingEvent.
                loggerClient.LoggingEvent += loggerClient_LoggingEvent;
            }
            else
            {
                // normal PLC based ADS network participant
                ILoggerFactory loggerFactory = GlobalConfiguration.LoggerFactory;
                AdsSession client = new AdsSession(newAddress, new SessionSettings(timeout), TwinCAT.Core.CoreModule.Configuration, loggerFactory, owner);
                http = client;
                if (connect)
                {
                    connectSession(client);
                }

            }

            lock (this)
            {
                // If the address is already registered, the earlier session stays in the
                // dictionary. The newly built session is still returned and still gets the state
                // handler, but it is not tracked.
                if (!_sessionDict.ContainsKey(newAddress))
                {
                    _sessionDict.Add(newAddress, http);
                }
            }

            // Register here connection state changed handler because it behaves the same for TwinCAT2 and TwinCAT3 connections.
            http.ConnectionStateChanged += client_ConnectionStateChanged;
            return http;
        }

        /// <summary>
        /// Creates the ADS session.
        /// </summary>
        /// <param name="address">The ADS address.</param>
        /// <param name="communicationTimeout">The communication timeout.</param>
        /// <param name="readBuffer">The read buffer size.</param>
        /// <param name="writeBuffer">The write buffer size.</param>
        /// <param name="owner">The owner.</param>
        /// <exception cref="System.ArgumentNullException">address</exception>
        /// <exception cref="TwinCAT.SessionException"></exception>
        private AdsSession createSession(AmsAddress address, TimeSpan communicationTimeout, int readBuffer, int writeBuffer, object owner)
        {
            AdsSession session = null;
            try
            {
                if (address == null)
                {
                    throw new ArgumentNullException(nameof(address));
                }

                // Fails early for an empty NetId, so no session is ever keyed by one.
                if (address.NetId.IsEmpty)
                {
                    throw new SessionException($"NetId is empty. Cannot create session (Owner: {owner})!");
                }

                AmsNetId netId = address.NetId;
                if (netId == AmsNetId.LocalHost)
                {
                    // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
                    netId = AmsNetId.Local;
                }

                AmsAddress newAddress = new AmsAddress(netId, address.Port);

                // Open connection if not external connected and the online mode settings allows a real connection.
                bool open = false;

                // All opens every target. OnlyLocal opens only targets with a local NetId. Offline
                // opens none, and the session is registered closed.
                if (OnlineMode == OnlineModeType.All)
                {
                    open = true;
                }
                else if (OnlineMode == OnlineModeType.OnlyLocal)
                {
                    open = netId.IsLocal;
                }
                else if (OnlineMode == OnlineModeType.Offline)
                {
                    // Don't connect directly. The session will be connected 
                    // whenever the onlinemode is enabled.
                    open = false;
                }

                // An existing session is returned as it is. The timeout and buffer sizes given
                // here are then ignored, and no second session is made.
                if (!TryGetSession(newAddress, out session))
                {
                    UtilitiesModule.TraceCommunication.TraceInformation(string.Format(CultureInfo.CurrentCulture, "AdsSessions({0}):Connect('{1}') ", _i, newAddress.ToString()));
                    // The cast truncates to whole milliseconds. For example, 5000.9 ms becomes
                    // 5000.
                    session = createSession(newAddress, open, (int)communicationTimeout.TotalMilliseconds, readBuffer, writeBuffer, owner);
                }
            }
            catch (Exception ex)
            {
                UtilitiesModule.TraceCommunication.TraceError($"Cannot createSession (Address: {address}, Owner: {owner})", ex);
                // The exception is rethrown after tracing, so callers still see the original
                // failure with its stack.
                throw;
            }

            return session;
        }

        #endregion

        #region  reconnection
        /// <summary>
        /// Disconnect all connections and stops reconnection task.
        /// </summary>
        /// <param name="stopReconnection">If True Reconnection timer is stopped.</param>
        public void Suicide(bool stopReconnection)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(nameof(AdsSessions));
            }

            if (stopReconnection)
            {
                stopReconnectionTimer();
            }

            lock (this)
            {
                foreach (AdsSession session in _sessionDict.Values)
                {
                    disconnectSession(session);
                }
            }
        }

        /// <summary>
        /// Tries to reconnect the connections.
        /// </summary>
        /// <returns>True if success and false if at least one connection could not be resurrected.</returns>
        /// <remarks>The reconnection timer is stopped while resurrecting and started again afterwards.</remarks>
        public bool Resurrect()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(nameof(AdsSessions));
            }

            bool result = true;
            // In Offline mode this returns false before the timer is touched. A running timer
            // keeps firing and each tick returns here again.
            if (OnlineMode == OnlineModeType.Offline)
            {
                return false;
            }

            // Stop timer here and handles himself the resurrection
            stopReconnectionTimer();

            try
            {
                IEnumerable<AdsSession> sessions;

                lock (this)
                {
                    // Only sessions that have a connection and report it as lost are retried.
                    // Sessions that were never connected are not opened here.
                    sessions = from session in _sessionDict.Values
                               where session.Connection != null && session.Connection.IsLost
                               select session;
                }

                if (sessions != null)
                {
                    foreach (AdsSession session in sessions)
                    {
                        try
                        {
                            // Do reconnection for connections when
                            //  - online mode is All
                            //  - or online mode is Local and the netid is local netid
                            if (OnlineMode == OnlineModeType.All || (OnlineMode == OnlineModeType.OnlyLocal && AmsNetId.IsSameTarget(session.Address.NetId, AmsNetId.Local)))
                            {
                                session.Connection.TryResurrect(out _);
                            }
                            else
                            {
                                // In local mode only local netid connections will be reopened.
                                // Others will be triggered when onlinemode changed.
                                result = false;
                            }
                        }
                        catch (Exception)
                        {
                            result = false;
                            continue;
                        }
                    }
                }
            }
            finally
            {
                // Start timer anyway independent of reconnection results
                startReconnectionTimer();
            }

            return result;
        }

        #endregion

        #region OnlineMode
        /// <summary>
        /// Gets or Sets if the ads connections are online.
        /// </summary>
        /// <remarks>The online mode is set in the constructor.</remarks>
        public OnlineModeType OnlineMode
        {
            get
            {
                OnlineModeType value;
                lock (this)
                {
                    value = _onlineMode;
                }

                return value;
            }
            set
            {
                // The initial value is always overwritten under the lock before it is used.
                OnlineModeType oldMode = OnlineModeType.Offline;
                OnlineModeType newMode = value;

                lock (this)
                {
                    oldMode = _onlineMode;
                    if (newMode != _onlineMode)
                    {
                        _onlineMode = newMode;
                        if (_onlineMode != OnlineModeType.Offline)
                        {
                            // Resurrect and Suicide take lock(this) again while this lock is held.
                            // Monitor locks are re-entrant, so the same thread does not block
                            // itself here. The whole mode switch, including reconnecting or
                            // closing every session, runs while other callers of this lock wait.
                            Resurrect();
                        }
                        else
                        {
                            // Close real connections, but do not remove the addresses 
                            // because this is the Offline mode and not the CloseSessions() method.
                            // In local mode only the local connections are connected so the gateway connections are disconnected.
                            Suicide(true);
                        }
                    }
                }

                // New mode event
                OnOnlineModeChanged(oldMode, _onlineMode);
            }
        }

        /// <summary>
        /// Provides change notifications of the online mode.
        /// </summary>
        public event EventHandler<OnlineModeChangedEventArgs> OnlineModeChanged;

        /// <summary>
        /// Raises the online mode changed event.
        /// </summary>
        /// <param name="oldMode">Old online mode.</param>
        /// <param name="newMode">New online mode.</param>
        private void OnOnlineModeChanged(OnlineModeType oldMode, OnlineModeType newMode)
        {
            OnlineModeChanged?.Invoke(this, new OnlineModeChangedEventArgs(oldMode, newMode));
        }

        #endregion

        #region Connect/Disconnect

        /// <summary>
        /// Connects all registered ads sessions.
        /// </summary>
        public bool Connect()
        {
            return Connect(OnlineModeType.All);
        }

        /// <summary>
        /// Connect the ads client and all registered ads sessions.
        /// </summary>
        public bool Connect(OnlineModeType onlineMode)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(nameof(AdsSessions));
            }

            bool added = false;
            lock (this)
            {
                // Connect only when no external ads client is used and object is not already connected.
                if (!externalConnected && !this.connected)
                {
                    // Connect all sessions only when mode is All
                    if (onlineMode == OnlineModeType.All)
                    {
                        foreach (AdsSession session in _sessionDict.Values)
                        {
                            if (onlineMode == OnlineModeType.All || (onlineMode == OnlineModeType.OnlyLocal && session.NetId.IsLocal))
                            {
                                // Sessions that are already open are skipped, because
                                // connectSession throws for them. They also do not count toward
                                // the result.
                                if (!session.IsConnected)
                                {
                                    connectSession(session);
                                    added = true;
                                }
                            }
                        }
                    }

                    // The instance-wide flag and the reconnection timer are set only when this
                    // call opened at least one session. An empty registry returns false and starts
                    // no timer.
                    if (added)
                    {
                        this.connected = true;

                        // Start reconnection timer
                        startReconnectionTimer();
                    }
                }
            }

            return added;
        }

        /// <summary>
        /// Connect one session
        /// </summary>
        /// <param name="session">The session to connect.</param>
        /// <returns>The connection of the session.</returns>
        /// <exception cref="ArgumentException"></exception>
        private AdsConnection? connectSession(AdsSession session)
        {
            // Callers must check IsConnected first. Connect and createSession open only sessions
            // that are not yet connected.
            if (session.IsConnected)
            {
                throw new ArgumentException("Session already connected!", nameof(session));
            }

            var connection = (AdsConnection?)session.Connect();

            // Register event handlers but not for logger session.
            if (!(session is AdsLoggerSession) && connection != null)
            {
                // The state observer may be missing. In that case only the notification handler is
                // attached.
                if (connection.AdsStateObserver != null)
                {
                    connection.AdsStateObserver.AdsStateChanged += client_AdsStateChanged;
                }

                connection.AdsNotification += client_AdsNotification;
            }

            return connection;
        }

        /// <summary>
        /// Disconnect one session
        /// </summary>
        /// <param name="session">The session to disconnect.</param>
        private bool disconnectSession(AdsSession session)
        {
            var connection = session.Connection;
            // The handlers attached in connectSession are removed before Disconnect, so a closed
            // connection no longer raises events into this instance.
            if (!(session is AdsLoggerSession) && connection != null)
            {
                if (connection.AdsStateObserver != null)
                {
                    connection.AdsStateObserver.AdsStateChanged -= client_AdsStateChanged;
                }

                connection.AdsNotification -= client_AdsNotification;
            }
            return session.Disconnect();
        }

        /// <summary>
        /// Disconnects the owning, connected sessions.
        /// </summary>
        public void Disconnect()
        {
            Disconnect(false);
        }

        /// <summary>
        /// Disconnect the ads client.
        /// </summary>
        /// <param name="forceAll">True forces a disconnect even for externalConnected or not connected clients, false disconnects only owning, connected clients <remarks>Set to true when AdsSessions is used by multiple clients.</remarks></param>
        public void Disconnect(bool forceAll)
        {
            if (this.disposed)
            {
                // Calling this after Dispose does nothing and does not throw.
                return;
            }

            lock (this)
            {
                // With forceAll false, an externally connected instance is left untouched. With
                // true, all sessions are closed and the timer is stopped anyway.
                if (!this.externalConnected || forceAll == true)
                {
                    // The timer is stopped before the sessions close, so a reconnection tick
                    // cannot reopen them during the loop.
                    stopReconnectionTimer();

                    foreach (AdsSession session in _sessionDict.Values)
                    {
                        disconnectSession(session);
                    }

                    this.connected = false;
                }
            }
        }

        #endregion

        #region IsConnected

        /// <summary>
        /// Gets whether the communication is open for all addresses (True) or not (False).
        /// </summary>
        public bool IsConnected()
        {
            // This reports the flag set by Connect and cleared by Disconnect, not the live state
            // of each session.
            return connected;
        }

        /// <summary>
        /// Gets whether the communication is open or not.
        /// </summary>
        public bool IsConnected(AdsSession session)
        {
            return session.IsConnected;
        }

        /// <summary>
        /// Returns whether a connection to the specified target is established. 
        /// </summary>
        /// <param name="address">Target address.</param>
        /// <returns>True is session with the target address is connected, otherwise False.</returns>
        public bool IsConnected(AmsAddress address)
        {
            if (address == null)
            {
                // The null check runs before the lock is taken.
                throw new ArgumentNullException(nameof(address));
            }

            lock (this)
            {
                AmsAddress newAddress;
                if (address.NetId == AmsNetId.LocalHost)
                {
                    // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
                    newAddress = new AmsAddress(AmsNetId.Local, address.Port);
                }
                else
                {
                    newAddress = new AmsAddress(address);
                }

                AdsSession session = null;
                if (_sessionDict.TryGetValue(newAddress, out session))
                {
                    return IsConnected(session);
                }
                else
                {
                    // An unknown address counts as not connected, not as an error.
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns whether a connection to the specified target NetId and port is established. 
        /// </summary>
        /// <param name="netId">Target NetId.</param>
        /// <param name="port">Target port.</param>
        /// <returns>True if session with the target is connected, otherwise False.</returns>
        public bool IsConnected(AmsNetId netId, AmsPort port)
        {
            AmsAddress address = new AmsAddress(netId, port);

            return IsConnected(address);
        }

        /// <summary>
        /// Returns whether a session online state is connected or not.
        /// </summary>
        /// <param name="session">The ADS session to check if online.</param>
        /// <returns>
        ///   <c>true</c> if the specified session is online; otherwise, <c>false</c>.
        /// </returns>
        public bool IsOnline(AdsSession session)
        {
            // Online means more than connected: the session must also have a connection that
            // reports itself as active.
            return session.IsConnected && session.Connection != null && session.Connection.IsActive;
        }

        /// <summary>
        /// Gets whether the communication is open or not.
        /// </summary>
        /// <param name="netId">Ads network id</param>
        /// <param name="port">Target port.</param>
        public bool IsOnline(AmsNetId netId, AmsPort port)
        {
            AmsAddress address = new AmsAddress(netId, port);

            return IsOnline(address);
        }

        /// <summary>
        /// Gets whether the communication for a specified target is open or not.
        /// </summary>
        /// <param name="address">Target address.</param>
        public bool IsOnline(AmsAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            bool result = false;
            lock (this)
            {
                AmsAddress newAddress;
                if (address.NetId == AmsNetId.LocalHost)
                {
                    // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
                    newAddress = new AmsAddress(AmsNetId.Local, address.Port);
                }
                else
                {
                    newAddress = address;
                }

                AdsSession session = null;
                if (_sessionDict.TryGetValue(newAddress, out session))
                {
                    result = IsOnline(session);
                }
            }

            return result;
        }

        /// <summary>
        /// True if at least one port is online/connected for netId.
        /// </summary>
        /// <param name="netId"></param>
        /// <returns>True if at first port is online</returns>
        public bool IsOnline(AmsNetId netId)
        {
            // True if any session on this NetId is online, whatever its port. It is false when no
            // session exists for the NetId.
            return GetConnections(netId).Any(session => IsOnline(session));
        }

        /// <summary>
        /// Returns true if session exists for the address and false if not.
        /// </summary>
        /// <param name="address2">The target address.</param>
        /// <param name="session">The found session.</param>
        public bool TryGetSession(AmsAddress address2, [NotNullWhen(true)] out AdsSession? session)
        {
            if (address2 == null)
            {
                throw new ArgumentNullException(nameof(address2));
            }

            lock (this)
            {
                AmsAddress newAddress;
                if (address2.NetId == AmsNetId.LocalHost)
                {
                    // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
                    newAddress = new AmsAddress(AmsNetId.Local, address2.Port);
                }
                else
                {
                    newAddress = address2;
                }

                return _sessionDict.TryGetValue(newAddress, out session);
            }
        }

        /// <summary>
        /// Gets the AdsSession associated with the specified address.
        /// </summary>
        /// <exception cref="KeyNotFoundException">When no session exists for the address.</exception>
        public AdsSession this[AmsAddress address]
        {
            get
            {
                if (address == null)
                {
                    throw new ArgumentNullException(nameof(address));
                }

                AdsSession session = null;
                AmsAddress newAddress;
                if (address.NetId == AmsNetId.LocalHost)
                {
                    // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
                    newAddress = new AmsAddress(AmsNetId.Local, address.Port);
                }
                else
                {
                    newAddress = address;
                }

                lock (this)
                {
                    // Must be registered and have an established communication
                    if (!Contains(newAddress))
                    {
                        throw new KeyNotFoundException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Connection '{0}' is not registered!", address));
                    }

                    if (!TryGetSession(newAddress, out session))
                    {
                        throw new KeyNotFoundException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Connection is not established for address '{0}'. Communication session not available!", address));
                    }
                }

                // The session is returned whether or not it is connected. The message about an
                // established communication does not refer to any connection check.
                return session;
            }
        }

        #region Event forwarding to logger

        /// <summary>
        /// Forwarded Logging event that occured in a targets AdsLogger implementation.
        /// </summary>
        public event EventHandler<LoggingEventArgs> TargetLoggingEvent;

        /// <summary>
        /// Raises the target logging event.
        /// </summary>
        /// <param name="args">Arguments.</param>
        protected virtual void OnTargetLoggingEvent(LoggingEventArgs args)
        {
            TargetLoggingEvent?.Invoke(this, args);
        }

        /// <summary>
        /// Forward logging messages for events.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private void loggerClient_LoggingEvent(object sender, LoggingEventArgs e)
        {
            OnTargetLoggingEvent(e);
        }

        #endregion

        #region Event forwarding to user
        /// <summary>
        /// Forwards connection state changed events of all sessions of this instance.
        /// </summary>
        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        /// <summary>
        /// Forwards connection state changed events.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private void client_ConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
        {
            // Forward event to user of AdsLogger instance
            OnConnectionStateChanged(this, e);
        }

        /// <summary>
        /// Raises the connection state changed event.  
        /// </summary>
        /// <param name="adsSessions"></param>
        /// <param name="e">Event arguments</param>
        protected virtual void OnConnectionStateChanged(AdsSessions adsSessions, ConnectionStateChangedEventArgs e)
        {
            ConnectionStateChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Forwards the ADS State Changed event of all sessions of this instance.
        /// </summary>
        public event EventHandler<AdsStateChangedEventArgs2> AdsStateChanged;

        /// <summary>
        /// Forwards the ads state changed events.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private void client_AdsStateChanged(object sender, AdsStateChangedEventArgs2 e)
        {
            TcTraceSource2 trace = UtilitiesModule.Trace;
            // e.Session may be null. The message then shows an empty specifier instead of
            // throwing.
            trace.TraceInformation($"The state of System '{e.Session?.AddressSpecifier}' has changed to state '{e.NewState}'");

            // Forward event to user of AdsLogger instance
            AdsStateChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Forwards all notification received from connected ADS target devices.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private void client_AdsNotification(object sender, AdsNotificationEventArgs e)
        {
            // We don't forward notifications to user because of the reason that we as AdsLogger session
            // handles it remotely. We don't need to care about events from AdsLogger session target.
        }

        #endregion

        #endregion

        #region sessions

        /// <summary>
        /// Adds a client connection, denoted by the 
        /// target netId and port specifier.
        /// </summary>
        /// <param name="netId">ADS network id of the target device</param>
        /// <param name="port">ADS port (of the target device) to connect to</param>
        /// <param name="owner">Owner of this target sessions</param>
        public AdsSession Add(AmsNetId netId, AmsPort port, object owner)
        {
            if (netId == null)
            {
                throw new ArgumentNullException(nameof(netId));
            }

            AdsSession session;
            AmsAddress address = AmsAddress.Empty;
            try
            {
                if (netId == AmsNetId.LocalHost)
                {
                    // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
                    address = new AmsAddress(AmsNetId.Local, port);
                }
                else
                {
                    address = new AmsAddress(netId, port);
                }

                // Adds the sessions
                session = createSession(address, _communicationTimeout, owner);
            }
            catch (Exception ex)
            {
                UtilitiesModule.TraceCommunication.TraceError($"Cannot Add session (Address: {address}, Owner: {owner})", ex);
                throw;
            }

            List<AmsAddress> addresses = [];
            addresses.Add(address);

            // Added is raised after the session is created, even when an existing session for the
            // address was reused.
            OnSessionsChanged(addresses, SessionsChangedReason.Added);

            return session;
        }

        /// <summary>
        /// Adds a client connection for the specified address.
        /// </summary>
        /// <param name="address">Target address</param>
        /// <param name="owner">The owner.</param>
        public AdsSession CreateSession(AmsAddress address, object owner)
        {
            return CreateSession(address, _communicationTimeout, owner);
        }

        /// <summary>
        /// Adds a client connection for the specified address.
        /// </summary>
        /// <param name="address">Target address</param>
        /// <param name="owner">The owner.</param>
        /// <param name="communicationTimeout">The communication timeout.</param>
        public AdsSession CreateSession(AmsAddress address, TimeSpan communicationTimeout, object owner)
        {
            AdsSession session;
            try
            {
                AmsAddress newAddress;
                if (address.NetId == AmsNetId.LocalHost)
                {
                    // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
                    newAddress = new AmsAddress(AmsNetId.Local, address.Port);
                }
                else
                {
                    newAddress = address;
                }

                // Adds the session
                session = createSession(address, communicationTimeout, owner);

                List<AmsAddress> addresses = [];
                addresses.Add(newAddress);

                OnSessionsChanged(addresses, SessionsChangedReason.Added);
            }
            catch (Exception ex)
            {
                UtilitiesModule.TraceCommunication.TraceError($"Cannot create session (Address: {address}, Owner: {owner})", ex);
                throw;
            }

            return session;
        }

        /// <summary>
        /// Creates the ADS session.
        /// </summary>
        /// <param name="address">The ADS address.</param>
        /// <param name="communicationTimeout">The communication timeout.</param>
        /// <param name="owner">The owner.</param>
        private AdsSession createSession(AmsAddress address, TimeSpan communicationTimeout, object owner)
        {
            AmsAddress newAddress;
            if (address.NetId == AmsNetId.LocalHost)
            {
                // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
                newAddress = new AmsAddress(AmsNetId.Local, address.Port);
            }
            else
            {
                newAddress = address;
            }

            // Adds the session
            return createSession(newAddress, communicationTimeout, 1024, 1024, owner);
        }

        /// <summary>
        /// Creates a client connection for each specified address.
        /// </summary>
        /// <param name="addresses">Target addresses.</param>
        /// <param name="owner">The owner.</param>
        /// <returns>List of created sessions.</returns>
        public IList<AdsSession> CreateSessions(IList<AmsAddress> addresses, object owner)
        {
            if (addresses == null)
            {
                throw new ArgumentNullException(nameof(addresses));
            }

            List<AdsSession> list = [];
            foreach (AmsAddress address in addresses)
            {
                try
                {
                    list.Add(createSession(address, _communicationTimeout, owner));
                }
                catch (Exception ex)
                {
                    UtilitiesModule.TraceCommunication.TraceError(ex);
                }
            }
            // Added is raised for the whole input list, including addresses whose creation failed
            // and was only traced. The returned list holds only the sessions that were created.
            OnSessionsChanged(addresses, SessionsChangedReason.Added);
            return list.AsReadOnly();
        }

        /// <summary>
        /// Removes a client connection for the specified target
        /// </summary>
        /// <param name="netId">ADS net id of the target</param>
        /// <param name="port">ADS port (of the target device) to connect to</param>
        /// <remarks>For external ADS client, this will neither close the remote connection nor the client itself,
        /// but only the connection dedicated by the provided netId and port.</remarks>
        public bool CloseSession(AmsNetId netId, AmsPort port)
        {
            AmsAddress address;
            if (netId == AmsNetId.LocalHost)
            {
                // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
                address = new AmsAddress(AmsNetId.Local, port);
            }
            else
            {
                address = new AmsAddress(netId, port);
            }

            bool result = tryCloseSession(address);

            // Prepare event arguments
            List<AmsAddress> addresses = [];
            addresses.Add(address);

            // Removed is raised even when nothing was removed. The return value tells whether a
            // session was actually dropped.
            OnSessionsChanged(addresses, SessionsChangedReason.Removed);

            return result;
        }

        /// <summary>
        /// Removes a client connection for the specified address.
        /// </summary>
        /// <param name="address">Target address</param>
        /// <exception cref="ArgumentNullException">Provided address is null</exception>  
        public bool CloseSession(AmsAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            AmsAddress newAddress;
            if (address.NetId == AmsNetId.LocalHost)
            {
                // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
                newAddress = new AmsAddress(AmsNetId.Local, address.Port);
            }
            else
            {
                newAddress = address;
            }

            bool result = tryCloseSession(newAddress);

            // Prepare event arguments
            List<AmsAddress> addresses = [];
            addresses.Add(newAddress);

            OnSessionsChanged(addresses, SessionsChangedReason.Removed);

            return result;
        }

        /// <summary>
        /// Tries to close a session and returns true on success and false on failure.
        /// </summary>
        /// <param name="address">The target address.</param>
        private bool tryCloseSession(AmsAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            AmsAddress newAddress;
            if (address.NetId == AmsNetId.LocalHost)
            {
                // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
                newAddress = new AmsAddress(AmsNetId.Local, address.Port);
            }
            else
            {
                newAddress = address;
            }

            bool result = false;
            // On an externally connected instance nothing is removed and false is returned.
            if (!externalConnected)
            {
                AdsSession session;
                if (_sessionDict.TryGetValue(newAddress, out session))
                {
                    // Disconnect the session before it is removed.
                    if (session.IsConnected)
                    {
                        disconnectSession(session);
                    }

                    lock (this)
                    {
                        result = _sessionDict.Remove(newAddress);
                    }
                }
            }

            return result;
        }

        /// <summary>
        ///  Removes all client connections contained in the provided address list. 
        /// </summary>
        /// <param name="addresses">List of target addresses</param>
        /// <exception cref="ArgumentNullException">Provided address list is null</exception>  
        public void CloseSessions(IList<AmsAddress> addresses)
        {
            if (addresses == null)
            {
                throw new ArgumentNullException(nameof(addresses));
            }

            foreach (AmsAddress Address in addresses)
            {
                // Individual results are ignored. Removed is raised for the whole list, including
                // addresses that were not registered.
                tryCloseSession(Address);
            }

            OnSessionsChanged(addresses, SessionsChangedReason.Removed);
        }

        #endregion

        #region Events
        /// <summary>
        /// Occurs when sessions are added or removed.
        /// </summary>
        public event EventHandler<ConnectionsChangedEventArgs> ConnectionsChanged;

        /// <summary>
        /// Stores the changed target addresses and the reason
        /// </summary>
        /// <param name="addresses">Address(es)</param>
        /// <param name="reason">Event/change reason (Added or Removed)</param>
        private void OnSessionsChanged(IList<AmsAddress> addresses, SessionsChangedReason reason)
        {
            ConnectionsChanged?.Invoke(this, new ConnectionsChangedEventArgs(addresses, reason));
        }

        #endregion

        #region IDictionary implementation

        /// <summary>
        /// Clears all sessions and disconnects them.
        /// </summary>
        public void Clear()
        {
            // Sessions are disconnected before the dictionary is emptied, so no open connection is
            // dropped from tracking.
            Disconnect(false);
            List<AmsAddress> addresses = [];
            lock (this)
            {
                _sessionDict.Clear();
            }

            // Removed is raised with an empty address list, so handlers cannot learn from it which
            // addresses were cleared.
            OnSessionsChanged(addresses, SessionsChangedReason.Removed);
        }

        /// <summary>
        /// Determines whether multiclientsystem contains a specified connection.
        /// </summary>
        /// <param name="address">Target address.</param>
        /// <exception cref="ArgumentNullException">Address paramteter was null.</exception>
        public bool Contains(AmsAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            lock (this)
            {
                if (address.NetId == AmsNetId.LocalHost)
                {
                    // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
                    return _sessionDict.ContainsKey(new AmsAddress(AmsNetId.Local, address.Port));
                }
                else
                {
                    return _sessionDict.ContainsKey(address);
                }
            }
        }

        /// <summary>
        ///  Determines whether multiclientsystem contains a specified connection.
        /// </summary>
        /// <param name="netId">AmsNetId.</param>
        /// <param name="port">The target port.</param>
        /// <exception cref="ArgumentNullException">No valid AmsNetId specified (Null).</exception>
        public bool Contains(AmsNetId netId, AmsPort port)
        {
            // NetId is not checked for null here. Contains checks only the resulting address.
            AmsAddress address = new AmsAddress(netId, port);

            // Use Contains(AmsAddress address) here as well instad of _sessions.ContainsKey.
            // Because we cannot expect that the address instance is of same type as the key instance
            // inside the session dictionary.
            return Contains(address);
        }

        /// <summary>
        /// Copies the key collection to the specified array, beginning at the specified index.
        /// </summary>
        /// <param name="array">System.Array that is the destination of the copied addresses.</param>
        /// <param name="arrayIndex">The zero-based relative index in array at which copying begins.</param>
        public void CopyTo(AmsAddress[] array, int arrayIndex)
        {
            lock (this)
            {
                _sessionDict.Keys.CopyTo(array, arrayIndex);
            }
        }

        /// <summary>
        /// Gets the number of elements contained in the multiclientsystem.
        /// </summary>
        public int Count
        {
            get
            {
                return _sessionDict.Count;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is read only.
        /// </summary>
        /// <value><c>true</c> if this instance is read only; otherwise, <c>false</c>.</value>
        public bool IsReadOnly
        {
            get
            {
                // Reports read-only only for external connections. The Add and Close methods do
                // not consult this flag.
                return externalConnected;
            }
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An enumerator that iterates through the collection.</returns>
        public IEnumerator<AdsSession> GetEnumerator()
        {
            // Enumerates a copy of the sessions, so adding or closing sessions during a foreach
            // does not break the loop.
            return new List<AdsSession>(_sessionDict.Values).AsReadOnly().GetEnumerator();
        }

        /// <summary>
        /// Gets the enumerator, invoking a non-generic strongly typed GetEnumerator method
        /// </summary>
        /// <returns>An enumerator that iterates through the collection.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            ReadOnlyCollection<AdsSession> result;
            lock (this)
            {
                // Same snapshot as the generic enumerator, but taken under the lock.
                result = new ReadOnlyCollection<AdsSession>(new List<AdsSession>(_sessionDict.Values));
            }

            return result.GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Gets the communication statistics of the registered connection for the specified address.
        /// </summary>
        /// <param name="address">The target address.</param>
        /// <returns>The communication statistics.</returns>
        /// <exception cref="ArgumentNullException">When target address is empty.</exception>
        /// <exception cref="ArgumentException">When connection not contained exception.</exception>
        /// <exception cref="TargetNotConnectedException">When connection not connected.</exception>  
        private AdsCommunicationStatistics GetCommInfo(AmsAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            if (!Contains(address))
            {
                throw new ArgumentException("Address is not contained!", nameof(address));
            }

            // This checks the instance-wide flag from Connect, not whether this particular session
            // is open.
            if (!IsConnected())
            {
                throw new TargetNotConnectedException(address);
            }

            lock (this)
            {
                AmsAddress newAddress;
                // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
                if (address.NetId == AmsNetId.LocalHost)
                {
                    newAddress = new AmsAddress(AmsNetId.Local, address.Port);
                }
                else
                {
                    newAddress = address;
                }

                // The lookup has no fallback. Between the Contains check and this line another
                // thread may close the session, and the indexer then throws KeyNotFoundException.
                return this._sessionDict[newAddress].Statistics;
            }
        }

        /// <summary>
        ///  Gets the current state info of the device.
        /// </summary>
        /// <param name="address">The target device address.</param>
        /// <returns>State Info.</returns>
        /// <exception cref="ArgumentNullException">When target address is empty.</exception>
        /// <exception cref="ArgumentException">When connection not contained exception.</exception>
        /// <exception cref="TargetNotConnectedException">When connection not connected.</exception>  
        public StateInfo GetCurrentState(AmsAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            if (!Contains(address))
            {
                throw new ArgumentException("Address is not contained!", nameof(address));
            }

            if (!IsConnected())
            {
                throw new TargetNotConnectedException(address);
            }

            lock (this)
            {
                AmsAddress newAddress;
                // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
                if (address.NetId == AmsNetId.LocalHost)
                {
                    newAddress = new AmsAddress(AmsNetId.Local, address.Port);
                }
                else
                {
                    newAddress = address;
                }

                // Needs a session whose connection and state observer are both present. Otherwise
                // the chain throws.
                return this._sessionDict[newAddress].Connection.AdsStateObserver.StateInfo;
            }
        }

        /// <summary>
        /// Gets Ads connections based on the specified NetId of the ams port.
        /// </summary>
        /// <param name="netId">Target NetId to find connections.</param>
        public ReadOnlyCollection<AdsSession> GetConnections(AmsNetId netId)
        {
            lock (this)
            {
                // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
                AmsNetId newAmsNetId;
                if (netId == AmsNetId.LocalHost)
                {
                    newAmsNetId = AmsNetId.Local;
                }
                else
                {
                    newAmsNetId = netId;
                }

                List<AdsSession> list = new List<AdsSession>(from session in this._sessionDict.Values
                                                             where session.NetId == newAmsNetId
                                                             select session);

                return list.AsReadOnly();
            }
        }

        /// <summary>
        ///   Checks whether the client instance has created the specified session <paramref name="address" />.
        /// </summary>
        /// <param name="address">The target address.</param>
        /// <param name="check">The client intance that is the owner of the session.</param>
        /// <exception cref="System.ArgumentNullException">session</exception>
        public bool IsOwnedBy(AmsAddress address, object check)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            bool result = false;

            // Replace local host with local AmsNetId. The local host can be reached byt the local AmsNetId as well
            AmsAddress newAddress;
            if (address.NetId == AmsNetId.LocalHost)
            {
                newAddress = new AmsAddress(AmsNetId.Local, address.Port);
            }
            else
            {
                newAddress = address;
            }

            lock (this)
            {
                object owner;
                // This is a linear search over the sessions, comparing each session's Address with
                // the mapped address.
                AdsSession session = this._sessionDict.Values.FirstOrDefault(item => item.Address == newAddress);
                if (session != null)
                {
                    owner = session.Owner;
                    // The == operator on object compares references, so only the exact owner
                    // instance matches, not an equal copy. A null check only matches sessions
                    // whose owner is null.
                    result = check == owner;
                }
            }

            return result;
        }

        /// <summary>
        ///  Removes all sessions that are owned by the specified owner.
        /// </summary>
        /// <param name="owner">The owner.</param>
        public IEnumerable<AmsAddress> RemoveOwned(object owner)
        {
            IList<AdsSession> owned = OwnedSessions(owner);
            if (owned.Count > 0)
            {
                List<AmsAddress> addresses = new List<AmsAddress>(from item in owned
                                                                  select item.Address);

                // The addresses come from the sessions themselves, so they are already the mapped
                // keys.
                CloseSessions(addresses);
                return addresses;
            }
            else
            {
                // When nothing is owned, an empty array is returned and no ConnectionsChanged
                // event is raised.
                return new AmsAddress[] { };
            }
        }

        /// <summary>
        /// Closes the session if owned by the instance..
        /// </summary>
        /// <param name="address">The target address.</param>
        /// <param name="owner">The owner.</param>
        public bool RemoveIfOwned(AmsAddress address, object owner)
        {
            if (IsOwnedBy(address, owner))
            {
                // This is called outside the ownership check's lock. The session may change owner
                // or disappear in between. It always returns true once the check has passed.
                CloseSession(address);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the owned sessions.
        /// </summary>
        /// <param name="owner">The owner.</param>
        public ReadOnlyCollection<AdsSession> OwnedSessions(object owner)
        {

            List<AdsSession> list;

            lock (this)
            {

                list = new List<AdsSession>(from session in this._sessionDict.Values
                                            where session.Owner == owner
                                            select session);

            }

            return list.AsReadOnly();
        }

        #region Real-time trial
        /// <summary>
        /// The default number of communication retries.
        /// </summary>
        internal static int DefaultCommunicationRetries { get; } = 3;

        /// <summary>
        /// Gets or sets the number of communication retries.
        /// </summary>
        public int CommunicationRetries
        {
            get
            {
                return _communicationRetries;
            }
            set
            {
                _communicationRetries = value;
            }
        }

        /// <summary>
        /// The default retry timeout is 1 ms. Because this is an expression-bodied property, a new
        /// TimeSpan is returned on each read.
        /// </summary>
        internal static TimeSpan DefaultCommunicationRetryTimeout => TimeSpan.FromMilliseconds(1.0);

        /// <summary>
        /// Gets or sets the communication retry timeout.
        /// </summary>
        public TimeSpan CommunicationRetryTimeout
        {
            get
            {
                return _communicationRetryTimeout;
            }
            set
            {
                _communicationRetryTimeout = value;
            }
        }
        #endregion
    }
}
