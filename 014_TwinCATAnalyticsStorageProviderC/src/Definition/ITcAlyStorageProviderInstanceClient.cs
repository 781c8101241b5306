using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.IoT.Definition;


namespace TwinCAT.Analytics.StorageProvider.Communication.Definition
{
    /// <summary>
    /// Provides an interface for a client that communicates with a storage provider, including methods for sending commands and retrieving descriptions.
    /// </summary>
    /// <remarks>This interface defines methods for managing notification subscriptions, submitting commands to a storage provider, and updating instance
    /// descriptions. All communication methods return a task representing the asynchronous operation.</remarks>
    public interface ITcAlyStorageProviderInstanceClient : ITcIoTClientBase
    {
        /// <summary>
        /// Asynchronously refreshes the notification for the storage provider instance description.
        /// </summary>
        /// <remarks>This method triggers an update to ensure subscribers receive the latest instance
        /// description for storage providers. It is typically used to synchronize metadata changes across the
        /// system.</remarks>
        /// <returns>A task that represents the asynchronous refresh operation.</returns>
        Task RefreshInstanceDescNotificationAsync();


        /// <summary>
        /// Asynchronously adds a notification registration for messages to AnalyticsStorage.
        /// </summary>
        /// <returns>The result of the notification registration operation which indicates success or failure type.</returns>
        Task<int> AddMessageNotificationAsync();


        /// <summary>
        /// Asynchronously unsubscribes from the AnalyticsStorage message notification.
        /// </summary>
        /// <returns>A task that represents the asynchronous unsubscribe operation.</returns>
        Task DeleteMessageNotificationAsync();


        /// <summary>
        /// Asynchronously adds a notification for historical streams.
        /// </summary>
        /// <returns>The result of the notification registration operation which indicates success or failure type.</returns>
        Task<int> AddHistoricalStreamNotificationAsync();


        /// <summary>
        /// Asynchronously unsubscribes from the historical stream notification.
        /// </summary>
        /// <returns>A task that represents the asynchronous unsubscribe operation.</returns>
        Task DeleteHistoricalStreamNotificationAsync();


        /// <summary>
        /// Asynchronously adds a notification registration for record data service description to AnalyticsStorage.
        /// </summary>
        /// <returns>The result of the notification registration operation which indicates success or failure type.</returns>
        Task<int> AddRecordDataServiceDescNotificationAsync();


        /// <summary>
        /// Asynchronously unsubscribes from the RecordData service description notification.
        /// </summary>
        /// <returns>A task that represents the asynchronous unsubscribe operation.</returns>
        Task DeleteRecordDataServiceDescNotificationAsync();


        /// <summary>
        /// Creates a historical binary stream client for the specified storage provider and historical stream topic.
        /// </summary>
        /// <remarks>The returned client is configured to communicate with the storage provider using the
        /// specified topic. The client provides access to binary data and symbol information for the historical
        /// stream.</remarks>
        /// <param name="histStreamTopic">The topic identifying the historical stream for which the binary stream client will be created. Cannot be
        /// null or empty.</param>
        /// <returns>An instance of <see cref="IHistoricalBinaryStreamClient"/> configured for accessing the binary data and
        /// symbol information of the specified historical stream.</returns>
        IHistoricalBinaryStreamClient CreateHistoricalBinaryStreamClient(string histStreamTopic);


        /// <summary>
        /// Asynchronously sends a command to reload all historical streams associated with the current storage provider.
        /// </summary>
        /// <param name="all">True to reload all historical streams; false to reload only the specified stream.</param>
        /// <param name="storageGuid">The unique identifier of the storage to reload historical streams from. The default value is used if not specified.</param>
        /// <param name="topic">The topic name of the historical stream to reload. Specify null or empty to reload streams for all topics.</param>
        /// <param name="systemID">The system identifier used to filter the historical streams to reload. Specify null or empty to not filter by system.</param>
        /// <param name="layout">The symbol layout identifier of the historical stream to reload. Specify null or empty to not filter by layout.</param>
        /// <param name="alias">An alternative name for the historical stream to reload. Specify null or empty to not use an alias for filtering.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendReloadHistoricalStreamsCmdAsync(bool all, Guid storageGuid = default(Guid), string topic = null,
                                                      string systemID = null, string layout = null,
                                                      string alias = null);


