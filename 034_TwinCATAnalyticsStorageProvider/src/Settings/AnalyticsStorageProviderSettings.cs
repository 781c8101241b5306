namespace TwinCAT.Analytics.StorageProvider.Settings
{
    using System;

    /// <summary>
    /// Application Settings
    /// </summary>
    public class AnalyticsStorageProviderSettings
    {
        /// <summary>
        /// MilliSeconds for updating Record data Desc
        /// </summary>
        public int RecordDataDescUpdateIntervalMs { get; set; } = ASPConfigSettings_V2.DefaultRecordDataDescUpdateIntervalMs;
        /// <summary>
        /// MilliSeconds for updating Historical stream Desc
        /// </summary>
        public int HistStreamDescUpdateIntervalMs { get; set; } = ASPConfigSettings_V2.DefaultHistStreamDescUpdateIntervalMs;
        /// <summary>
        /// MilliSeconds for updating Storage provider stats
        /// </summary>
        public int ServiceStatUpdateIntervalMs { get; set; } = ASPConfigSettings_V2.DefaultServiceStatUpdateIntervalMs;
        /// <summary>
        /// MilliSeconds for updating Storage slave stats
        /// </summary>
        public int SlaveStatDescUpdateIntervalMs { get; set; } = ASPConfigSettings_V2.DefaultSlaveStatDescUpdateIntervalMs;

        /// <summary>
        /// Maximum number of concurrent historical data streams per client connection
        /// </summary>
        public int MaxHistoricalStreamsPerClient { get; set; } = ASPConfigSettings_V2.DefaultMaxHistoricalStreamsPerClient;

        /// <summary>
        /// Constructor
        /// </summary>
        public AnalyticsStorageProviderSettings()
        {

        }
        /// <summary>
        /// Constructor
        /// </summary>
        public AnalyticsStorageProviderSettings(string mainTopic, Guid providerGuid, string service, string comment, bool crypted, Guid storageGuid, Guid brokerGuid, ProviderSetting.DebugLogmodes debugLogmode
            , int recordDataDescUpdateIntervalMs = ASPConfigSettings_V2.DefaultRecordDataDescUpdateIntervalMs, int histStreamDescUpdateIntervalMs = ASPConfigSettings_V2.DefaultHistStreamDescUpdateIntervalMs, int slaveStatDescUpdateIntervalMs = ASPConfigSettings_V2.DefaultSlaveStatDescUpdateIntervalMs, int serviceStatUpdateIntervalMs = ASPConfigSettings_V2.DefaultServiceStatUpdateIntervalMs, int maxHistoricalStreamsPerClient = ASPConfigSettings_V2.DefaultMaxHistoricalStreamsPerClient) : this()
        {
            try
            {
                // Strings are stored as given, including null, with no checks.
                this.MainTopic = mainTopic;
                this.ProviderGuid = providerGuid;
                this.Service = service;
                this.Comment = comment;
                this.Crypted = crypted;
                this.DefaultStorageGuid = storageGuid;
                this.DefaultBrokerGuid = brokerGuid;
                this.DebugLogmode = debugLogmode;
                // These defaults repeat the property initializers: 2000, 2000, 15000, 30000 and
                // 50. Both places must change together, or the two constructors give different
                // defaults.
                this.RecordDataDescUpdateIntervalMs = recordDataDescUpdateIntervalMs;
                this.HistStreamDescUpdateIntervalMs = histStreamDescUpdateIntervalMs;
                // The parameter order is slave-stat before service-stat, the reverse of the
                // property order above. Positional callers must follow the parameters, or the
                // 15000 and 30000 intervals get swapped.
                this.SlaveStatDescUpdateIntervalMs = slaveStatDescUpdateIntervalMs;
                this.ServiceStatUpdateIntervalMs = serviceStatUpdateIntervalMs;
                // No range check is made, so zero or negative intervals and stream limits are
                // stored as given.
                this.MaxHistoricalStreamsPerClient = maxHistoricalStreamsPerClient;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// The default Storage ID
        /// </summary>
        public Guid DefaultStorageGuid { get; set; }
        /// <summary>
        /// default Broker ID
        /// </summary>
        public Guid DefaultBrokerGuid { get; set; }
        /// <summary>
        /// Maintopic of the provider
        /// </summary>
        public string MainTopic { get; set; }
        /// <summary>
        /// Provider GUID
        /// </summary>
        public Guid ProviderGuid { get; set; }
        /// <summary>
        /// Service name
        /// </summary>
        public string Service { get; set; }
        /// <summary>
        /// Comment
        /// </summary>
        public string Comment { get; set; }
        /// <summary>
        /// Crypted
        /// </summary>
        public bool Crypted { get; set; }
        /// <summary>
        /// Debug mode
        /// </summary>
        public ProviderSetting.DebugLogmodes DebugLogmode { get; set; }

        /// <summary>
        /// Triggered when the default storage changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="storageGuid"></param>
        public void DefaultStorageChanged(object sender, Guid storageGuid)
        {
        }

        /// <summary>
        /// Triggered when the default broker changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="brokerGuid"></param>
        public void DefaultBrokerChanged(object sender, Guid brokerGuid)
        {
        }
    }
}
