namespace TwinCAT.IoT
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using TwinCAT.IoT.Definition;

    /// <summary>
    /// The module collection and thus data exchange from a 
    /// hardware ports (e.g. COM1), memory areas (e.g. shared memory), 
    /// Remote areas (e.g. TCP) with several proprietary protocols of the 
    /// relevant hardware manufacturer or the general simplified communication protocol.
    /// </summary>
    public abstract class TcIoTCommunication : ITcIoTCommunication2, System.IDisposable
    {

        /// <summary>
        /// Backing delegate for the explicit interface event. It is raised together with
        /// NotificationReceived.
        /// </summary>
        private IoTNotificationHandler data_Receive;
        private IoTTraceHandler communication_Trace_Receive;

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public string Identifier { get; set; }

        /// <summary>
        /// Triggered, when communication object is disposed.
        /// </summary>
        public event EventHandler Disposed;
        /// <summary>
        /// Triggered, when conncection with IoT Device is closed.
        /// </summary>
        public event EventHandler ConnectionClosed;
        /// <summary>
        /// Triggered, when conncection with IoT Device is established.
        /// </summary>
        public event EventHandler ConnectionEstablished;
        /// <summary>
        /// Triggered, when data arrives from IoT Device.
        /// </summary>
        public event EventHandler<TcIoTNotificationEventArgs> NotificationReceived;
        /// <summary>
        /// Triggered, when Trace Information are availble.
        /// </summary>
        public event EventHandler<TcIoTTraceEventArgs> Trace;



        /// <summary>Create New iTCIoTCommunicaiton object of the same type
        /// </summary>
        /// 
        public virtual TcIoTCommunication CreateInstance()
        {
            // An empty string is passed as the identifier.
            return CreateInstance("");
        }

        /// <summary>Create New iTCIoTCommunicaiton object of the same type with will topic
        /// </summary>
        public virtual TcIoTCommunication CreateInstance(string willTopic, string willMsg)
        {
            // An empty identifier is passed along with the will topic and message.
            return CreateInstance(willTopic, willMsg, "");
        }
        ITcIoTCommunication ITcIoTCommunication.CreateInstance()
        {
            return CreateInstance();
        }
        ITcIoTCommunication ITcIoTCommunication.CreateInstance(string willTopic, string willMsg)
        {
            return CreateInstance(willTopic, willMsg);
        }
        ITcIoTCommunication2 ITcIoTCommunication2.CreateInstance(string identifier)
        {
            return CreateInstance(identifier);
        }
        ITcIoTCommunication2 ITcIoTCommunication2.CreateInstance(string willTopic, string willMsg, string identifier)
        {
            return CreateInstance(willTopic, willMsg, identifier);
        }

        /// <summary>Create New iTCIoTCommunicaiton object of the same type
        /// </summary>
        /// <param name="identifier">Identifier.</param>
        /// 
        public abstract TcIoTCommunication CreateInstance(string identifier);

        /// <summary>Create New iTCIoTCommunicaiton object of the same type
        /// </summary>
        /// <param name="willTopic">The last will topis.</param>
        /// <param name="willMsg">The info what they sent to the last definied will Topic.</param>
        /// <param name="identifier"> Identifier.</param>
        /// 
        /// 
        public abstract TcIoTCommunication CreateInstance(string willTopic, string willMsg, string identifier);

        /// <summary>Connecting with the IoT Device
        /// </summary>
        public virtual int Connect()
        {
            return this.Connect(false);
        }

        /// <summary>Connecting with the IoT Device
        /// </summary>
        /// <param name="withSubConnections">Connection with all sub connections</param>
        /// 
        public virtual int Connect(bool withSubConnections)
        {
            // The sync wrappers run the async call on the thread pool and block. This keeps
            // continuations off the caller's synchronization context, and GetResult rethrows the
            // original exception instead of an AggregateException.
            return Task.Run(async () =>
            {
                return await this.ConnectAsync(withSubConnections).ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }

        /// <summary>Disconnect from the IoT Device
        /// </summary>
        /// 
        public virtual void Disconnect()
        {
            Task.Run(async () =>
            {
                await DisconnectAsync().ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }

        /// <summary>Reconnet when Communication is active.
        /// </summary>
        /// This will close all ports and optn it new
        public virtual int ReConnect()
        {
            return this.ReConnect(false);
        }

        /// <summary>Reconnet when Communication is active.
        /// </summary>
        /// This will close all ports and optn it new
        /// 
        public virtual int ReConnect(bool withSubConnections)
        {
            return Task.Run(async () =>
            {
                return await this.ReConnectAsync(withSubConnections).ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }

        /// <summary>Send topic and the according message to IoT Device
        /// </summary>
        /// 
        public virtual int SendData(string topic, byte[] data)
        {
            return SendData(topic, data, false);
        }

        /// <summary>Send topic and the according message to IoT Device
        /// </summary>
        /// <remarks> Send with the retain flag, when device is a broker. 
        /// </remarks>
        public virtual int SendData(string topic, byte[] data, bool retain)
        {
            return Task.Run(async () =>
            {
                return await SendDataAsync(topic, data, retain).ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }


        /// <summary>Adds a topic to subscribe to
        /// </summary>
        /// 
        public virtual int AddNotification(string topic) => AddNotification(new string[] { topic });


        /// <summary>Adds a topic to subscribe to
        /// </summary>
        /// 
        public virtual int AddNotification(string[] topics)
        {
            return Task.Run(async () =>
            {
                return await AddNotificationAsync(topics).ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }


        /// <summary>Delte the subsription
        /// </summary>
        /// 
        public virtual void DeleteNotification(string topic) => DeleteNotification(new string[] { topic });

        /// <summary>Delte the subsription
        /// </summary>
        /// 
        public virtual void DeleteNotification(string[] topics)
        {
            Task.Run(async () =>
            {
                await DeleteNotificationAsync(topics).ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }

        /// <summary>Connecting with the IoT Device
        /// </summary>
        public virtual async Task<int> ConnectAsync()
        {
            return await ConnectAsync(false, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>Connecting with the IoT Device
        /// </summary>
        /// <param name="ct">Cancellation token.</param>
        /// 
        public virtual async Task<int> ConnectAsync(CancellationToken ct)
        {
            return await ConnectAsync(false, ct).ConfigureAwait(false);
        }

        /// <summary>Connecting with the IoT Device
        /// </summary>
        public virtual async Task<int> ConnectAsync(bool withSubConnections)
        {
            return await ConnectAsync(withSubConnections, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>Disconnect from the IoT Device
        /// </summary>
        public virtual async Task DisconnectAsync()
        {
            // Routes through the protected overload with IsReconnecting false.
            await DisconnectAsync(false).ConfigureAwait(false);
        }

        /// <summary>Disconnect from the IoT Device
        /// </summary>
        public virtual async Task DisconnectAsync(CancellationToken ct)
        {
            await DisconnectAsync(false, ct).ConfigureAwait(false);
        }

        /// <summary>Disconnect from the IoT Device
        /// </summary>
        /// <param name="IsReconnecting"> The communication objekt is reconnecting</param>
        protected virtual async Task DisconnectAsync(bool IsReconnecting)
        {
            await DisconnectAsync(IsReconnecting, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>Reconnet when Communication is active.
        /// </summary>
        /// This will close all ports and optn it new
        public virtual async Task<int> ReConnectAsync()
        {
            // Defaults to onlyDisconnectedConnections false, which passes no cancellation token.
            return await ReConnectAsync(false, false, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>Reconnet when Communication is active.
        /// </summary>
        /// This will close all ports and optn it new
        public virtual async Task<int> ReConnectAsync(CancellationToken ct)
        {
            return await ReConnectAsync(false, false, ct).ConfigureAwait(false);
        }

        /// <summary>Reconnet when Communication is active.
        /// </summary>
        /// This will close all ports and optn it new
        public virtual async Task<int> ReConnectAsync(bool withSubConnections)
        {
            return await ReConnectAsync(withSubConnections, false, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>Reconnet when Communication is active.
        /// </summary>
        /// This will close all ports and optn it new
        public virtual async Task<int> ReConnectAsync(bool withSubConnections, CancellationToken ct)
        {
            return await ReConnectAsync(withSubConnections, false, ct).ConfigureAwait(false);
        }
        /// <summary>Send topic and the according message to IoT Device
        /// </summary>
        public virtual async Task<int> SendDataAsync(string topic, byte[] data)
        {
            return await SendDataAsync(topic, data, false, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>Send topic and the according message to IoT Device
        /// </summary>
        /// 
        public virtual async Task<int> SendDataAsync(string topic, byte[] data, CancellationToken ct)
        {
            return await SendDataAsync(topic, data, false, ct).ConfigureAwait(false);
        }

        /// <summary>Send topic and the according message to IoT Device
        /// </summary>
        /// <remarks> Send with the retain flag, when device is a broker. 
        /// </remarks>
        /// 
        public virtual async Task<int> SendDataAsync(string topic, byte[] data, bool retain)
        {
            return await SendDataAsync(topic, data, retain, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>Adds a topic to subscribe to
        /// </summary>
        /// 
        public virtual async Task<int> AddNotificationAsync(string topic) => await AddNotificationAsync(new string[] { topic }, CancellationToken.None).ConfigureAwait(false);

        /// <summary>Adds a topic to subscribe to
        /// </summary>
        /// 
        public virtual async Task<int> AddNotificationAsync(string topic, CancellationToken ct) => await AddNotificationAsync(new string[] { topic }, ct).ConfigureAwait(false);

        /// <summary>Adds a topic to subscribe to
        /// </summary>
        /// 
        public virtual async Task<int> AddNotificationAsync(string[] topics) => await AddNotificationAsync(topics, CancellationToken.None).ConfigureAwait(false);

        /// <summary>Delte the subsription
        /// </summary>
        /// 
        public virtual async Task DeleteNotificationAsync(string topic) => await DeleteNotificationAsync(new string[] { topic }, CancellationToken.None).ConfigureAwait(false);

        /// <summary>Delte the subsription
        /// </summary>
        /// 
        public virtual async Task DeleteNotificationAsync(string topic, CancellationToken ct) => await DeleteNotificationAsync(new string[] { topic }, ct).ConfigureAwait(false);

        /// <summary>Delte the subsription
        /// </summary>
        /// 
        public virtual async Task DeleteNotificationAsync(string[] topics) => await DeleteNotificationAsync(topics, CancellationToken.None).ConfigureAwait(false);


        /// <summary>Connecting with the IoT Device
        /// </summary>
        /// <param name="withSubConnections">Connection with all sub connections</param>
        /// 
        public abstract Task<int> ConnectAsync(bool withSubConnections, CancellationToken ct);


        /// <summary>Disconnect from the IoT Device
        /// </summary>
        /// <param name="IsReconnecting"> The communication objekt is reconnecting</param>
        protected abstract Task DisconnectAsync(bool IsReconnecting, CancellationToken ct);


        /// <summary>Reconnet when Communication is active.
        /// </summary>
        /// This will close all ports and optn it new
        /// 
        public abstract Task<int> ReConnectAsync(bool withSubConnections, Boolean onlyDisconnectedConnections, CancellationToken ct);


        /// <summary>Send topic and the according message to IoT Device
        /// </summary>
        public abstract Task<int> SendDataAsync(string topic, byte[] data, bool retain, CancellationToken ct);

        /// <summary>Adds a topic to subscribe to
        /// </summary>
        /// 
        public abstract Task<int> AddNotificationAsync(string[] topics, CancellationToken ct);


        /// <summary>Delte the subsription
        /// </summary>
        /// 
        public abstract Task DeleteNotificationAsync(string[] topics, CancellationToken ct);

        /// <summary>One or all Connections are connected
        /// </summary>
        /// 
        public bool AllConnectionConnected
        {
            // Recursive over ComList. If this object is not Connected the result is false whatever
            // the children report. With no children it equals Connected.
            get
            {
                if (Connected)
                {
                    return ComList.Values.All((a) => a.AllConnectionConnected);
                }
                return false;
            }
        }

        public abstract TcIoTCommunicationType Type { get; }
        /// <summary>
        /// The interface exposes the enum as its int value.
        /// </summary>
        int ITcIoTCommunication.Type => (int)Type;
        /// <summary> Gets/Sets the server related information.
        /// </summary>
        /// 
        public abstract String TypeName { get; }


        /// <summary>
        /// Only subclasses can set this.
        /// </summary>
        public Guid Key { get; protected set; }


        /// <summary> Gets/Sets if device is recieving and transmitting data. Can be used to
        ///      serialize the transmittion of several TcIoTCommunication objects
        /// </summary>
        /// 
        public abstract Boolean Connected { get; }


        /// <summary>Calls the NotificationReceived EventHandler
        /// </summary>
        protected virtual void OnNotificationReceived(TcIoTNotificationEventArgs e)
        {
            // Both subscription paths get each notification: the public event first, then the
            // interface delegate.
            NotificationReceived?.Invoke(this, e);
            data_Receive?.Invoke(this, e);
        }

        /// <summary>Calls the Trace EventHandler with given parameters.
        /// </summary>
        protected virtual void OnTrace(TcIoTTraceEventArgs.Severity severity, string msg)
        {
            // Uses local time, not UTC.
            OnTrace(severity, msg, DateTime.Now);
        }


        protected virtual void OnTrace(TcIoTTraceEventArgs.Severity severity, string msg, DateTime dt)
        {
            // Prefixes the identifier. Example: Identifier "plc1" and msg "timeout" give "(plc1)
            // timeout". A null Identifier gives "() timeout".
            OnTrace(new TcIoTTraceEventArgs(severity, "(" + this.Identifier + ") " + msg, dt));
        }

        /// <summary>Calls the Trace EventHandler with given parameters. 
        /// </summary>
        protected virtual void OnTrace(TcIoTTraceEventArgs e)
        {
            // Same order as notifications: the public event first, then the interface delegate.
            this.Trace?.Invoke(this, e);
            communication_Trace_Receive?.Invoke(this, e);

        }

        /// <summary>Calls the ConnectionEstablished EventHandler with given parameters.
        /// </summary>
        protected virtual void OnConnectionEstablished(EventArgs e)
        {
            ConnectionEstablished?.Invoke(this, e);
        }

        /// <summary>Calls the ConnectionClosed EventHandler with given parameters.
        /// </summary>
        protected virtual void OnConnectionClosed(EventArgs e)
        {
            ConnectionClosed?.Invoke(this, e);
        }


        /// <summary>Calls the Disposed EventHandler with given parameters.
        /// </summary>
        protected virtual void OnDisposed()
        {
            Disposed?.Invoke(this, EventArgs.Empty);
        }



        /// <summary>
        ///  Destroy all childs
        /// </summary>
        protected ConcurrentDictionary<System.Guid, TcIoTCommunication> ComList = new ConcurrentDictionary<System.Guid, TcIoTCommunication>();

        /// <summary>
        /// Makes a repeated Dispose a no-op, so Disposed is raised once.
        /// </summary>
        private bool disposedValue = false; // Dient zur Erkennung redundanter Aufrufe.
        event IoTNotificationHandler ITcIoTCommunication.Data_Receive
        {
            add
            {
                data_Receive += value;
            }
            remove
            {
                data_Receive -= value;
            }
        }

        event IoTTraceHandler ITcIoTCommunication.Communication_Trace_Receive
        {
            add
            {
                communication_Trace_Receive += value;
            }
            remove
            {
                communication_Trace_Receive -= value;
            }
        }

        // Dieser Code wird hinzugefügt, um das Dispose-Muster richtig zu implementieren.
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (ComList != null)
                    {
                        // Each pass takes a snapshot with ToArray, so the dictionary can change
                        // while children dispose. The loop repeats until nothing is left.
                        while (ComList.Count > 0)
                        {
                            foreach (TcIoTCommunication item in ComList.Values.ToArray())
                            {
                                item?.Dispose();
                            }
                            ComList.Clear();
                        }

                    }


                    // Children are disposed before this object disconnects, and Disconnect runs
                    // only while Connected.
                    if (Connected)
                    {
                        this.Disconnect();
                    }
                }

                // Set before OnDisposed, so a handler that calls Dispose again returns at once.
                disposedValue = true;
                // Raised even when disposing is false.
                OnDisposed();
            }

        }


        // Dieser Code wird hinzugefügt, um das Dispose-Muster richtig zu implementieren.
        public void Dispose()
        {
            // Ändern Sie diesen Code nicht. Fügen Sie oben in Dispose(bool disposing) Bereinigungscode ein.
            Dispose(true);
        }
    }
}
