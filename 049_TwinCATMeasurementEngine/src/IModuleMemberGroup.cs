using System.Collections.Generic;

namespace TwinCAT.Measurement.Engine;

/// <summary>
/// Represents a group of engine members that share common properties and behaviors.
/// </summary>
/// <remarks>This interface extends <see cref="IEngineMember"/> to provide grouping functionality, allowing
/// related engine members to be managed as a single unit. It is typically used to encapsulate and expose common
/// characteristics or states for a set of members.</remarks>
public interface IModuleMemberGroup : IEngineMember
{

    /// <summary>
    /// Gets the collection of sub-members associated with this instance.
    /// </summary>
    IEnumerable<IEngineMember> SubMember { get; }
    /// <summary>
    /// These repeat the member flags at group level so a whole group can be filtered at once.
    /// </summary>
    bool UseInWorkbench { get; }
    bool CodeGenOnly { get; }

}
