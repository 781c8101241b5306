using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// The namespaces of <see cref="IDataType"/>.
    /// </summary>
    public interface INamespaceCollection : INamespaceCollection<IDataType>
    {
    }
}
