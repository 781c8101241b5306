/*
 * Runtime content object of a logger module. It holds the config, gives itself a unique title and
 * creates the runtime object. To do so it builds an indication for the payload type and passes it
 * to the factory. On a license error it records ErrorInfo and retries creation in the
 * PreOperational state.
 */
using TwinCAT.Ads;
namespace TwinCAT.Measurement.Engine;

internal class MOC_CommLogger : MeasurementObjectContent<IPayloadContent>
{
    private static int _InstanceCounter = 0;

    public CommLoggerConfig Config { get; set; }

    public ModuleErrorInfo ErrorInfo { get; private set; }

    internal MOC_CommLogger(CommLoggerConfig config) : base(config.TaskId)
    {
        Config = config;

        // The counter is shared by all instances, and Interlocked keeps each number unique across
        // threads, for example "MqttLogger_Comm_3".
        Title = $"{config.Title}_Comm_{Interlocked.Increment(ref _InstanceCounter)}";
    }

    private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
    {
        var indication = LoggerFactory.CreateCreateIndication(this.Config.LoggerPayload);
        indication.TaskId = Task;
        indication.Name = Title;
        indication.ObjectState = ObjectStateConverter.ToClientState(initialState);

        try
        {
            return LoggerFactory.CreateLoggerObject(env, Config.LoggerPayload, indication);
        }
        catch (AdsErrorException ex) when (ex.IsLicenseError())
        {
            // The same call is retried once, in PreOperational state; errors other than license
            // errors, and a failure of the retry, propagate.
            ErrorInfo = new ModuleErrorInfo(ModuleError.LicenseError, (int)ex.ErrorCode, ex.Message);
            indication.ObjectState = TwinCAT.Measurement.Server.Client.ObjectState.PreOperational;
            return LoggerFactory.CreateLoggerObject(env, Config.LoggerPayload, indication);
        }
    }

    internal void RefreshConfig(Environment env, Logger_Base loggerConfig)
    {
        // The payload is replaced first, so that UpdateConfig sends the new one.
        Config.LoggerPayload = loggerConfig;

        UpdateConfig(env);
    }

    private protected override IPayloadContent BuildCreationPayload(Environment env)
    {
        // Creation uses the live payload object held by the config.
        return Config.LoggerPayload;
    }
}
