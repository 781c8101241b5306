using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// The namespaces of data types.
    /// </summary>
    public interface INamespaceCollection<T> : IList<INamespace<T>>, INamespaceContainer<T> where T : class, IDataType
    {
    }
}
