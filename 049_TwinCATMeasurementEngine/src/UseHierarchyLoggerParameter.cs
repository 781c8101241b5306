/*
 * Builds the boolean useHierarchy parameter, marked NeedDisconnect; Create is the only way to make
 * one. LoggerModule subscribes to its value writes and parses each one into UseFullNameResolution.
 */
namespace TwinCAT.Measurement.Engine;
internal class UseHierarchyLoggerParameter : LoggerParameter
{
    public static ILoggerParameter Create(Environment env, uint moduleId)
    {
        var prop = new ReflectionProperty("useHierarchy", typeof(bool).FullName);
        prop.AddProperty("Usage", "Show");
        prop.AddProperty("Category", "Boolean");
        prop.AddProperty("DisplayName", "Use project hierarchy");
        prop.AddProperty("Description", "This logger module will include the project structure into the logged symbol name.");
        prop.AddProperty("NeedDisconnect", "true");

        return new UseHierarchyLoggerParameter(env, moduleId, prop);
    }

    private UseHierarchyLoggerParameter(Environment env, uint moduleId, IReflectionProperty prop)
        : base(env, moduleId, prop)
    {
    }
}
