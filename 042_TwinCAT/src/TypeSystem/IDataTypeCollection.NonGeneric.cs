using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A collection of <see cref="IDataType"/>.
    /// </summary>
    public interface IDataTypeCollection : IDataTypeCollection<IDataType>
    {
    }
}
