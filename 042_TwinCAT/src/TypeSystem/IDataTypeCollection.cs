using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents a collection of <see cref="IDataType"/> elements
    /// </summary>
    public interface IDataTypeCollection<T> : IList<T> where T : class, IDataType {

        /// <summary>
        /// Gets the data type by its name. 
        /// Use <paramref name="name"/> as fully qualified name including the namespace.
        /// </summary>
        bool ContainsType(string name);

        /// <summary>
        /// Tries to get the type by its name
        /// </summary>
        bool TryGetType(string name, [NotNullWhen(true)] out T? type);


        /// <summary>
        /// Gets the data type by its name.
        /// Use <paramref name="name"/> as fully qualified name including the namespace.
        /// </summary>
        T? this[string name] { get; }

    }
}
