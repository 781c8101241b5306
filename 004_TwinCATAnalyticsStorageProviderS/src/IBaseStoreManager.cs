/*
 * Contract for storing, reading and resetting property sets that are attached to recordings and
 * records by their numeric ids. Each group pairs a setter with a getter and a reset. Historical
 * property objects go on recordings and records, logger and stream key/value dictionaries go on
 * records, and device dictionaries go on recordings. One further call applies runtime changes of
 * system alias and location.
 */
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public interface IBaseStoreManager
    {
        #region Store Properties on TimeSpan/ History objects
        /// <summary>
        /// Recording properties and the per-symbol list are set in one call but read back through
        /// two separate getters.
        /// </summary>
        void SetHistoricalPropertiesOfRecording(long recordingID, TcIoTAlySP_PropertyObject recordingProperties, List<TcIoTAlySP_SymbolPropertyObject> symbolProperties);
        void ResetHistoricalPropertiesOfRecording(long recordingID);
        void SetHistoricalPropertiesOfRecord(long recordID, TcIoTAlySP_PropertyObject recordProperties);
        void ResetHistoricalPropertiesOfRecord(long recordID);

        TcIoTAlySP_PropertyObject GetHistoricalPropertiesOfRecording(long recordingID);
        List<TcIoTAlySP_SymbolPropertyObject> GetHistoricalSymbolPropertiesOfRecording(long recordingID);
        TcIoTAlySP_PropertyObject GetHistoricalPropertiesOfRecord(long recordID);
        #endregion

        #region Store Properties on Logger Specific objects
        void SetLoggerPropertiesOfRecord(long recordID, Dictionary<string, string> loggerProperties);
        Dictionary<string, string> GetLoggerPropertiesOfRecord(long recordID);
        void ResetLoggerPropertiesOfRecord(long recordID);
        #endregion


        #region Store Properties on TimeSeries objects
        void SetStreamPropertiesOfRecord(long recordID, Dictionary<string, string> streamProperties);
        Dictionary<string, string> GetStreamPropertiesOfRecord(long recordID);
        void ResetStreamPropertiesOfRecord(long recordID);
        #endregion


        #region Store Properties on History/TimeSpan objects
        void SetDevicePropertiesOfRecording(long storageID, Dictionary<string, string> deviceProperties);
        Dictionary<string, string> GetDevicePropertiesOfRecording(long storageID);
        void ResetDevicePropertiesOfRecording(long storageID);
        #endregion

        #region Update Runtime Changes

        /// <summary>
        /// Takes both ids, so the update targets one record inside one recording.
        /// </summary>
        void UpdateRuntimeMetadata(long recordingID, long recordID, string systemIDAlias, LocationInfo locationInfo);

        #endregion
    }
}
