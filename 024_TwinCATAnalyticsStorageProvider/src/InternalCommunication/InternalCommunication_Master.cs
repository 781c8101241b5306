namespace TwinCAT.Analytics.StorageProvider.InternalCommunication
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using TwinCAT.Analytics.StorageProvider.InternalComm;
    using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
    using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;
    using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper.CommandInputs;
    using TwinCAT.Analytics.StorageProvider.Settings;
    using static TwinCAT.Analytics.StorageProvider.Settings.ProviderSetting;

    /// <summary>
    /// Abstract Communication-Base Class
    /// </summary>
    public abstract class InternalCommunication_Master : InternalCommunication_Base
    {
        /// <summary>
        /// Will create a slave comm api
        /// </summary>
        public abstract SlaveComm_Server? CreateSlaveCommunication(Guid storageGuid);


        /// <summary>
        /// Function which will create an instance of the cleanup communication
        /// </summary>
        public abstract CleanupComm_Server? CreateCleanupCommunication(Guid storageGuid);





        /// <summary>
        /// Init the internal Communication stuff to see if the core system is up-n-running
        /// </summary>
        public abstract void InitInternalCommunication();


        /// <summary>
        /// Gets a value indicating whether the internal Communication has been initialized 
        /// </summary>
        public abstract bool CommunicationInitialized { get;  }




        /// <summary>
        /// Gets the placeholder for communication settings.
        /// </summary>
        public virtual string DefaultCommunicationSettings => this.CommunicationSettings;

        /// <summary>
        /// Instances are only created by derived classes, usually through GetCommunication.
        /// </summary>
        protected InternalCommunication_Master() { }




        /// <summary>
        /// Method that will wait till the internal communication is online
        /// </summary>
        public abstract Task WaitTillOnline(CancellationToken ct);



        /// <summary>
        /// Connect, Reconnect and Disconnect are re-declared abstract here, so every concrete
        /// master transport has to implement them.
        /// </summary>
        public override abstract Task<bool> Connect(CancellationToken ct = default);

        public override abstract Task<bool> Reconnect(CancellationToken cancellationToken);
        public override abstract Task Disconnect();

        /// <summary>
        /// This is a hook with an empty default. Derived masters can override it to react when a
        /// reconnect attempt fails.
        /// </summary>
        public virtual void NotifyReconnectFailed()
        {
            
        }

        /// <summary>
        /// This is a hook with an empty default. Derived masters can override it to react once the
        /// connection is healthy again.
        /// </summary>
        public virtual void NotifyHealthy()
        {
            
        }


        /// <summary>
        /// Method that creates the payload to start a historical stream
        /// </summary>
        /// <param name="input"></param>
        /// <param name="globalActiveHistStreamGuid"></param>
        public abstract string CreateStartHistoricalDataPayload(GetHistoricalStreamInput input, Guid globalActiveHistStreamGuid);




        /// <summary>
        /// Function that will create a communication with a spec. type
        /// </summary>
        /// <param name="communicationType"></param>
        public static InternalCommunication_Master? GetCommunication(Enums.CommunicationType communicationType = Enums.CommunicationType.InternalMQTTBroker, DebugLogmodes logMode = DebugLogmodes.None)
        {
            // The creation is delegated to the base factory. It may return null, for example when
            // the communication type cannot be created.
            return CreateCommunication<InternalCommunication_Master>(communicationType, logMode);
        }


        protected override void LogTraceError(string message)
        {
            // Every trace level goes to the server debug log, and the level is written only as a
            // prefix in the message text.
            Logger.ASP_Logging.LogServerDebug($"InternalMQTT Communication | Master: [Error] {message}"); ;
        }
        protected override void LogTraceWarning(string message)
        {
            Logger.ASP_Logging.LogServerDebug($"InternalMQTT Communication | Master: [Warning] {message}");
        }
        protected override void LogTraceDebug(string message)
        {
            Logger.ASP_Logging.LogServerDebug($"InternalMQTT Communication | Master: [Debug] {message}");
        }
        protected override void LogTraceInfo(string message)
        {
            Logger.ASP_Logging.LogServerDebug($"InternalMQTT Communication | Master: [Info] {message}");
        }
    }
}
