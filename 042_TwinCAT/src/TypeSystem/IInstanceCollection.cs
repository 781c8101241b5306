using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A collection of instances that can be looked up by instance path (or name).
    /// </summary>
    public interface IInstanceCollection<T> : IList<T> where T : class, IInstance
    {
        InstanceCollectionMode Mode { get; }

        bool Contains(string instancePath);

        bool TryGetInstance(string instancePath, [NotNullWhen(true)] out T? instance);

        T this[string instancePath] { get; }
    }
}
