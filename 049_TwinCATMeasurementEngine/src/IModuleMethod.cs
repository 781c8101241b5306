using System.Collections.Generic;
namespace TwinCAT.Measurement.Engine;

/// <summary>
/// Create an abstraction for existing methods, that helps to use it without knowledge of the underlaying
/// implementation.
/// </summary>
public interface IModuleMethod : IModuleMember
{
    ///<summary>
    ///Call the method on the concrete implementation
    ///</summary>
    bool Call();

    /// <summary>
    /// Contains the parameters of the method
    /// </summary>
    IEnumerable<IParameter> MethodParameters { get; }
}
