using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Communication.Client
{
    /// <summary>
    /// Base Client to connect to the internal communication of the TF6120 Analytics StorageProvider via MQTT/Azure/AWS/ADS/...
    /// </summary>
    public class TcIoTClientBase : ITcIoTClientBase, IDisposable
    {
        #region Constructors
        /// <summary>
        /// Create a class instance
        /// </summary>
        /// <param name="client">Client for communication</param>
        public TcIoTClientBase(ITcIoTClient client)
        {
            // A client that does not implement ITcIoTAsyncClient leaves Client null. Connect,
            // Reconnect, send and add-notification methods then return 1, Connected reads false
            // and Communication reads null.
            Client = client as ITcIoTAsyncClient;
            // The virtual DefaultFlags is read from the base constructor. Derived field and
            // auto-property initializers run before this constructor, so an override backed by an
            // initializer already returns its own value here.
            Flags = DefaultFlags;
            // Timeout is copied to the inner client during Init or InitAsync only. Changing it
            // after init has no effect on that client.
            Timeout = TimeSpan.FromSeconds(2);
            // CommunicationTimeout is read on every call that builds its own cancellation token,
            // so changes apply to later calls.
            CommunicationTimeout = TimeSpan.FromSeconds(10);
            // MainTopic is copied to the inner client during Init or InitAsync, so it must be set
            // before calling them.
            this.MainTopic = "";
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Create client instance
        /// </summary>
        /// <typeparam name="T">The automatic converted type.</typeparam>
        /// <param name="assembly">The assembly to get the client object, e.g. System.Net.Cleint.dll</param>
        /// <param name="classPath">The class path of the client object to start, e.g. System.Net.StreamWriter</param>
        /// <returns>The converted type of the automatic cast.</returns>
        protected static T CreateClientInstance<T>(string assembly, string classPath)
            => (T)Assembly.LoadFrom(Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName, assembly)).CreateInstance(classPath);

        /// <summary>
        /// Filters the specified topic items from empty entries and '/' prefixes and suffixes
        /// </summary>
        /// <param name="topicItems">The topic items.</param>
        /// <returns>The filtered topic items</returns>
        protected static string[] FilterTopicItems(string[] topicItems) => topicItems.Where(x => !String.IsNullOrEmpty(x)).Select(x => x.Trim('/')).ToArray();

        /// <summary>
        /// Creates the topic from the specified items.
        /// </summary>
        /// <param name="topicItems">The topic items.</param>
        /// <returns>The topic</returns>
        protected static string CreateTopic(params string[] topicItems) => String.Join("/", FilterTopicItems(topicItems));
        #endregion

        #region Events
        /// <summary>
        /// Raised when received data is present on a topic.
        /// </summary>
        public event EventHandler<DataEventArgs> Bytes_Receive;

        /// <summary>
        /// Raised when a communicatio trace shall be passed.
        /// </summary>
        public event EventHandler<TraceEventArgs> Trace_Receive;
        #endregion

        #region Protected functions
        /// <summary>
        /// The client to connect to the internal communication of the TwinCAT Analytics StorageProvider.
        /// </summary>
        protected ITcIoTAsyncClient Client { get; }

        /// <summary>
        /// Add notifications to client
        /// </summary>
        protected virtual void AddNotifications()
        { }

        /// <summary>
        /// Add notifications to client
        /// </summary>
        protected virtual Task AddNotificationsAsync()
        {
            // The default does nothing. The shown init and connect paths call the overload with a
            // CancellationToken.
            return Task.CompletedTask;
        }

        /// <summary>
        /// _InitAsync and ConnectAsync call this overload, so a derived class that subscribes on
        /// async init or connect has to override it. The default does nothing.
        /// </summary>
        protected virtual Task AddNotificationsAsync(CancellationToken ct)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets the last will topic
        /// </summary>
        /// <returns>The last will topic</returns>
        protected virtual string GetLastWillTopic() => null;

        /// <summary>
        /// Gets the last will message
        /// </summary>
        /// <returns>The last will message</returns>
        protected virtual string GetLastWillMessage() => null;
        #endregion


        #region Public Properties
        /// <summary>
        /// Main topic for TF6120 TwinCAT Analytics Storage Provider instance
        /// </summary>
        public string MainTopic { get; set; }

        /// <summary>
        /// Communication timeout
        /// </summary>
        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// Communication timeout for requested MQTT send
        /// </summary>
        public TimeSpan CommunicationTimeout { get; set; }

        /// <summary>
        /// Flags used to specify the functionalities used during the reception of data from a target (e.g. connection).
        /// </summary>
        public IotClientFlags Flags { get; set; }

        /// <summary>
        /// The communication channel used by the client
        /// </summary>
        public ITcIoTCommunication2 Communication => Client?.Communication2;

        /// <summary>
        /// Indicates whether the client is connected
        /// </summary>
        public bool Connected => Client?.Connected ?? false;

        /// <summary>
        /// The supported client flags by the Client. This shall be overriden by inheriting clients.
        /// </summary>
        public virtual IotClientFlags AllowedFlags { get; } = IotClientFlags.All;

        /// <summary>
        /// The default client flags by the Client. This shall be overriden by inheriting clients.
        /// </summary>
        public virtual IotClientFlags DefaultFlags { get; } = IotClientFlags.Connect;
        #endregion

        #region Init functions
        /// <summary>
        /// Initiialization of a client to connect to the specific communication
        /// </summary>
        /// <param name="communication">The communication channel used for I/O. If not specified the standard settings of TwinCAT (Port = 1883 and IP = 127.0.0.1) are used for MQTT.</param>
        /// <param name="identifier">The unique client identifier (MQTT only).</param>
        public void Init(ITcIoTCommunication2 communication, string identifier = "")
        {
            // Init forwards to the virtual _Init so derived clients can extend initialization,
            // while the public signature stays fixed.
            _Init(communication, identifier);
        }

        /// <summary>
        /// Initiialization of a client to connect to the specific communication
        /// </summary>
        /// <param name="communication">The communication channel used for I/O. If not specified the standard settings of TwinCAT (Port = 1883 and IP = 127.0.0.1) are used for MQTT.</param>
        /// <param name="identifier">The unique client identifier (MQTT only).</param>
        protected virtual void _Init(ITcIoTCommunication2 communication, string identifier = "")
        {
            // The enum's underlying type is UInt32, so the flag bits pass to the inner client
            // unchanged. Flags, Timeout, MainTopic and the last will are copied once, before
            // Client.Init, and later changes to these properties do not reach the inner client.
            Client.Flags = (uint)this.Flags;
            Client.Timeout = Timeout;
            Client.MainTopic = MainTopic;

            // Each run of _Init attaches these handlers again. Calling Init or InitAsync twice on
            // one instance makes every received message raise Bytes_Receive twice.
            Client.Data_Receive += Client_Data_Receive;
            Client.Communication_Trace_Receive += Client_Communication_Trace_Receive;
            // The last will comes from the virtual hooks, which return null here. A derived class
            // must override both to set a topic and a message.
            Client.LastWillTopic = GetLastWillTopic();
            Client.LastWillMessage = GetLastWillMessage();
            // AddNotifications runs after Client.Init so that derived subscriptions go to an
            // initialized client. It runs even if the client is not connected yet.
            Client.Init(communication, identifier);
            AddNotifications();
        }

        /// <summary>
        /// Initiialization of a client to connect to the specific communication
        /// </summary>
        /// <param name="communication">The communication channel used for I/O.</param>
        public async Task InitAsync(ITcIoTCommunication2 communication)
        {
            // An empty identifier and no cancellation are passed. With CancellationToken.None,
            // init is limited only by the inner client.
            await _InitAsync(communication, "", CancellationToken.None);
        }

        /// <summary>
        /// Initiialization of a client to connect to the specific communication
        /// </summary>
        /// <param name="communication">The communication channel used for I/O.</param>
        /// <param name="identifier">The unique client identifier (MQTT only).</param>
        public async Task InitAsync(ITcIoTCommunication2 communication, string identifier)
        {
            await _InitAsync(communication, identifier, CancellationToken.None);
        }

        /// <summary>
        /// Initiialization of a client to connect to the specific communication
        /// </summary>
        /// <param name="communication">The communication channel used for I/O.</param>
        /// <param name="identifier">The unique client identifier (MQTT only).</param>
        /// <param name="ct">The used cancellation token.</param>  
        public async Task InitAsync(ITcIoTCommunication2 communication, string identifier, CancellationToken ct)
        {
            await _InitAsync(communication, identifier, ct);
        }

        /// <summary>
        /// Initiialization of a client to connect to the specific communication
        /// </summary>
        /// <param name="communication">The communication channel used for I/O.</param>
        /// <param name="identifier">The unique client identifier (MQTT only).</param>
        /// <param name="ct">The used cancellation token.</param>  
        protected virtual async Task _InitAsync(ITcIoTCommunication2 communication, string identifier, CancellationToken ct)
        {
            // Same order as _Init. All settings are assigned before Client.InitAsync so they are
            // in place when it runs.
            Client.Flags = (uint)this.Flags;
            Client.Timeout = Timeout;
            Client.MainTopic = MainTopic;

            // As in _Init, every call attaches the handlers once more. Repeated InitAsync calls
            // multiply the events raised per message.
            Client.Data_Receive += Client_Data_Receive;
            Client.Communication_Trace_Receive += Client_Communication_Trace_Receive;
            Client.LastWillTopic = GetLastWillTopic();
            Client.LastWillMessage = GetLastWillMessage();
            // The same token bounds both the inner init and the notification setup. A cancellation
            // during init leaves AddNotificationsAsync unrun.
            await Client.InitAsync(communication, identifier, ct);
            await AddNotificationsAsync(ct);
        }
        #endregion

        #region Connect/Reconnect functions 
        /// <summary>
        /// Initialize communication
        /// </summary>
        /// <returns>0 on success</returns>
        public int Connect() => Task.Run(async () => { return await ConnectAsync(); }).GetAwaiter().GetResult();

        /// <summary>
        /// Establish a connection to the specified tc/iot communication
        /// </summary>
        /// <returns>0 on success</returns>
        public Task<int> ConnectAsync() => ConnectAsync(CreateCancellationToken());

        /// <summary>
        /// Establish a connection to the specified tc/iot communication
        /// </summary>
        /// <param name="ct">The used cancellation token.</param>  
        /// <returns>0 on success</returns>
        public async Task<int> ConnectAsync(CancellationToken ct)
        {
            // This returns the same code 1 as CheckClientState when no client exists.
            if (Client == null)
                return 1;
            // The Connected state is not checked here. Connecting an already connected client is
            // left to the inner client's ConnectAsync.
            int res = await Client.ConnectAsync(ct);
            // Notifications are re-added only when the connect result is 0. Subscriptions made in
            // AddNotificationsAsync(ct) are therefore repeated on every successful ConnectAsync,
            // and skipped on failure.
            if (res == 0)
                await AddNotificationsAsync(ct);
            return res;
        }

        /// <summary>
        /// Reconnects to the communication
        /// </summary>
        /// <returns>0 on success</returns>
        public int Reconnect() => Task.Run(async () => { return await ReconnectAsync(); }).GetAwaiter().GetResult();

        /// <summary>
        /// Reconnects to the communication
        /// </summary>
        /// <returns>0 on success</returns>
        public Task<int> ReconnectAsync() => ReconnectAsync(CreateCancellationToken());

        /// <summary>
        /// Reconnects to the communication
        /// </summary>
        /// <param name="ct">The used cancellation token.</param>
        /// <returns>0 on success</returns>
        public Task<int> ReconnectAsync(CancellationToken ct)
        {
            if (Client == null)
                return Task.FromResult(1);
            // Unlike ConnectAsync, this does not call AddNotificationsAsync after the inner
            // reconnect returns.
            return Client.ReconnectAsync(ct);
        }
        #endregion

        #region Add notification methods
        /// <summary>
        /// Add a notification/subscribtion to the instance specific tc/iot root topic
        /// </summary>
        /// <returns>0 on success</returns>
        public int AddNotification() => Task.Run(async () => { return await AddNotificationAsync(); }).GetAwaiter().GetResult();

        /// <summary>
        /// Add a notification/subscribtion to the request topic
        /// </summary>
        /// <param name="topic">The specific topic</param>
        /// <returns>0 on success</returns>
        public int AddNotification(string topic) => Task.Run(async () => { return await AddNotificationAsync(topic); }).GetAwaiter().GetResult();

        /// <summary>
        /// Add a notification/subscribtion to the request topics
        /// </summary>
        /// <param name="topics">The specific topics</param>
        /// <returns>0 on success</returns>
        public int AddNotification(string[] topics) => Task.Run(async () => { return await AddNotificationAsync(topics); }).GetAwaiter().GetResult();

        /// <summary>
        /// Add a notification/subscribtion to the instance specific tc/iot root topic
        /// </summary>
        /// <returns>0 on success</returns>
        public Task<int> AddNotificationAsync()
        {
            // On code 1 or 2 the inner client is not called and the code is returned as the task
            // result.
            if (!CheckClientState(out int res))
                return Task.FromResult(res);

            // This overload is bounded by CommunicationTimeout, not by Timeout.
            return Client.AddNotificationAsync(CreateCancellationToken());
        }

        /// <summary>
        /// Add a notification/subscribtion to the instance specific tc/iot root topic
        /// </summary>
        /// <param name="ct">The used cancellation token.</param>
        /// <returns>0 on success</returns>
        public Task<int> AddNotificationAsync(CancellationToken ct)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.AddNotificationAsync(ct);
        }

        /// <summary>
        /// Add a notification/subscribtion to the request topic
        /// </summary>
        /// <param name="topic">The specific topic</param>
        /// <returns>0 on success</returns>
        public Task<int> AddNotificationAsync(string topic)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.AddNotificationAsync(topic, CreateCancellationToken());
        }

        /// <summary>
        /// Add a notification/subscribtion to the request topic
        /// </summary>
        /// <param name="topic">The specific topic</param>
        /// <param name="ct">The used cancellation token.</param>
        /// <returns>0 on success</returns>
        public Task<int> AddNotificationAsync(string topic, CancellationToken ct)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.AddNotificationAsync(topic, ct);
        }

        /// <summary>
        /// Add a notification/subscribtion to the request topics
        /// </summary>
        /// <param name="topics">The specific topics</param>
        /// <returns>0 on success</returns>
        public Task<int> AddNotificationAsync(string[] topics)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.AddNotificationAsync(topics, CreateCancellationToken());
        }

        /// <summary>
        /// Add a notification/subscribtion to the request topics
        /// </summary>
        /// <param name="topics">The specific topics</param>
        /// <param name="ct">The used cancellation token.</param>
        /// <returns>0 on success</returns>
        public Task<int> AddNotificationAsync(string[] topics, CancellationToken ct)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.AddNotificationAsync(topics, ct);
        }
        #endregion

        #region Delete notification methods
        /// <summary>
        /// Delete a notification/subscribtion from the instance specific tc/iot root topic
        /// </summary>
        public void DeleteNotification() => Task.Run(async () => await DeleteNotificationAsync()).GetAwaiter().GetResult();

        /// <summary>
        /// Delete a notification/subscribtion from the request topic
        /// </summary>
        /// <param name="topic">The specific topic</param>
        public void DeleteNotification(string topic) => Task.Run(async () => await DeleteNotificationAsync(topic)).GetAwaiter().GetResult();

        /// <summary>
        /// Delete a notification/subscribtion from the request topics
        /// </summary>
        /// <param name="topics">The specific topics</param>
        public void DeleteNotification(string[] topics) => Task.Run(async () => await DeleteNotificationAsync(topics)).GetAwaiter().GetResult();

        /// <summary>
        /// Delete a notification/subscribtion from the instance specific tc/iot root topic
        /// </summary>
        public Task DeleteNotificationAsync()
        {
            // When there is no client or it is not connected, the delete methods return a
            // completed task. They discard the result code, so callers cannot tell this from a
            // successful delete.
            if (!CheckClientState(out int res))
                return Task.CompletedTask;
            return Client.DeleteNotificationAsync(CreateCancellationToken());
        }

        /// <summary>
        /// Delete a notification/subscribtion from the instance specific tc/iot root topic
        /// </summary>
        /// <param name="ct">The used cancellation token.</param>
        public Task DeleteNotificationAsync(CancellationToken ct)
        {
            if (!CheckClientState(out int res))
                return Task.CompletedTask;
            return Client.DeleteNotificationAsync(ct);
        }

        /// <summary>
        /// Delete a notification/subscribtion from the request topic
        /// </summary>
        /// <param name="topic">The specific topic</param>
        public Task DeleteNotificationAsync(string topic)
        {
            if (!CheckClientState(out int res))
                return Task.CompletedTask;
            return Client.DeleteNotificationAsync(topic, CreateCancellationToken());
        }

        /// <summary>        
        /// Delete a notification/subscribtion from the request topic
        /// </summary>
        /// <param name="topic">The specific topic</param>
        /// <param name="ct">The used cancellation token.</param>
        public Task DeleteNotificationAsync(string topic, CancellationToken ct)
        {
            if (!CheckClientState(out int res))
                return Task.CompletedTask;
            return Client.DeleteNotificationAsync(topic, ct);
        }

        /// <summary>
        /// Delete a notification/subscribtion from the request topics
        /// </summary>
        /// <param name="topics">The specific topics</param>
        public Task DeleteNotificationAsync(string[] topics)
        {
            if (!CheckClientState(out int res))
                return Task.CompletedTask;
            return Client.DeleteNotificationAsync(topics, CreateCancellationToken());
        }

        /// <summary>
        /// Delete a notification/subscribtion from the request topics
        /// </summary>
        /// <param name="topics">The specific topics</param>
        /// <param name="ct">The used cancellation token.</param>
        public Task DeleteNotificationAsync(string[] topics, CancellationToken ct)
        {
            if (!CheckClientState(out int res))
                return Task.CompletedTask;
            return Client.DeleteNotificationAsync(topics, ct);
        }
        #endregion

        #region Send methods
        /// <summary>
        /// Send data to the specified TF6120 TwinCAT Analytics StorageProvider instance topic.
        /// </summary>
        /// <param name="data">The payload to send.</param>
        /// <returns>0 on success</returns>
        public int SendData(byte[] data) => Task.Run(async () => await SendDataAsync(data)).GetAwaiter().GetResult();

        /// <summary>
        /// Send data to the specified TF6120 TwinCAT Analytics StorageProvider instance topic.
        /// </summary>
        /// <param name="data">The payload to send.</param>
        /// <param name="retain">Shall the payload be retained or persistent.</param>
        /// <returns>0 on success</returns>
        public int SendData(byte[] data, bool retain) => Task.Run(async () => await SendDataAsync(data, retain)).GetAwaiter().GetResult();
            
        /// <summary>
        /// Send data to the specified TF6120 TwinCAT Analytics StorageProvider instance topic.
        /// </summary>
        /// <param name="payload">The payload to send.</param>
        /// <returns>0 on success</returns>
        public int SendData(IJsonPayload payload) => Task.Run(async () => await SendDataAsync(payload)).GetAwaiter().GetResult();

        /// <summary>
        /// Send data to the specified TF6120 TwinCAT Analytics StorageProvider instance topic.
        /// </summary>
        /// <param name="payload">The payload to send.</param>
        /// <param name="retain">Shall the payload be retained or persistent.</param>
        /// <returns>0 on success</returns>
        public int SendData(IJsonPayload payload, bool retain) => Task.Run(async () => await SendDataAsync(payload, retain)).GetAwaiter().GetResult();
            
        /// <summary>
        /// Send data to the specified topic.
        /// </summary>
        /// <param name="topic">The specific topic.</param>
        /// <param name="data">The payload to send.</param>
        /// <returns>0 on success</returns>
        public int SendData(string topic, byte[] data) => Task.Run(async () => await SendDataAsync(topic, data)).GetAwaiter().GetResult();

        /// <summary>
        /// Send data to the specified topic.
        /// </summary>
        /// <param name="topic">The specific topic.</param>
        /// <param name="data">The payload to send.</param>
        /// <param name="retain">Shall the payload be retained or persistent.</param>
        /// <returns>0 on success</returns>
        public int SendData(string topic, byte[] data, bool retain) => Task.Run(async () => await SendDataAsync(topic, data, retain)).GetAwaiter().GetResult();

        /// <summary>
        /// Send data to the specified topic.
        /// </summary>
        /// <param name="topic">The specific topic.</param>
        /// <param name="payload">The payload to send.</param>
        /// <returns>0 on success</returns>
        public int SendData(string topic, IJsonPayload payload) => Task.Run(async () => await SendDataAsync(topic, payload)).GetAwaiter().GetResult();

        /// <summary>
        /// Send data to the specified topic.
        /// </summary>
        /// <param name="topic">The specific topic.</param>
        /// <param name="payload">The payload to send.</param>
        /// <param name="retain">Shall the payload be retained or persistent.</param>
        /// <returns>0 on success</returns>
        public int SendData(string topic, IJsonPayload payload, bool retain) => Task.Run(async () => await SendDataAsync(topic, payload, retain)).GetAwaiter().GetResult();

        /// <summary>
        /// Send data to the specified TF6120 TwinCAT Analytics StorageProvider instance topic. 
        /// </summary>
        /// <param name="data">The payload to send.</param>
        /// <returns>0 on success</returns>
        public Task<int> SendDataAsync(byte[] data)
        {
            // On code 1 or 2 nothing is sent or queued. The payload is dropped and the code is
            // returned.
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.SendDataAsync(data, CreateCancellationToken());
        }

        /// <summary>
        /// Send data to the specified TF6120 TwinCAT Analytics StorageProvider instance topic. 
        /// </summary>
        /// <param name="data">The payload to send.</param>
        /// <param name="ct">The used cancellation token.</param>
        /// <returns>0 on success</returns>
        public Task<int> SendDataAsync(byte[] data, CancellationToken ct)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.SendDataAsync(data, ct);
        }

        /// <summary>
        /// Send data to the specified TF6120 TwinCAT Analytics StorageProvider instance topic. 
        /// </summary>
        /// <param name="data">The payload to send.</param>
        /// <param name="retain">Shall the payload be retained or persistent.</param>
        /// <returns>0 on success</returns>
        public Task<int> SendDataAsync(byte[] data, bool retain)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.SendDataAsync(data, retain, CreateCancellationToken());
        }

        /// <summary>
        /// Send data to the specified TF6120 TwinCAT Analytics StorageProvider instance topic. 
        /// </summary>
        /// <param name="data">The payload to send.</param>
        /// <param name="retain">Shall the payload be retained or persistent.</param>
        /// <param name="ct">The used cancellation token.</param>
        /// <returns>0 on success</returns>
        public Task<int> SendDataAsync(byte[] data, bool retain, CancellationToken ct)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.SendDataAsync(data, retain, ct);
        }

        /// <summary>
        /// Send data to the specified TF6120 TwinCAT Analytics StorageProvider instance topic. 
        /// </summary>
        /// <param name="payload">The payload to send.</param>
        /// <returns>0 on success</returns>
        public Task<int> SendDataAsync(IJsonPayload payload)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.SendDataAsync(payload, CreateCancellationToken());
        }

        /// <summary>
        /// Send data to the specified TF6120 TwinCAT Analytics StorageProvider instance topic. 
        /// </summary>
        /// <param name="payload">The payload to send.</param>
        /// <param name="ct">The used cancellation token.</param>
        /// <returns>0 on success</returns>
        public Task<int> SendDataAsync(IJsonPayload payload, CancellationToken ct)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.SendDataAsync(payload, ct);
        }

        /// <summary>
        /// Send data to the specified TF6120 TwinCAT Analytics StorageProvider instance topic. 
        /// </summary>
        /// <param name="payload">The payload to send.</param>
        /// <param name="retain">Shall the payload be retained or persistent.</param>
        /// <returns>0 on success</returns>
        public Task<int> SendDataAsync(IJsonPayload payload, bool retain)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.SendDataAsync(payload, retain, CreateCancellationToken());
        }

        /// <summary>
        /// Send data to the specified TF6120 TwinCAT Analytics StorageProvider instance topic. 
        /// </summary>
        /// <param name="payload">The payload to send.</param>
        /// <param name="retain">Shall the payload be retained or persistent.</param>
        /// <param name="ct">The used cancellation token.</param>
        /// <returns>0 on success</returns>
        public Task<int> SendDataAsync(IJsonPayload payload, bool retain, CancellationToken ct)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.SendDataAsync(payload, retain, ct);
        }

        /// <summary>
        /// Send data to the specified topic.
        /// </summary>
        /// <param name="topic">The specific topic.</param>
        /// <param name="data">The payload to send.</param>
        /// <returns>0 on success</returns>
        public Task<int> SendDataAsync(string topic, byte[] data)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.SendDataAsync(topic, data, CreateCancellationToken());
        }

        /// <summary>
        /// Send data to the specified topic.
        /// </summary>
        /// <param name="topic">The specific topic.</param>
        /// <param name="data">The payload to send.</param>
        /// <param name="ct">The used cancellation token.</param>
        /// <returns>0 on success</returns>
        public Task<int> SendDataAsync(string topic, byte[] data, CancellationToken ct)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.SendDataAsync(topic, data, ct);
        }

        /// <summary>
        /// Send data to the specified topic.
        /// </summary>
        /// <param name="topic">The specific topic.</param>
        /// <param name="data">The payload to send.</param>
        /// <param name="retain">Shall the payload be retained or persistent.</param>
        /// <returns>0 on success</returns>
        public Task<int> SendDataAsync(string topic, byte[] data, bool retain)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.SendDataAsync(topic, data, retain, CreateCancellationToken());
        }

        /// <summary>
        /// Send data to the specified topic.
        /// </summary>
        /// <param name="topic">The specific topic.</param>
        /// <param name="data">The payload to send.</param>
        /// <param name="retain">Shall the payload be retained or persistent.</param>
        /// <param name="ct">The used cancellation token.</param>
        /// <returns>0 on success</returns>
        public Task<int> SendDataAsync(string topic, byte[] data, bool retain, CancellationToken ct)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.SendDataAsync(topic, data, retain, ct);
        }

        /// <summary>
        /// Send data to the specified topic.
        /// </summary>
        /// <param name="topic">The specific topic.</param>
        /// <param name="payload">The payload to send.</param>
        /// <returns>0 on success</returns>
        public Task<int> SendDataAsync(string topic, IJsonPayload payload)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.SendDataAsync(topic, payload, CreateCancellationToken());
        }

        /// <summary>
        /// Send data to the specified topic.
        /// </summary>
        /// <param name="topic">The specific topic.</param>
        /// <param name="payload">The payload to send.</param>
        /// <param name="ct">The used cancellation token.</param>
        /// <returns>0 on success</returns>
        public Task<int> SendDataAsync(string topic, IJsonPayload payload, CancellationToken ct)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.SendDataAsync(topic, payload, ct);
        }

        /// <summary>
        /// Send data to the specified topic.
        /// </summary>
        /// <param name="topic">The specific topic.</param>
        /// <param name="payload">The payload to send.</param>
        /// <param name="retain">Shall the payload be retained or persistent.</param>
        /// <returns>0 on success</returns>
        public Task<int> SendDataAsync(string topic, IJsonPayload payload, bool retain)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.SendDataAsync(topic, payload, retain, CreateCancellationToken());
        }

        /// <summary>
        /// Send data to the specified topic.
        /// </summary>
        /// <param name="topic">The specific topic.</param>
        /// <param name="payload">The payload to send.</param>
        /// <param name="retain">Shall the payload be retained or persistent.</param>
        /// <param name="ct">The used cancellation token.</param>
        /// <returns>0 on success</returns>
        public Task<int> SendDataAsync(string topic, IJsonPayload payload, bool retain, CancellationToken ct)
        {
            if (!CheckClientState(out int res))
                return Task.FromResult(res);
            return Client.SendDataAsync(topic, payload, retain, ct);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Create cancellation token on basis of timeout
        /// </summary>
        /// <returns>The cancellation token</returns>
        private CancellationToken CreateCancellationToken()
        {
            // The source cancels CommunicationTimeout after creation, e.g. 10 s by default, so a
            // call made at t = 0 is cancelled at t = 10 s. The value must be non-negative or
            // Timeout.InfiniteTimeSpan, otherwise this constructor throws
            // ArgumentOutOfRangeException.
            var toc = new CancellationTokenSource(CommunicationTimeout);
            var ctoc = toc.Token;
            // The source is never disposed by its caller. This callback disposes it when its own
            // timer fires, so each source stays alive for the full CommunicationTimeout even if
            // the operation finishes sooner. With Timeout.InfiniteTimeSpan the token never cancels
            // and the callback never runs.
            ctoc.Register(s =>
            {
                CancellationTokenSource tocLocal = (CancellationTokenSource)s;
                tocLocal.Dispose();
            }, toc);
            // Only the token leaves this method. A method without a ct argument gets a fresh
            // token, and so its own CommunicationTimeout window, on every call.
            return toc.Token;
        }

        /// <summary>
        /// Check the state of the client and update result code if required
        /// </summary>
        /// <param name="res">The result code.</param>
        /// <returns>True on no error, otherwise false</returns>
        private bool CheckClientState(out int res)
        {
            // Result codes are 0 when the client exists and is connected, 1 when there is no
            // client, and 2 when it is not connected. The state is read once, so the connection
            // can still drop before the forwarded call runs.
            res = 0;
            if (Client == null) res = 1;
            else if (!Client.Connected) res = 2;

            return res == 0;
        }
        #endregion

        #region Received data
        /// <summary>
        /// Client used to pass data
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="args">Event arguments (data/topic) passed</param>
        void Client_Data_Receive(object sender, ITcIoTNotificationEventArgs args)
        {
            // The inner notification string is passed on as the topic of the raised DataEventArgs.
            OnBytesReceived(args.Notification, args.Data);
        }

        /// <summary>
        /// Client used to tracer
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="args">Event arguments (data/topic) passed</param>
        void Client_Communication_Trace_Receive(object sender, ITcIoTTraceEventArgs args)
        {
            // Trace arguments are wrapped in TraceEventArgs before Trace_Receive is raised.
            OnTraceReceived(args);
        }

        /// <summary>
        /// Raise the MQTT received event using arguments on basis of the received data
        /// </summary>
        /// <param name="notification">The notifiation topic.</param>
        /// <param name="data">The received data.</param> 
        protected virtual void OnBytesReceived(string notification, byte[] data) => Bytes_Receive?.Invoke(this, new DataEventArgs(notification, data));

        /// <summary>
        /// Raise the MQTT received event using arguments on basis of the received data
        /// </summary>
        /// <param name="args">The trace arguments.</param>        
        protected virtual void OnTraceReceived(ITcIoTTraceEventArgs args) => Trace_Receive?.Invoke(this, new TraceEventArgs(args));
        #endregion

        #region IDisposable Support
        /// <summary>
        /// This flag makes a second Dispose call a no-op, so the inner client is disposed at most
        /// once.
        /// </summary>
        private bool disposedValue = false;
        /// <summary>
        /// DisposePattern resource cleanup
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing && Client != null)
                {
                    // Handlers are detached before the inner client is disposed. No further
                    // Bytes_Receive or Trace_Receive events reach this instance afterwards.
                    Client.Data_Receive -= Client_Data_Receive;
                    Client.Communication_Trace_Receive -= Client_Communication_Trace_Receive;
                    // The wrapped client passed to the constructor is disposed with this instance,
                    // so it must not be used after Dispose.
                    Client.Dispose();
                }

                // The flag is set even when disposing is false, so no later call releases the
                // inner client.
                disposedValue = true;
            }
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put clean-up code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
