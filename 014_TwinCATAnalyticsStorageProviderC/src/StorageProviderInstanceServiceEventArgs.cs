using System;

namespace TwinCAT.Analytics.StorageProvider.Communication
{
    /// <summary>
    /// This class handles the event with returned data from the Analytics Storage Provider Service channel
    /// </summary>
    public class StorageProviderInstanceServiceEventArgs : DataEventArgs
    {
        /// <summary>
        /// Creates a new data event.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="type">Type of Service</param>
        /// <param name="data">UTF-8 encoded JSON content</param>
        public StorageProviderInstanceServiceEventArgs(string sender, ServiceType type, byte[] data) : base(sender, data)
        {
            // Tells handlers how to read the raw Data payload; the base class does no decoding.
            Type = type;
        }

        /// <summary>
        /// The type of service received
        /// </summary>
        public ServiceType Type { get; }

        /// <summary>
        /// Specifies the type of the Method sent to the Analytics Storage Provider
        /// </summary>
        public enum ServiceType
        {
            /// <summary>
            /// The Analytics Storage Provider Service RecordData
            /// </summary>
            Service_RecordData,
            /// <summary>
            /// The Analytics Storage Provider Service Get Historical Data Request
            /// </summary>
            Service_GetHistoricalData,
            /// <summary>
            /// The Analytics Storage Provider Service Get Preprocessed Data Request
            /// </summary>
            Service_GetPreprocessedData,
            /// <summary>
            /// The Analytics Storage Provider Configuration Service 
            /// </summary>
            Service_Configuration,
            /// <summary>
            /// The Analytics Storage Provider Reset Service
            /// </summary>
            Service_Reset,
            /// <summary>
            /// The Analytics Storage Provider Trace Message Service
            /// </summary>
            Service_Messages,
            /// <summary>
            /// The Analytics Storage Provider asks for device information
            /// </summary>
            Service_Info,
            /// <summary>
            /// The Analytics Storage Provider Delete Service
            /// </summary>
            Service_Delete,
            /// <summary>
            /// The Analytics Storage Provider sends log data responses
            /// </summary>
            Service_Logger,
            /// <summary>
            /// The Analytics Storage Provider Cancel Service
            /// </summary>
            Service_Cancel,
            /// <summary>
            /// The Analytics Storage Provider Service for Read Stream Records
            /// </summary>
            Service_ReadStreamRecords,
            /// <summary>
            /// The Analytics Storage Provider Service for Read Historical Streams
            /// </summary>
            Service_ReadHistoricalStreams,
            /// <summary>
            /// The Analytics Storage Provider Service for Get Historical Data state
            /// </summary>
            Service_SetGetHistoricalDataState,
            /// <summary>
            /// The Analytics Storage Provider Service for Reload Hist Streams
            /// </summary>
            Service_ReloadHistStreams,
            /// <summary>
            /// The Analytics Storage Provider Service for Rule Engine Pipeline commands
            /// </summary>
            Service_RuleEnginePipelineCmd,
            /// <summary>
            /// The Analytics Storage Provider Service for Storage control
            /// </summary>
            Service_StorageControlCmd,
            /// <summary>
            /// The Analytics Storage Provider Service for Broker info
            /// </summary>
            Service_BrokerInfoCmd,
            /// <summary>
            /// Template Command Service
            /// </summary>
            Service_RecordingTemplateCmd,
            /// <summary>
            /// Auto Start Recording Command Service
            /// </summary>
            Service_AutoStartRecordingCmd,
            /// <summary>
            /// Target Info
            /// </summary>
            Service_GetTargetInfo,
            /// <summary>
            /// Historical Device
            /// </summary>
            Service_SetHistoricalProperties,
            /// <summary>
            /// Reconnect internal Comm
            /// </summary>
            Service_ReconnectInternalComm,
            /// <summary>
            /// Get system guid history
            /// </summary>
            Service_GetSystemGuidHistory,
            /// <summary>
            /// Delete system guid history
            /// </summary>
            Service_DeleteSystemGuidHistory,
            /// <summary>
            /// Cleanup Command Service
            /// </summary>
            Service_CleanupControlCmd,
        }
    }
}
