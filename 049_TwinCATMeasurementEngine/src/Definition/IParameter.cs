namespace TwinCAT.Measurement.Engine.Definition;

/// <summary>
/// A parameter of a module or of a module method.
/// </summary>
public interface IParameter : IModuleMember
{
    bool IsArray { get; }
}