        /// <summary>
        /// Asynchronously sends a command to reload historical streams using the specified reload command data.
        /// </summary>
        /// <param name="cmd">The reload historical streams command containing the parameters and options for the operation. Cannot be null.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendReloadHistoricalStreamsCmdAsync(TcIoTAlySPReloadHistStreams_Cmd cmd);


        /// <summary>
        /// Asynchronously sends the provided device instance description.
        /// </summary>
        /// <param name="desc">The device instance description to send. Cannot be null.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendDeviceInstanceDescriptionAsync(TcIoTAlySPInstance_Desc desc);


        /// <summary>
        /// Asynchronously sends the raw device instance description data.
        /// </summary>
        /// <param name="desc">A byte array representing the device instance description to send. Cannot be null or empty.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendDeviceInstanceDescriptionAsync(byte[] desc);


        /// <summary>
        /// Asynchronously sends a command to retrieve historical data for the specified topic and symbol layout within a given time range.
        /// </summary>
        /// <param name="topic">The topic for which to retrieve historical data. Cannot be null.</param>
        /// <param name="symLayout">The unique identifier of the symbol memory layout associated with the topic.</param>
        /// <param name="recID">The record identifier to retrieve. Specify the identifier of the record to be fetched.</param>
        /// <param name="startTimestamp">The start time of the historical data range, as a Unix timestamp in nanoseconds. To retrieve data only for a specific timestamp, use the same value for both start and end timestamps.</param>
        /// <param name="endTimestamp">The end time of the historical data range, as a Unix timestamp in nanoseconds. To retrieve data only for a specific timestamp, use the same value for both start and end timestamps.</param>
        /// <param name="resultTopic">The optional result topic for the returning historical data. Defaults to the value of the ResultTopic command property if not specified.</param>
        /// <param name="dataFormat">The format in which the historical data should be returned.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendGetHistoricalDataCmdAsync(string topic, Guid symLayout, long recID, long startTimestamp,
                                                long endTimestamp, string resultTopic,
                                                RawDataFormat dataFormat);


        /// <summary>
        /// Asynchronously sends a command to retrieve historical data for the specified topic and symbol layout within a given time range, with optional filtering.
        /// </summary>
        /// <param name="topic">The topic for which to retrieve historical data. Cannot be null.</param>
        /// <param name="symLayout">The unique identifier of the symbol memory layout associated with the topic.</param>
        /// <param name="symMode">Specify the historical stream mode to define how the historical stream is created.</param>
        /// <param name="symbols">Optional list of historical symbols to be included in the historical stream, only used with SymMode.Custom.</param>
        /// <param name="recID">The record identifier to retrieve. Specify the identifier of the record to be fetched.</param>
        /// <param name="startTimestamp">The start time of the historical data range, as a Unix timestamp in nanoseconds. To retrieve data only for a specific timestamp, use the same value for both start and end timestamps.</param>
        /// <param name="endTimestamp">The end time of the historical data range, as a Unix timestamp in nanoseconds. To retrieve data only for a specific timestamp, use the same value for both start and end timestamps.</param>
        /// <param name="resultTopic">The optional result topic for the returning historical data. Defaults to the value of the ResultTopic command property if not specified.</param>
        /// <param name="dataFormat">The format in which the historical data should be returned.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendGetHistoricalDataCmdAsync(string topic, Guid symLayout, SymbolMode symMode,
                                                List<HistoricalSymbol> symbols, long recID, long startTimestamp,
                                                long endTimestamp, string resultTopic, RawDataFormat dataFormat);


        /// <summary>
        /// Asynchronously sends a command to retrieve historical data for a specified topic, system ID, and layout, within a given time range.
        /// </summary>
        /// <param name="topic">The topic for which to retrieve historical data. Cannot be null.</param>
        /// <param name="symLayout">The unique identifier of the symbol memory layout associated with the topic.</param>
        /// <param name="systemID">An optional system identifier to specify the source system. Can be left empty to consider all systems with matching topic.</param>
        /// <param name="recID">The record identifier to retrieve. Specify the identifier of the record to be fetched.</param>
        /// <param name="startTimestamp">The start time of the historical data range, as a Unix timestamp in nanoseconds. To retrieve data only for a specific timestamp, use the same value for both start and end timestamps.</param>
        /// <param name="endTimestamp">The end time of the historical data range, as a Unix timestamp in nanoseconds. To retrieve data only for a specific timestamp, use the same value for both start and end timestamps.</param>
        /// <param name="resultTopic">The optional result topic for the returning historical data. Defaults to the value of the ResultTopic command property if not specified.</param>
        /// <param name="dataFormat">The format in which the historical data should be returned.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendGetHistoricalDataCmdAsync(string topic, Guid symLayout, string systemID, int recID,
                                                long startTimestamp, long endTimestamp, string resultTopic,
                                                RawDataFormat dataFormat);


        /// <summary>
        /// Asynchronously sends a command to retrieve historical data for the specified topic, system ID, and symbol layout within a given time range and with optional symbol filtering.
        /// </summary>
        /// <param name="topic">The topic for which to retrieve historical data. Cannot be null.</param>
        /// <param name="symLayout">The unique identifier of the symbol memory layout associated with the topic.</param>
        /// <param name="systemID">An optional system identifier to specify the source system. Can be left empty to consider all systems with matching topic.</param>
        /// <param name="symMode">Specify the historical stream mode to define how the historical stream is created.</param>
        /// <param name="symbols">Optional list of historical symbols to be included in the historical stream, only used with SymMode.Custom.</param>
        /// <param name="recID">The record identifier to retrieve. Specify the identifier of the record to be fetched.</param>
        /// <param name="startTimestamp">The start time of the historical data range, as a Unix timestamp in nanoseconds. To retrieve data only for a specific timestamp, use the same value for both start and end timestamps.</param>
        /// <param name="endTimestamp">The end time of the historical data range, as a Unix timestamp in nanoseconds. To retrieve data only for a specific timestamp, use the same value for both start and end timestamps.</param>
        /// <param name="resultTopic">The optional result topic for the returning historical data. Defaults to the value of the ResultTopic command property if not specified.</param>
        /// <param name="dataFormat">The format in which the historical data should be returned.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendGetHistoricalDataCmdAsync(string topic, Guid symLayout, string systemID, SymbolMode symMode,
                                                List<HistoricalSymbol> symbols, long recID, long startTimestamp,
                                                long endTimestamp, string resultTopic, RawDataFormat dataFormat);


        /// <summary>
        /// Asynchronously sends a command to retrieve historical data based on the specified parameters.
        /// </summary>
        /// <param name="cmd">The command payload containing the parameters for retrieving historical data. Cannot be null.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendGetHistoricalDataCmdAsync(TcIoTAlySPGetHistorical_Cmd cmd);


        /// <summary>
        /// Asynchronously sends the specified set historical properties command to modify or configure historical data settings.
        /// </summary>
        /// <param name="cmd">The command containing the properties and parameters to be applied to historical data. Cannot be null.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendSetHistoricalPropertiesCmdAsync(TcIoTAlySPSetHistoricalProperties_Cmd cmd);


        /// <summary>
        /// Asynchronously sends a command to update the state of a historical data retrieval operation.
        /// </summary>
        /// <param name="resultTopic">The topic to which the result of the command will be published. Cannot be null or empty.</param>
        /// <param name="state">The new state to apply to the historical data operation.</param>
        /// <param name="sendDuration_ms">The duration, in milliseconds, for which data should be sent before switching to target state.</param>
        /// <param name="restartTimestamp">The timestamp, in Unix epoch format, indicating the point from which data retrieval should restart.Use 0 to resume from last processed sample. Use a valid client timestamp to resume from a specific historical sample. Use -1 to enforce a full reload of all samples starting from the beginning.</param>
        /// <param name="maxSampleCount">The maximum number of samples to include in all remaining packages. A value of 0 means no limit.</param>
        /// <param name="maxPackageSize_kb">The maximum size, in kilobytes, of each data package that can be sent. A value of 0 means no limit.</param>
        /// <param name="userSampleTime">The user-defined sample time, in Unix epoch format to overwrite the default time of each sample.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendSetGetHistoricalDataStateCmdAsync(
            string resultTopic, TcIoTAlySPSetGetHistoricalState state, int sendDuration_ms, long restartTimestamp,
            uint maxSampleCount, int maxPackageSize_kb, long userSampleTime);


        /// <summary>
        /// Asynchronously updates the state of a historical data transfer session using the specified command.
        /// </summary>
        /// <param name="cmd">The command containing parameters and state information to apply to the historical data transfer session. Cannot be null.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendSetGetHistoricalDataStateCmdAsync(TcIoTAlySPSetGetHistoricalState_Cmd cmd);


        /// <summary>
        /// Asynchronously sends a request to initiate recording of data with the specified configuration.
        /// </summary>
        /// <remarks>The method constructs and sends a command to start data recording, specifying all
        /// provided parameters. The recording process will use the supplied symbol layout and will only include
        /// symbols if specified. This method is suitable for scenarios where precise control over recording parameters
        /// is required.</remarks>
        /// <param name="recMode">The mode in which data should be recorded.</param>
        /// <param name="alias">An alias used to identify the recording session.</param>
        /// <param name="dataFormat">The format in which the recorded data will be saved.</param>
        /// <param name="duration">The duration, in seconds, for which data will be recorded.</param>
        /// <param name="recorder">The unique identifier of the recorder instance responsible for capturing the data.</param>
        /// <param name="recorderAlias">A human-readable alias for the recorder instance.</param>
        /// <param name="recName">The name to assign to the recording.</param>
        /// <param name="symLayout">The unique identifier of the symbol layout to use for the recording.</param>
        /// <param name="topic">The topic under which the recorded data will be published.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendRecordDataCmdAsync(RecordMode recMode, string alias, RawDataFormat dataFormat, int duration,
                                         Guid recorder, string recorderAlias, string recName, Guid symLayout,
                                         string topic);


        /// <summary>
        /// Asynchronously sends a request to initiate recording of data with the specified configuration.
        /// </summary>
        /// <remarks>The method constructs and sends a command to start data recording, specifying all
        /// provided parameters.</remarks>
        /// <param name="recMode">The mode in which data should be recorded.</param>
        /// <param name="alias">An alias used to identify the recording session.</param>
        /// <param name="dataFormat">The format in which the recorded data will be saved.</param>
        /// <param name="duration">The duration, in seconds, for which data will be recorded.</param>
        /// <param name="recorder">The unique identifier of the recorder instance responsible for capturing the data.</param>
        /// <param name="recorderAlias">A human-readable alias for the recorder instance.</param>
        /// <param name="topic">The topic under which the recorded data will be published.</param>
        /// <param name="recName">The name to assign to the recording.</param>
        /// <param name="mode">Specify the recording mode to determine which symbols should be included in the recording.</param>
        /// <param name="symLayout">The unique identifier of the symbol layout to use for the recording.</param>
        /// <param name="symbols">Optional list of symbols to be included in the recording, only used with SymMode.Custom.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendRecordDataCmdAsync(RecordMode recMode, string alias, RawDataFormat dataFormat, int duration,
                                         Guid recorder, string recorderAlias, string topic,string recName, SymbolMode mode,
                                         Guid symLayout, List<HistoricalSymbol> symbols);


        /// <summary>
        /// Asynchronously sends a command to control the cleanup of resources using the specified command payload.
        /// </summary>
        /// <param name="cmd">The command payload containing instructions or parameters for the cleanup operation. Cannot be null.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendCleanupControlCmdAsync(TcIoTAlySPCleanupControl_Cmd cmd);


        /// <summary>
        /// Asynchronously sends an information command of the specified type to the storage provider and returns the result.
        /// </summary>
        /// <param name="type">The type of information command to send. This parameter specifies the category of information requested.</param>
        /// <param name="resultTopic">The topic to which the result should be sent.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendInfoCmdAsync(AlySPInfoType type, string resultTopic);


        /// <summary>
        /// Asynchronously sends an information command of the specified type to the storage provider and returns the result.
        /// </summary>
        /// <param name="type">The type of information command to send. This parameter specifies the category of information requested.</param>
        /// <param name="resultTopic">The topic to which the result should be sent.</param>
        /// <param name="parameter">Optional (key - value) pairs that customize the information command, such as filters or options. If no parameters are provided, the command uses default settings.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendInfoCmdAsync(AlySPInfoType type, string resultTopic, params KeyValuePair<string, string>[] parameter);


        /// <summary>
        /// Asynchronously sends a command to retrieve information from the AnalyticsStorage.
        /// </summary>
        /// <param name="cmd">The information command containing the request parameters to be processed by AnalyticsStorage. Cannot be null.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendInfoCmdAsync(TcIoTAlySPInfo_Cmd cmd);


        /// <summary>
        /// Asynchronously queries messages from AnalyticsStorage using the specified service type and returns the result.
        /// </summary>
        /// <param name="service">MessageService to specify what messages are returned.</param>
        /// <param name="msgID">Message ID, can be omitted by passing 0.</param>
        /// <param name="resultTopic">The topic to which the result should be sent.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendMessagesCmdAsync(MessageService service, uint msgID, string resultTopic);


        /// <summary>
        /// Asynchronously retrieves messages using the specified message service command.
        /// </summary>
        /// <param name="cmd">The command object containing parameters that specify how to query and retrieve messages. Cannot be null.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendMessagesCmdAsync(TcIoTAlySPMessages_Cmd cmd);


        /// <summary>
        /// Asynchronously sends a cancel command of the specified type and returns the result.
        /// </summary>
        /// <param name="type">The type of cancel command to send.</param>
        /// <param name="parameter">Optional (key - value) pairs that customize the information command, such as filters or options. If no parameters are provided, the command uses default settings.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendCancelCmdAsync(CancelType type, params string[] parameter);


        /// <summary>
        /// Asynchronously sends a cancel command of the specified type to AnalyticsStorage and returns the result.
        /// </summary>
        /// <param name="type">The type of cancel command to send.</param>
        /// <param name="parameter">A list of parameters associated with the cancel operation. The parameters must be provided as the required type for the specified cancel type.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendCancelCmdAsync(CancelType type, List<string> parameter);


        /// <summary>
        /// Asynchronously sends a cancel command to AnalyticsStorage using the specified cancellation parameters.
        /// </summary>
        /// <param name="cmd">The command object containing the cancellation details and identifiers. Cannot be null.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendCancelCmdAsync(TcIoTAlySPCancel_Cmd cmd);


        /// <summary>
        /// Asynchronously sends a command to delete records from storage based on the specified type, layout, record identifiers, and topic.
        /// </summary>
        /// <remarks>This method is typically used to remove data from storage based on the supplied
        /// criteria. Ensure that the provided parameters are valid and that appropriate permissions are in place for
        /// deletion operations.</remarks>
        /// <param name="type">The type of delete command to be executed.</param>
        /// <param name="symLayout">The unique identifier that specifies the symbol layout associated with the records to be deleted.</param>
        /// <param name="records">A list of record identifiers to be deleted. Each identifier corresponds to a Record ID that should be removed from the storage.</param>
        /// <param name="topic">The topic name associated with the records to be deleted. Specifies the context or category of the records.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendDeleteStorageCmdAsync(DeleteCmdType type, Guid symLayout, List<long> records, string topic);


        /// <summary>
        /// Asynchronously sends a command to delete records from storage based on the specified type, layout, record identifiers, topic and system ID.
        /// </summary>
        /// <remarks>This method is typically used to remove data from storage based on the supplied
        /// criteria. Ensure that the provided parameters are valid and that appropriate permissions are in place for
        /// deletion operations.</remarks>
        /// <param name="type">The type of delete command to be executed.</param>
        /// <param name="symLayout">The unique identifier that specifies the symbol layout associated with the records to be deleted.</param>
        /// <param name="records">A list of record identifiers to be deleted. Each identifier corresponds to a Record ID that should be removed from the storage.</param>
        /// <param name="topic">The topic name associated with the records to be deleted. Specifies the context or category of the records.</param>
        /// <param name="systemID">The system identifier associated with the records to be deleted? Specifies the system source.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendDeleteStorageCmdAsync(DeleteCmdType type, Guid symLayout, List<long> records, string topic, string systemID);


        /// <summary>
        /// Asynchronously sends a delete command to remove storage using the specified command parameters.
        /// </summary>
        /// <remarks>This method initiates an asynchronous operation to delete storage resources as
        /// specified by the command. Ensure that the provided command contains valid parameters to avoid unintended
        /// deletions.</remarks>
        /// <param name="cmd">The command containing the storage deletion instructions and parameters.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendDeleteStorageCmdAsync(TcIoTAlySPDeleteStorage_Cmd cmd);


        /// <summary>
        /// Asynchronously sends a command to read records from a stream with the specified parameters.
        /// </summary>
        /// <param name="streamTopic">The topic of the stream from which records are to be read.</param>
        /// <param name="streamSystemID">Optional system identifier for the stream. Use when not unambiguous via topic only.</param>
        /// <param name="streamLayout">Unique symbol layout identifier associated with the stream records.</param>
        /// <param name="recordStartIndex">The zero-based index specifying the starting position of the records to read. Cannot be negative.</param>
        /// <param name="maxRecordCount">The maximum number of records to read. Must be a positive integer.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendReadStreamRecordsCmdAsync(string streamTopic, string streamSystemID, Guid streamLayout,
                                                int recordStartIndex, int maxRecordCount);


        /// <summary>
        /// Asynchronously sends a command to read records from a specified stream using the provided stream record command.
        /// </summary>
        /// <remarks>Ensure that the ReadStreamRecordsCmd parameter is properly initialized with the
        /// correct stream identifier and any required filters before calling this method.</remarks>
        /// <param name="cmd">The command object containing the details of the stream and filters for reading records. Cannot be null.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendReadStreamRecordsCmdAsync(TcIoTAlySPReadStreamRecords_Cmd cmd);



        /// <summary>
        /// Asynchronously subscribes to notifications for rule engine pipelines.
        /// </summary>
        /// <returns>The result of the notification registration operation which indicates success or failure type.</returns>
        Task<int> AddRuleEnginePipelinesNotificationAsync();


        /// <summary>
        /// Asynchronously subscribes to notifications for rule engine messages.
        /// </summary>
        /// <returns>The result of the notification registration operation which indicates success or failure type.</returns>
        Task<int> AddRuleEngineMessagesNotificationAsync();


        /// <summary>
        /// Asynchronously subscribes to broker-related notifications.
        /// </summary>
        /// <returns>The result of the notification registration operation which indicates success or failure type.</returns>
        Task<int> AddBrokerNotificationAsync();


        /// <summary>
        /// Asynchronously adds a notification registration for recording templates to AnalyticsStorage.
        /// </summary>
        /// <returns>The result of the notification registration operation which indicates success or failure type.</returns>
        Task<int> AddRecordingTemplateNotificationAsync();


        /// <summary>
        /// Asynchronously adds a notification registration for auto-start recording settings to AnalyticsStorage.
        /// </summary>
        /// <returns>The result of the notification registration operation which indicates success or failure type.</returns>
        Task<int> AddAutoStartRecordingNotificationAsync();


        /// <summary>
        /// Asynchronously adds a notification registration for active historical data to AnalyticsStorage.
        /// </summary>
        /// <returns>The result of the notification registration operation which indicates success or failure type.</returns>
        Task<int> AddActiveHistoricalDataNotificationAsync();


        /// <summary>
        /// Adds notifications for cleanup services asynchronously.
        /// </summary>
        /// <remarks>This method should be called when initializing or updating cleanup service
        /// subscriptions. The returned value may represent a notification identifier or status code as defined by the
        /// underlying implementation.</remarks>
        /// <returns>The result of the notification registration operation which indicates success or failure type.</returns>
        Task<int> AddCleanupServiceNotificationAsync();


        /// <summary>
        /// Asynchronously adds a notification for storage description updates.
        /// </summary>
        /// <remarks>Use this method to register for notifications about changes to storage
        /// descriptions. The notification topic is constructed based on the current main topic, storage provider name,
        /// and provider GUID. Ensure that these properties are set before calling this method.</remarks>
        /// <returns>The result of the notification registration operation which indicates success or failure type.</returns>
        Task<int> AddStorageDescNotificationAsync();


        /// <summary>
        /// Asynchronously unsubscribes from rule engine pipeline notifications.
        /// </summary>
        /// <returns>A task that represents the asynchronous unsubscribe operation.</returns>
        Task DeleteRuleEnginePipelinesNotificationAsync();


        /// <summary>
        /// Asynchronously unsubscribes from rule engine message notifications.
        /// </summary>
        /// <returns>A task that represents the asynchronous unsubscribe operation.</returns>
        Task DeleteRuleEngineMessagesNotificationAsync();


        /// <summary>
        /// Asynchronously unsubscribes from the broker notification.
        /// </summary>
        /// <returns>A task that represents the asynchronous unsubscribe operation.</returns>
        Task DeleteBrokerNotificationAsync();


        /// <summary>
        /// Asynchronously unsubscribes from the recording template notification.
        /// </summary>
        /// <returns>A task that represents the asynchronous unsubscribe operation.</returns>
        Task DeleteRecordingTemplateNotificationAsync();


        /// <summary>
        /// Asynchronously unsubscribes from the auto-start recording notification.
        /// </summary>
        /// <returns>A task that represents the asynchronous unsubscribe operation.</returns>
        Task DeleteAutoStartRecordingNotificationAsync();


        /// <summary>
        /// Asynchronously unsubscribes from the active historical data notification.
        /// </summary>
        /// <returns>A task that represents the asynchronous unsubscribe operation.</returns>
        Task DeleteActiveHistoricalDataNotificationAsync();


        /// <summary>
        /// Deletes the cleanup service notification asynchronously.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation. The task completes when the notification is removed.</returns>
        Task DeleteCleanupServiceNotificationAsync();


        /// <summary>
        /// Asynchronously deletes the storage description notification.
        /// </summary>
        /// <returns>A task that represents the asynchronous delete operation.</returns>
        Task DeleteStorageDescNotificationAsync();


        /// <summary>
        /// Asynchronously sends a command to the rule engine pipeline.
        /// </summary>
        /// <param name="cmd">The command object containing the rule engine pipeline instructions and parameters. Cannot be null.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendRuleEnginePipelineCmdAsync(TcIoTAlySPRuleEnginePipeline_Cmd cmd);


        /// <summary>
        /// Sends a command to update the information about message brokers.
        /// </summary>
        /// <remarks>The command is sent asynchronously.
        /// The result indicates whether the information was updated successfully or if an error occurred.
        /// All broker configurations are updated with the new information.
        /// If a key already exists, it will be updated. If a target ID already exists, it will be updated.</remarks>
        /// <param name="cmd">The command containing the updated information about the message brokers.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendBrokerInfoCommandAsync(TcIoTAlySPUpdateBrokerInfo_Cmd cmd);


        /// <summary>
        /// Sends a recording template command asynchronously.
        /// </summary>
        /// <param name="cmd">The recording template command to be sent.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendRecordingTemplateCommandAsync(TcIoTAlySPRecordingTemplate_Cmd cmd);


        /// <summary>
        /// Sends an automatic start recording command asynchronously.
        /// </summary>
        /// <param name="cmd">The automatic start recording command to be sent.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendAutoStartRecordingCommandAsync(TcIoTAlySPAutoStartRecording_Cmd cmd);


        /// <summary>
        /// Sends a command to retrieve the rule engine pipeline configuration.
        /// </summary>
        /// <param name="cmd">The rule engine pipeline command containing configuration details.</param>
        /// <param name="key">The key to identify the configuration type.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendRuleEnginePipelineGetConfigCmdAsync(TcIoTAlySPRuleEnginePipeline_Cmd cmd, string key);


        /// <summary>
        /// Sends a command to get target info for the specified broker and topic.
        /// </summary>
        /// <param name="broker">The Guid of the broker.</param>
        /// <param name="topic">The topic for which target info is requested.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        Task<int> SendGetTargetInfoServiceCmdAsync(Guid broker, string topic);
    }
}
