/*
 * Builds the numChannels parameter, which adds or removes input channels and starts at the given
 * count (2 by default). The private constructor leaves Create as the only way to make one.
 */
namespace TwinCAT.Measurement.Engine;
internal class NumChannelLoggerParameter : LoggerParameter
{
    public static CustomParameter Create(Environment env, uint moduleId, uint countChannel = 2)
    {
        var prop = new ReflectionProperty("numChannels", typeof(uint).FullName);
        prop.AddProperty("Usage", "Show");
        prop.AddProperty("Category", "AddRemove");
        prop.AddProperty("DisplayName", "Num Channels");
        prop.AddProperty("Description", "Adds or removes input channels.");
        prop.AddProperty("NeedDisconnect", "true");

        var parameter = new NumChannelLoggerParameter(env, moduleId, prop);
        // The count is written as a decimal string, for example "2".
        parameter.WriteValue($"{countChannel}");

        return parameter;
    }

    private NumChannelLoggerParameter(Environment env, uint moduleId, IReflectionProperty prop)
        : base(env, moduleId, prop)
    {
    }
}
