namespace TwinCAT.Utilities.Ads
{
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using TwinCAT.Ads;

    /// <summary>
    /// AdsLoggerSession provides an ADS session especially designed to process log session
    /// </summary>
    public class AdsLoggerSession : AdsSession
    {
        /// <summary>
        /// Index group of the logger notification
        /// </summary>
        private const uint NotificationTarget = 1u;

        /// <summary>
        /// Index offset of the logger notification
        /// </summary>
        private const uint Broadcast = 0xFFFFu;

        /// <summary>
        /// The logger notification handle
        /// </summary>
        private uint _loggerNotificationHandle;

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsLoggerSession" /> class.
        /// </summary>
        /// <param name="netId">Ams network id</param>
        /// <param name="timeout">Session timeout</param>
        public AdsLoggerSession(AmsNetId netId, SessionSettings timeout, IConfiguration configuration, ILoggerFactory logger, object owner) : base(new AmsAddress(netId, AmsPort.Logger), timeout, owner)
        {
        }

        /// <summary>
        /// Occurs when a new log event notification has been received
        /// </summary>
        public event EventHandler<LoggingEventArgs> LoggingEvent;

        /// <summary>
        /// Raises the <see cref="E:LoggingEvent"/> event.
        /// </summary>
        /// <param name="notification">The notification.</param>
        protected virtual void OnLoggingEvent(AdsLogNotification notification)
        {
            if (this.LoggingEvent != null)
            {
                var args = new LoggingEventArgs(this, notification);
                LoggingEvent(this, args);
            }
        }

        /// <summary>
        /// Runs on each logger notification; the lock makes log events for this session be raised
        /// one after another.
        /// </summary>
        private void onLoggerNotification(object sender, AdsNotificationEventArgs e)
        {
            // Locks
            lock (this)
            {
                var marshaler = new AdsLogNotificationMarshaler();

                // Unmarshals
                marshaler.Unmarshal(e.Data.Span, out var logInfos);
                this.OnLoggingEvent(logInfos);
            }
        }

        /// <summary>
        /// Tries to connnect
        /// </summary>
        /// <param name="reconnect">true if we try to reconnect, false otherwise</param>
        /// <returns>An ADS connection.</returns>
        protected override IConnection OnConnect(bool reconnect)
        {
            IConnection connection = null;
            // Subscribes only on a fresh connect, so a repeated call does not add a second handler
            // or notification.
            if (this.IsConnected == false)
            {
                connection = base.OnConnect(reconnect);

                // Install event
                this.Connection.AdsNotification += onLoggerNotification;

                // Subscribes to get values within a 512 bytes buffer
                this._loggerNotificationHandle = this.Connection.AddDeviceNotification(NotificationTarget, Broadcast, 512, new NotificationSettings(AdsTransMode.Cyclic, 0, 0), null);
            }
            return connection;
        }

        protected override async Task<IConnection> OnConnectAndWaitAsync(bool reconnect, CancellationToken cancel)
        {
            IConnection connection = null;
            if (this.IsConnected == false)
            {
                connection = await base.OnConnectAndWaitAsync(reconnect, cancel).ConfigureAwait(false);

                // Install event
                this.Connection.AdsNotification += onLoggerNotification;

                // Subscribes to get values within a 1024 bytes buffer
                var response = await this.Connection.AddDeviceNotificationAsync(NotificationTarget, Broadcast, 1024, new NotificationSettings(AdsTransMode.Cyclic, 0, 0), null, cancel).ConfigureAwait(false);
                // A failed subscription throws after the handler is already attached; it stays
                // attached until OnDisconnect.
                response.ThrowOnError();

                this._loggerNotificationHandle = response.Handle;
            }
            return connection;
        }

        /// <summary>
        /// Disconnects
        /// </summary>
        protected override bool OnDisconnect()
        {
            if (this.IsConnected == true)
            {
                var connection = this.Connection;

                // Removes notification
                if (this._loggerNotificationHandle != 0)
                {
                    connection.DeleteDeviceNotification(this._loggerNotificationHandle);
                }
                this._loggerNotificationHandle = 0;

                // The handler is detached before the base disconnect so that no notification
                // reaches a closing session.
                connection.AdsNotification -= onLoggerNotification;

            }

            return base.OnDisconnect();
        }
    }


    /// <summary>
    /// Event arguments
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class ConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// The session
        /// </summary>
        private AdsSession _session;

        /// <summary>
        /// Gets the session.
        /// </summary>
        /// <value>The session.</value>
        public AdsSession Session
        {
            get
            {
                return this._session;
            }
        }

        /// <summary>
        /// Gets the connection.
        /// </summary>
        public AdsConnection Connection
        {
            get
            {
                return this.Session.Connection;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionEventArgs"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        internal ConnectionEventArgs(AdsSession session)
        {
            this._session = session;
        }
    }

    /// <summary>
    /// Manages logtransmission event
    /// </summary>
    /// <seealso cref="TwinCAT.Utilities.Ads.ConnectionEventArgs" />
    public class LoggingEventArgs : ConnectionEventArgs
    {
        /// <summary>
        /// The log object
        /// </summary>
        private AdsLogNotification _notification;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingEventArgs"/> class.
        /// </summary>
        /// <param name="session">The ads session</param>
        /// <param name="notification">The log notification</param>
        internal LoggingEventArgs(AdsSession session, AdsLogNotification notification) : base(session)
        {
            this._notification = notification;
        }

        /// <summary>
        /// Gets the log notification.
        /// </summary>
        /// <value>The log notification.</value>
        public AdsLogNotification LogNotification
        {
            get
            {
                return this._notification;
            }
        }

        /// <summary>
        /// Gets the log timestamp
        /// </summary>
        public DateTimeOffset TimeStamp
        {
            get
            {
                return this._notification.TimeStamp;
            }
        }

        /// <summary>
        /// Gets the device name
        /// </summary>
        public string DeviceName
        {
            get
            {
                return this._notification.DeviceName;
            }
        }

        /// <summary>
        /// Gets the ams server port
        /// </summary>
        public int ServerPort
        {
            get
            {
                return this._notification.ServerPort;
            }
        }

        /// <summary>
        /// Gets the log message.
        /// </summary>
        /// <value>
        /// The log message.
        /// </value>
        public string LogMessage
        {
            get
            {
                return this._notification.Message;
            }
        }

        /// <summary>
        /// Gets the Message type
        /// </summary>
        public LogMessageTypeFlags MessageType
        {
            get
            {
                return this._notification.MessageFlags;
            }
        }
    }
}
