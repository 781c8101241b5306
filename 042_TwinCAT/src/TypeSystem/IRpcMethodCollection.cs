using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Represents a collection of <see cref="IRpcMethod"/> objects.
    /// </summary>
    public interface IRpcMethodCollection : IList<IRpcMethod>
    {

        /// <summary>
        /// Specifies whether if a method with the specified name is present in the collection.
        /// </summary>
        bool Contains(string methodName);

        /// <summary>
        /// Gets the corresponding method by the specified name.
        /// </summary>
        bool TryGetMethod(string methodName, [NotNullWhen(true)] out IRpcMethod? method);

        /// <summary>
        /// Gets the corresponding method by the specified VTabel index.
        /// </summary>
        bool TryGetMethod(int vTableIndex, [NotNullWhen(true)] out IRpcMethod? method);

        /// <summary>
        /// Gets the method with the specified name
        /// </summary>
        IRpcMethod? this[string methodName] { get; }
    }
}
