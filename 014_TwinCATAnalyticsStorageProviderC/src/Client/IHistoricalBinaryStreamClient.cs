/*
 * Defines a client contract, built on the base thin-client contract, for requesting and steering
 * historical data from an analytics storage provider and for sending stream, device and symbol
 * descriptions to a storage chosen by a Guid. Consumers follow progress through four events and
 * the HasDescription, HasStarted and HasFinished flags. Every operation comes as a pair: a
 * blocking form returning int and an async form returning Task<int> with the same parameters, so
 * changing one signature means changing its twin.
 */
namespace TwinCAT.Analytics.StorageProvider.Communication.Client;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.IoT.Definition;

public interface IHistoricalBinaryStreamClient
    : ITcIoTBinaryStreamThinClientBase
{
    #region Events
    /// <summary>
    /// Desc_Receive passes data in HistoricalStreamDescEventArgs, while the other three give
    /// subscribers only the sender; all four are nullable, so raising code must cope with having no
    /// subscribers.
    /// </summary>
    event EventHandler<HistoricalStreamDescEventArgs>? Desc_Receive;
    event EventHandler? NewDescription;
    event EventHandler? HistoricalStreamStarted;
    event EventHandler? HistoricalStreamFinished;
    #endregion

    ITcAlyStorageProviderInstanceClient AnalyticsStorageProvider { get;  }

    bool HasDescription { get; }
    bool HasStarted { get; }
    bool HasFinished { get; }
    /// <summary>
    /// Both properties are nullable, so callers must check for null before reading symbol info or
    /// the description.
    /// </summary>
    ITcIoTStream_Symbols? HistoricalStreamSymbolInfo { get; }
    TcIoTAlySPHistoricalStream_Desc? Description { get; }
    /// <summary>
    /// Takes the description as raw bytes, whereas Description exposes it as the typed
    /// TcIoTAlySPHistoricalStream_Desc.
    /// </summary>
    void SetDescription(byte[] description);
    int SendStreamDescription(TcIoTAlySPHistoricalStream_Desc desc);
    Task<int> SendStreamDescriptionAsync(TcIoTAlySPHistoricalStream_Desc desc);

    /// <summary>
    /// The cancel overloads go from no arguments, to a result topic, to a full command object.
    /// </summary>
    int SendCancelCmd();
    Task<int> SendCancelCmdAsync();

    int SendCancelCmd(string resultTopic);
    Task<int> SendCancelCmdAsync(string resultTopic);

    int SendCancelCmd(TcIoTAlySPCancel_Cmd cmd);
    Task<int> SendCancelCmdAsync(TcIoTAlySPCancel_Cmd cmd);

    /// <summary>
    /// The optional parameter is spelled addDataNotificaton, and named arguments must use that
    /// exact spelling; the defaults are maxSampleCount 5000, addDataNotificaton true and
    /// userSampleTime -1.
    /// </summary>
    int GetHistoricalData(int recordID, long startTimestamp, long endTimestamp, uint maxSampleCount = 5000, bool addDataNotificaton = true, int userSampleTime = -1);
    Task<int> GetHistoricalDataAsync(int recordID, long startTimestamp, long endTimestamp, uint maxSampleCount = 5000, bool addDataNotificaton = true, int userSampleTime = -1);
    int GetHistoricalData(int recordID, long startTimestamp, long endTimestamp, string resultTopic, uint maxSampleCount = 5000, bool addDataNotificaton = true, int userSampleTime = -1);
    Task<int> GetHistoricalDataAsync(int recordID, long startTimestamp, long endTimestamp, string resultTopic, uint maxSampleCount = 5000, bool addDataNotificaton = true, int userSampleTime = -1);

    /// <summary>
    /// The List&lt;string&gt; overloads add symbol names; with or without resultTopic, they are
    /// told apart from the ones above by argument types.
    /// </summary>
    int GetHistoricalData(int recordID, long startTimestamp, long endTimestamp, List<string> symbolNames, uint maxSampleCount = 5000, bool addDataNotificaton = true, int userSampleTime = -1);
    Task<int> GetHistoricalDataAsync(int recordID, long startTimestamp, long endTimestamp, List<string> symbolNames, uint maxSampleCount = 5000, bool addDataNotificaton = true, int userSampleTime = -1);
    int GetHistoricalData(int recordID, long startTimestamp, long endTimestamp, List<string> symbolNames, string resultTopic, uint maxSampleCount = 5000, bool addDataNotificaton = true, int userSampleTime = -1);
    Task<int> GetHistoricalDataAsync(int recordID, long startTimestamp, long endTimestamp, List<string> symbolNames, string resultTopic, uint maxSampleCount = 5000, bool addDataNotificaton = true, int userSampleTime = -1);

    /// <summary>
    /// Unlike the overloads above, this one takes recordID as long, adds SymbolMode and
    /// HistoricalSymbol entries, and has no form without resultTopic.
    /// </summary>
    int GetHistoricalData(long recordID, long startTimestamp, long endTimestamp, SymbolMode mode, List<HistoricalSymbol> symbols, string resultTopic, uint maxSampleCount = 5000, bool addDataNotificaton = true, int userSampleTime = -1);
    Task<int> GetHistoricalDataAsync(long recordID, long startTimestamp, long endTimestamp, SymbolMode mode, List<HistoricalSymbol> symbols, string resultTopic, uint maxSampleCount = 5000, bool addDataNotificaton = true, int userSampleTime = -1);

    /// <summary>
    /// With a full command object, only addDataNotificaton is left as a separate option.
    /// </summary>
    int GetHistoricalData(TcIoTAlySPGetHistorical_Cmd cmd, bool addDataNotificaton = true);
    Task<int> GetHistoricalDataAsync(TcIoTAlySPGetHistorical_Cmd cmd, bool addDataNotificaton = true);

    int SetGetHistoricalDataState(TcIoTAlySPSetGetHistoricalState_Cmd cmd);
    Task<int> SetGetHistoricalDataStateAsync(TcIoTAlySPSetGetHistoricalState_Cmd cmd);

    int GetHistoricalData_Pause();
    /// <summary>
    /// In the async names, Async comes before the suffix, as in GetHistoricalDataAsync_Pause and
    /// GetHistoricalDataStateAsync_Update, so search for these exact names.
    /// </summary>
    Task<int> GetHistoricalDataAsync_Pause();

    /// <summary>
    /// The defaults are sendDuration_ms 50, maxSampleCount 5000 and maxPackageSize_kb 200, shared
    /// by Restart and Update below.
    /// </summary>
    int GetHistoricalData_Continue(int sendDuration_ms = 50, uint maxSampleCount = 5000, int maxPackageSize_kb = 200);
    Task<int> GetHistoricalDataAsync_Continue(int sendDuration_ms = 50, uint maxSampleCount = 5000, int maxPackageSize_kb = 200);

    int GetHistoricalData_Stop();
    Task<int> GetHistoricalDataAsync_Stop();

    /// <summary>
    /// Here userSampleTime is a long, while every other method in this contract takes it as an int.
    /// </summary>
    int GetHistoricalData_Restart(long restartTimestamp = -1, int sendDuration_ms = 50, uint maxSampleCount = 5000, int maxPackageSize_kb = 200, long userSampleTime = -1);
    Task<int> GetHistoricalDataAsync_Restart(long restartTimestamp = -1, int sendDuration_ms = 50, uint maxSampleCount = 5000, int maxPackageSize_kb = 200, long userSampleTime = -1);

    int GetHistoricalDataState_Update(int sendDuration_ms = 50, uint maxSampleCount = 5000, int maxPackageSize_kb = 200, int userSampleTime = -1);
    Task<int> GetHistoricalDataStateAsync_Update(int sendDuration_ms = 50, uint maxSampleCount = 5000, int maxPackageSize_kb = 200, int userSampleTime = -1);

    /// <summary>
    /// Each storage send takes storageGuid, and each description kind has a typed form and a byte[]
    /// form.
    /// </summary>
    int SendStorageStreamDescription(TcIoTAlySPHistoricalStream_Desc desc, Guid storageGuid);
    Task<int> SendStorageStreamDescriptionAsync(TcIoTAlySPHistoricalStream_Desc desc, Guid storageGuid);

    int SendStorageStreamDescription(byte[] data, Guid storageGuid);
    Task<int> SendStorageStreamDescriptionAsync(byte[] data, Guid storageGuid);

    int SendStorageDeviceDescription(ITcIoTDevice_Desc desc, Guid storageGuid);
    Task<int> SendStorageDeviceDescriptionAsync(ITcIoTDevice_Desc desc, Guid storageGuid);

    /// <summary>
    /// Device descriptions also accept a string form.
    /// </summary>
    int SendStorageDeviceDescription(string desc, Guid storageGuid);
    Task<int> SendStorageDeviceDescriptionAsync(string desc, Guid storageGuid);

    int SendStorageDeviceDescription(byte[] desc, Guid storageGuid);
    Task<int> SendStorageDeviceDescriptionAsync(byte[] desc, Guid storageGuid);

    int SendStorageStreamSymbolInfo(ITcIoTStream_Symbols symbolInfo, Guid storageGuid);
    Task<int> SendStorageStreamSymbolInfoAsync(ITcIoTStream_Symbols symbolInfo, Guid storageGuid);

    int SendStorageStreamSymbolInfo(byte[] symbolInfo, Guid storageGuid);
    Task<int> SendStorageStreamSymbolInfoAsync(byte[] symbolInfo, Guid storageGuid);
}
