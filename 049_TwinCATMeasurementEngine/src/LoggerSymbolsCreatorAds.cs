/*
 * For ADS loggers, each new input pointer also gets a string parameter that names its target
 * variable. The parameter is attached to the pointer and returned with the base members.
 */
namespace TwinCAT.Measurement.Engine;
internal class LoggerSymbolsCreatorAds : LoggerSymbolsCreator
{
    public LoggerSymbolsCreatorAds(Environment env, uint moduleId) : base(env, moduleId)
    {
    }

    public override IEnumerable<IEngineMember> AddNewInputPointer(IReflectionProperty prop, string name, uint idx)
    {
        var generatedMembers = new List<IEngineMember>(base.AddNewInputPointer(prop, name, idx));


        var targetVarParameter = CreateTargetVarParameter(name);

        // The parameter is attached only when the first logger input pointer is a
        // LoggerInputPointer; it is returned either way.
        var inputPointer = generatedMembers.OfType<ILoggerInputPointer>().FirstOrDefault();
        if (inputPointer is LoggerInputPointer loggerInputPointer)
        {
            loggerInputPointer.AddParameter(targetVarParameter);
        }
        generatedMembers.Add(targetVarParameter);

        return generatedMembers;
    }

    protected ILoggerParameter CreateTargetVarParameter(string name)
    {
        // A channel named "Channel 1" gives the parameter "Target Variable Channel 1" with the
        // default "MAIN.Channel1", because spaces are removed.
        var prop = new ReflectionProperty("Target Variable " + name, typeof(string).FullName);
        prop.AddProperty("Usage", "Show");
        prop.AddProperty("Category", "String");
        prop.AddProperty("Related", name);
        prop.AddProperty("NeedDisconnect", "true");

        prop.AddProperty("WBC_DefaultValue", "MAIN." + name.Replace(" ", ""));

        return new LoggerParameter(Env, ModuleId, prop);
    }
}
