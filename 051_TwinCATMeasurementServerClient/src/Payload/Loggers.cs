using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Logger that publishes its symbols to an ADS device.
/// </summary>
[XmlType("AdsLogger")]
[JsonObject("AdsLogger")]
public class AdsLogger : Logger_Base
{
    [PropertyOrder(9)]
    public uint AdsFlags { get; set; }

    [PropertyOrder(10)]
    public AdsAmsAddr Addr { get; set; } = new AdsAmsAddr();

    [PropertyOrder(11)]
    public string PubSymbolsName { get; set; } = string.Empty;

    [PropertyOrder(12)]
    public string PubStreamDescName { get; set; } = string.Empty;

    [PropertyOrder(13)]
    public string PubDeviceDescName { get; set; } = string.Empty;
}

/// <summary>
/// Logger that publishes its symbols as a binary data stream over MQTT.
/// </summary>
[XmlType("MqttLogger")]
[JsonObject("MqttLogger")]
public class MqttLogger : Logger_Base
{
    [PropertyOrder(9)]
    public uint MqttFlags { get; set; }

    [PropertyOrder(10)]
    public uint Backoff { get; set; }

    [PropertyOrder(11)]
    public uint MqttClientOid { get; set; }

    [PropertyOrder(12)]
    public uint SamplesPerBuffer { get; set; }

    [PropertyOrder(13)]
    public uint CompressionWidth { get; set; }

    [PropertyOrder(14)]
    public AdsVersion FormatVersion { get; set; } = new AdsVersion();

    [PropertyOrder(15)]
    public string StreamDescription { get; set; } = string.Empty;

    [PropertyOrder(16)]
    public Mqtt MqttConfig { get; set; } = new Mqtt();
}

/// <summary>
/// MQTT logger that publishes JSON.
/// </summary>
[XmlType("MqttJsonLogger")]
[JsonObject("MqttJsonLogger")]
public class MqttJsonLogger : MqttLogger
{
}

/// <summary>Logger into a store of the session.</summary>
public class StoreLogger : Logger_Base
{
}

/// <summary>Logger into the storage provider.</summary>
public class StorageProviderLogger : Logger_Base
{
}

/// <summary>Logger to an OPC UA server.</summary>
public class OpcUaLogger : Logger_Base
{
}

/// <summary>Logger into a TDMS file.</summary>
public class TdmsLogger : Logger_Base
{
}

#region Create indications

[XmlType("CreateAdsLoggerInd")]
[JsonObject("CreateAdsLoggerInd")]
public class CreateAdsLoggerIndication : KernelObjectIndicationPayload
{
    [PropertyOrder(11)]
    public AdsLogger AdsLogger { get; set; }

    public CreateAdsLoggerIndication() : this(new AdsLogger()) { }

    public CreateAdsLoggerIndication(AdsLogger logger) => AdsLogger = logger;
}

[XmlType("CreateAlyFileLoggerInd")]
[JsonObject("CreateAlyFileLoggerInd")]
public class CreateAnalyticsFileLoggerIndication : KernelObjectIndicationPayload
{
    [PropertyOrder(11)]
    public AnalyticsFileLogger AnalyticsFileLogger { get; set; }

    public CreateAnalyticsFileLoggerIndication() : this(new AnalyticsFileLogger()) { }

    public CreateAnalyticsFileLoggerIndication(AnalyticsFileLogger logger) => AnalyticsFileLogger = logger;
}

#endregion
