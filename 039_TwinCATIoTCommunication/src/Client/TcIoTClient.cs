/*
 * Wraps a communication object for one main topic. Init makes or attaches the connection and hooks
 * its data and trace events, and Connect opens it and, on success, runs the AddNotifications hook.
 * The notification and send overloads fill in MainTopic, retain false or no cancellation, and each
 * ends in one call on Communication. Incoming data goes from Communication_Data_Receive to
 * OnBytesReceived and Bytes_Receive, then to Data_Receive, so subclasses parse it before outside
 * handlers see it. The attached field, fixed when the connection is made, decides whether
 * releasing the connection also disposes it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication.Client
{
    /// <summary>
    /// A client on a main topic. <see cref="Init"/> gives it its own connection, made by the
    /// communication it is handed (with the last will, if one is set; with
    /// <see cref="IotClientFlags.AttachCommunication"/> the handed one itself), connects it when
    /// <see cref="IotClientFlags.Connect"/> is set and adds the client's notifications; received
    /// data goes to <see cref="OnBytesReceived"/> and <see cref="Data_Receive"/>. Methods return 0
    /// on success; 1 before <see cref="Init"/>.
    /// </summary>
    public class TcIoTClient : ITcIoTAsyncClient, IDisposable
    {
        /// <summary>
        /// The MainTopic setter keeps this non-null, so CreateTopic and ToString never get null
        /// from it.
        /// </summary>
        private string _MainTopic = string.Empty;
        private bool disposedValue;
        /// <summary>
        /// Records whether Communication is the handed object itself; such a connection is unhooked
        /// but not disposed on release. It is captured at creation, so later changes to Flags do
        /// not change that decision.
        /// </summary>
        private bool attached;

        public TcIoTClient()
        {
            // DefaultFlags is virtual and is read here in the base constructor, so an override
            // runs before the subclass constructor body and cannot rely on fields that body sets.
            Flags = DefaultFlags;
            Timeout = TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// Joins the items with '/'; empty items are left out and '/' at their ends is trimmed,
        /// e.g. ("Main/", "", "/Bin/Tx/Data") gives "Main/Bin/Tx/Data".
        /// </summary>
        public static string CreateTopic(params string[] topicItems)
        {
            // Null and empty items are dropped first. Trimming can then leave an empty item, as
            // "/" does, and the second filter drops it. Inner slashes stay, so ("Main", "#") gives
            // "Main/#", and an empty MainTopic with "#" gives just "#".
            return string.Join("/", topicItems.Where(t => !string.IsNullOrEmpty(t)).Select(t => t.Trim('/')).Where(t => t.Length > 0));
        }

        public event IoTNotificationHandler Data_Receive;

        /// <summary>
        /// Raised by <see cref="OnBytesReceived"/> for data on any notification of the client
        /// </summary>
        public event EventHandler<TcIoTBytesEventArgs> Bytes_Receive;
        public event IoTTraceHandler Communication_Trace_Receive;

        /// <summary>
        /// Flags a new client starts with
        /// </summary>
        public virtual IotClientFlags DefaultFlags => IotClientFlags.Connect;

        public IotClientFlags Flags { get; set; }

        /// <summary>
        /// The untyped interface view of Flags; the casts keep the bit values unchanged.
        /// </summary>
        uint ITcIoTClient.Flags
        {
            get => (uint)Flags;
            set => Flags = (IotClientFlags)value;
        }

        public virtual string MainTopic
        {
            get => _MainTopic;
            set => _MainTopic = value ?? string.Empty;
        }

        /// <summary>
        /// How long getters wait for data that has not arrived yet
        /// </summary>
        public TimeSpan Timeout { get; set; }

        public string LastWillTopic { get; set; }

        public string LastWillMessage { get; set; }

        /// <summary>
        /// The client's own connection; null before <see cref="Init"/>.
        /// </summary>
        public ITcIoTCommunication2 Communication { get; private set; }

        public ITcIoTCommunication2 Communication2 => Communication;

        /// <summary>
        /// False before Init and after Dispose, because Communication is null then.
        /// </summary>
        public bool Connected => Communication?.Connected ?? false;

        #region Init
        public void Init(ITcIoTCommunication2 communication, string identifier = "")
        {
            _Init(communication, identifier);
        }

        /// <exception cref="ArgumentException">The communication makes no connections of its own.</exception>
        public void Init(ITcIoTCommunication communication)
        {
            // A null argument also fails this cast, so it ends in this ArgumentException rather
            // than in an ArgumentNullException.
            _Init(communication as ITcIoTCommunication2
                ?? throw new ArgumentException("The communication must be an ITcIoTCommunication2.", nameof(communication)));
        }

        public Task InitAsync(ITcIoTCommunication2 communication, string identifier, CancellationToken ct)
        {
            return _InitAsync(communication, identifier, ct);
        }

        /// <summary>
        /// Without the Connect flag, the connection is made but not opened, and notifications are
        /// added only when the caller later runs Connect or ConnectAsync.
        /// </summary>
        protected virtual void _Init(ITcIoTCommunication2 communication, string identifier = "")
        {
            CreateCommunication(communication, identifier);
            if (Flags.HasFlag(IotClientFlags.Connect))
            {
                Connect();
            }
        }

        /// <summary>
        /// Takes the same steps as _Init but awaits the connect; the token goes only to the
        /// connect.
        /// </summary>
        protected virtual async Task _InitAsync(ITcIoTCommunication2 communication, string identifier, CancellationToken ct = default)
        {
            CreateCommunication(communication, identifier);
            if (Flags.HasFlag(IotClientFlags.Connect))
            {
                await ConnectAsync(ct).ConfigureAwait(false);
            }
        }

        private void CreateCommunication(ITcIoTCommunication2 communication, string identifier)
        {
            if (communication == null)
            {
                throw new ArgumentNullException(nameof(communication));
            }
            // Releasing first unhooks the connection from an earlier Init, and disposes it if the
            // client owns it, so a second Init leaves no handlers on the old one.
            ReleaseCommunication();
            attached = Flags.HasFlag(IotClientFlags.AttachCommunication);
            // When attached, the handed object is used as is. Otherwise it only serves to make a
            // new instance, with a last will when LastWillTopic is non-empty; a null message or
            // identifier becomes empty.
            Communication = attached ? communication
                : string.IsNullOrEmpty(LastWillTopic)
                ? communication.CreateInstance(identifier ?? string.Empty)
                : communication.CreateInstance(LastWillTopic, LastWillMessage ?? string.Empty, identifier ?? string.Empty);
            // The handlers are hooked on whatever object Communication now holds, so
            // ReleaseCommunication can unhook the same pair later.
            Communication.Data_Receive += Communication_Data_Receive;
            Communication.Communication_Trace_Receive += Communication_Trace;
        }

        private void ReleaseCommunication()
        {
            if (Communication != null)
            {
                Communication.Data_Receive -= Communication_Data_Receive;
                Communication.Communication_Trace_Receive -= Communication_Trace;
                // An attached connection belongs to the caller, so it is not disposed here.
                if (!attached)
                    Communication.Dispose();
                Communication = null;
            }
        }

        /// <summary>
        /// Adds the notifications of the client; runs after each successful connect.
        /// </summary>
        protected virtual void AddNotifications()
        {
        }

        /// <summary>
        /// By default this runs the synchronous hook, which through virtual dispatch is the
        /// subclass override, and then completes at once.
        /// </summary>
        protected virtual Task AddNotificationsAsync()
        {
            AddNotifications();
            return Task.CompletedTask;
        }
        #endregion

        #region Connect
        /// <summary>
        /// Notifications are added only after the connect returns 0, and again after each later
        /// successful Connect. Any nonzero code from the communication is returned unchanged.
        /// </summary>
        public int Connect()
        {
            if (Communication == null)
                return 1;
            int res = Communication.Connect();
            if (res == 0)
                AddNotifications();
            return res;
        }

        /// <summary>
        /// Mirrors Connect; the token is passed only to the communication's connect.
        /// </summary>
        public async Task<int> ConnectAsync(CancellationToken ct)
        {
            if (Communication == null)
                return 1;
            int res = await Communication.ConnectAsync(ct).ConfigureAwait(false);
            if (res == 0)
                await AddNotificationsAsync().ConfigureAwait(false);
            return res;
        }

        /// <summary>
        /// Hands over to the communication's ReConnect and returns its code; unlike Connect, it
        /// does not run AddNotifications.
        /// </summary>
        public int Reconnect()
        {
            if (Communication == null)
                return 1;
            return Communication.ReConnect();
        }

        public Task<int> ReconnectAsync(CancellationToken ct)
        {
            if (Communication == null)
                return Task.FromResult(1);
            return Communication.ReConnectAsync(ct);
        }

        /// <summary>
        /// Does nothing before Init.
        /// </summary>
        public void Disconnect()
        {
            Communication?.Disconnect();
        }
        #endregion

        #region Notifications
        /// <summary>
        /// Subscribes everything below <see cref="MainTopic"/>.
        /// </summary>
        public int AddNotification() => AddNotification(CreateTopic(MainTopic, "#"));

        /// <summary>
        /// Returns 1 when no connection exists yet; otherwise it returns the communication's
        /// result.
        /// </summary>
        public int AddNotification(string topic) => Communication?.AddNotification(topic) ?? 1;

        public int AddNotification(string[] topics) => Communication?.AddNotification(topics) ?? 1;

        public Task<int> AddNotificationAsync(CancellationToken ct) => AddNotificationAsync(CreateTopic(MainTopic, "#"), ct);

        public Task<int> AddNotificationAsync(string topic) => AddNotificationAsync(topic, CancellationToken.None);

        public Task<int> AddNotificationAsync(string topic, CancellationToken ct) =>
            Communication?.AddNotificationAsync(topic, ct) ?? Task.FromResult(1);

        public Task<int> AddNotificationAsync(string[] topics, CancellationToken ct) =>
            Communication?.AddNotificationAsync(topics, ct) ?? Task.FromResult(1);

        /// <summary>
        /// Removes the MainTopic/# subscription that AddNotification() makes. The delete methods
        /// return nothing and do nothing before Init.
        /// </summary>
        public void DeleteNotification() => DeleteNotification(CreateTopic(MainTopic, "#"));

        public void DeleteNotification(string topic) => Communication?.DeleteNotification(topic);

        public void DeleteNotification(string[] topics) => Communication?.DeleteNotification(topics);

        public Task DeleteNotificationAsync(CancellationToken ct) => DeleteNotificationAsync(CreateTopic(MainTopic, "#"), ct);

        public Task DeleteNotificationAsync(string topic) => DeleteNotificationAsync(topic, CancellationToken.None);

        public Task DeleteNotificationAsync(string topic, CancellationToken ct) =>
            Communication?.DeleteNotificationAsync(topic, ct) ?? Task.CompletedTask;

        public Task DeleteNotificationAsync(string[] topics, CancellationToken ct) =>
            Communication?.DeleteNotificationAsync(topics, ct) ?? Task.CompletedTask;
        #endregion

        #region Send
        /// <summary>
        /// Sends to <see cref="MainTopic"/>.
        /// </summary>
        public int SendData(byte[] data) => SendData(MainTopic, data, false);

        public int SendData(byte[] data, bool retain) => SendData(MainTopic, data, retain);

        public int SendData(IJsonPayload payload) => SendData(MainTopic, payload.RawData, false);

        public int SendData(string topic, byte[] data) => SendData(topic, data, false);

        public int SendData(string topic, IJsonPayload payload) => SendData(topic, payload.RawData, false);

        /// <summary>
        /// Every synchronous send overload ends here; those without a retain argument pass false,
        /// and those without a topic use MainTopic.
        /// </summary>
        public int SendData(string topic, byte[] data, bool retain) => Communication?.SendData(topic, data, retain) ?? 1;

        public Task<int> SendDataAsync(string topic, byte[] data) => SendDataAsync(topic, data, false, CancellationToken.None);

        public Task<int> SendDataAsync(string topic, byte[] data, bool retain) => SendDataAsync(topic, data, retain, CancellationToken.None);

        public Task<int> SendDataAsync(byte[] data, CancellationToken ct) => SendDataAsync(MainTopic, data, false, ct);

        public Task<int> SendDataAsync(byte[] data, bool retain, CancellationToken ct) => SendDataAsync(MainTopic, data, retain, ct);

        public Task<int> SendDataAsync(IJsonPayload payload, CancellationToken ct) => SendDataAsync(MainTopic, payload.RawData, false, ct);

        public Task<int> SendDataAsync(IJsonPayload payload, bool retain, CancellationToken ct) => SendDataAsync(MainTopic, payload.RawData, retain, ct);

        public Task<int> SendDataAsync(string topic, byte[] data, CancellationToken ct) => SendDataAsync(topic, data, false, ct);

        public Task<int> SendDataAsync(string topic, IJsonPayload payload, CancellationToken ct) => SendDataAsync(topic, payload.RawData, false, ct);

        public Task<int> SendDataAsync(string topic, IJsonPayload payload, bool retain, CancellationToken ct) => SendDataAsync(topic, payload.RawData, retain, ct);

        /// <summary>
        /// Every asynchronous send overload ends here; those without a token pass
        /// CancellationToken.None.
        /// </summary>
        public Task<int> SendDataAsync(string topic, byte[] data, bool retain, CancellationToken ct) =>
            Communication?.SendDataAsync(topic, data, retain, ct) ?? Task.FromResult(1);
        #endregion

        #region Receive
        /// <summary>
        /// OnBytesReceived runs first, so a subclass has taken in descriptions or symbols before
        /// Data_Receive handlers run. Both get the client as sender, not the communication.
        /// </summary>
        private void Communication_Data_Receive(object sender, ITcIoTNotificationEventArgs e)
        {
            OnBytesReceived(e.Notification, e.Data);
            Data_Receive?.Invoke(this, e);
        }

        /// <summary>
        /// Passes trace messages on, with the client as sender.
        /// </summary>
        private void Communication_Trace(object sender, ITcIoTTraceEventArgs e)
        {
            Communication_Trace_Receive?.Invoke(this, e);
        }

        /// <summary>
        /// Data that arrived on a notification of the client
        /// </summary>
        protected virtual void OnBytesReceived(string notification, byte[] data)
        {
            // A new event args object is made for each message, even when no handler is attached.
            Bytes_Receive?.Invoke(this, new TcIoTBytesEventArgs(notification, data));
        }
        #endregion

        public override string ToString() => MainTopic;

        /// <summary>
        /// disposedValue turns a second call into a no-op; the connection is released only on the
        /// disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    ReleaseCommunication();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
