/*
 * Maps a logger name or payload type to the object needed at each step of building a logger: the
 * payload, its config, the symbol creator, the runtime creation indication, the runtime create
 * call and the engine module. CreateCreateIndication and CreateLoggerObject must pick the same
 * branch for a payload, because the indication built by the first is cast in the second. Only the
 * Ads, MqttJson, Mqtt and AnalyticsFile payloads get through both. Names and types that are not
 * handled throw NotImplementedException.
 */
namespace TwinCAT.Measurement.Engine;

internal static class LoggerFactory
{
    public static Logger_Base CreateLogger(string name)
    {
        switch (name)
        {
            case "MqttLogger":
                return new MqttLogger();
            case "MqttJsonLogger":
                return new MqttJsonLogger();
            case "AnalyticsFileLogger":
                return new AnalyticsFileLogger();
            case "AdsLogger":
                return new AdsLogger();
            default:
                // Names are matched exactly and case-sensitively, so any other spelling lands
                // here.
                throw new NotImplementedException("Type is not implemented.");
        }
    }

    public static CommLoggerConfig CreateConfig(string name, string title, uint taskId)
    {
        // The payload is a fresh default instance of the named type; stored settings replace it
        // later.
        var logger = LoggerFactory.CreateLogger(name);
        return new CommLoggerConfig(title, taskId)
        {
            LoggerPayload = logger
        };
    }

    public static ICustomSymbolCreator CreateSymbolCreator(Logger_Base loggertype, Environment env, uint moduleId)
    {
        // Ads payloads get the creator that adds a target-variable parameter to each input
        // pointer; every other payload gets the plain creator.
        if ((loggertype as AdsLogger) != null)
        {
            return new LoggerSymbolsCreatorAds(env, moduleId);
        }
        return new LoggerSymbolsCreator(env, moduleId);
    }

    public static KernelObjectIndicationPayload CreateCreateIndication(Logger_Base loggerPayload)
    {
        if (loggerPayload is AdsLogger adsLogger)
            return new CreateAdsLoggerIndication(adsLogger);

        // MqttJsonLogger is tested before MqttLogger, so a payload that matches both gets the JSON
        // indication.
        if (loggerPayload is MqttJsonLogger mqttJsonLogger)
            return new CreateMqttJsonLoggerIndication(mqttJsonLogger);

        if (loggerPayload is MqttLogger mqttLogger)
            return new CreateMqttLoggerIndication(mqttLogger);

        if (loggerPayload is AnalyticsFileLogger analyticsFileLogger)
            return new CreateAnalyticsFileLoggerIndication(analyticsFileLogger);

        // Both the listed types and any unlisted type end in the same exception.
        if (loggerPayload is CsvLogger ||
            loggerPayload is DBServerLogger ||
            loggerPayload is Hdf5Logger ||
            loggerPayload is HttpLogger ||
            loggerPayload is MatLogger ||
            loggerPayload is OpcUaLogger ||
            loggerPayload is StoreLogger ||
            loggerPayload is TdmsLogger)
        {
            throw new NotImplementedException("Type is not implemented.");
        }

        throw new NotImplementedException("Type is not implemented.");
    }

    public static ObjectCreateResponse CreateLoggerObject(Environment env, Logger_Base loggerPayload, KernelObjectIndicationPayload indication)
    {
        // Each cast succeeds only if the indication came from CreateCreateIndication for this same
        // payload; a mismatch throws InvalidCastException.
        if (loggerPayload is AdsLogger adsLogger)
            return env.RuntimeClient.CreateAdsLogger((CreateAdsLoggerIndication)indication);

        if (loggerPayload is AnalyticsFileLogger analyticsFileLogger)
            return env.RuntimeClient.CreateAnalyticsFileLogger((CreateAnalyticsFileLoggerIndication)indication);

        if (loggerPayload is MqttJsonLogger mqttJsonLogger)
            return env.RuntimeClient.CreateMqttJsonLogger((CreateMqttJsonLoggerIndication)indication);

        if (loggerPayload is MqttLogger mqttLogger)
            return env.RuntimeClient.CreateMqttLogger((CreateMqttLoggerIndication)indication);

        if (loggerPayload is CsvLogger ||
            loggerPayload is DBServerLogger ||
            loggerPayload is Hdf5Logger ||
            loggerPayload is HttpLogger ||
            loggerPayload is MatLogger ||
            loggerPayload is OpcUaLogger ||
            loggerPayload is StoreLogger ||
            loggerPayload is TdmsLogger)
        {
            throw new NotImplementedException("Type is not implemented.");
        }

        throw new NotImplementedException("Type is not implemented.");
    }

    public static LoggerModule CreateLoggerModule(Environment env, IModuleInfo moduleInfo, uint taskId, byte[] initData)
    {
        // MqttLogger and MqttJsonLogger share one module class. Names that CreateLogger accepts,
        // such as AdsLogger, still throw in the default branch.
        var loggerType = moduleInfo.Name; //equals to logger name.
        switch (loggerType)
        {
            case "MqttLogger":
            case "MqttJsonLogger":
                return new MqttLoggerModule(env, moduleInfo, taskId, initData);
            case "AnalyticsFileLogger":
                return new AnalyticsFileLoggerModule(env, moduleInfo, taskId, initData);
            default:
                throw new NotImplementedException($"Logger module type '{loggerType}' is not implemented.");
        }
    }
}
