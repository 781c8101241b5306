using System.Diagnostics.CodeAnalysis;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents a container of <see cref="INamespace{T}"/> objects.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface INamespaceContainer<T> where T   : class, IDataType {

        /// <summary>
        /// Specifies if the namespace by the given name exists
        /// </summary>
        bool ContainsNamespace(string namespaceName);

        /// <summary>
        /// Tries to get the namespace by its name
        /// </summary>
        bool TryGetNamespace(string namespaceName, [NotNullWhen(true)] out INamespace<T>? nspace);

        /// <summary>
        /// Gets the <see cref="INamespace{T}"/>
        /// </summary>
        INamespace<T>? this[string namespaceName] { get; }

        /// <summary>
        /// Tries to get the type by its namespace prefixed name and returns false otherwise.
        /// </summary>
        bool TryGetType(string typeName, [NotNullWhen(true)] out T? dataType);

        /// <summary>
        /// Tries to get the type by its namespace prefixed name and returns false otherwise.
        /// </summary>
        bool TryGetTypeByFullName(string fullName, [NotNullWhen(true)] out T? dataType);

        /// <summary>
        /// Gets all data types without declaring namespace
        /// </summary>
        IDataTypeCollection<T> AllTypes { get; }
    }
}
