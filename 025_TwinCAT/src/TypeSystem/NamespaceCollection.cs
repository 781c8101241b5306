/*
 * Holds a list of namespaces found by name ignoring case. Type lookups run over a new
 * DataTypeCollection that joins the types of every namespace in list order and is built again on
 * each call. So a type found in several namespaces resolves to the earliest namespace, and changes
 * show up without any refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// The namespaces of data types.
    /// </summary>
    public class NamespaceCollection : List<INamespace<IDataType>>, INamespaceCollection
    {
        public bool ContainsNamespace(string namespaceName) => TryGetNamespace(namespaceName, out _);

        public bool TryGetNamespace(string namespaceName, [NotNullWhen(true)] out INamespace<IDataType>? nspace)
        {
            nspace = this.FirstOrDefault(n => string.Equals(n.Name, namespaceName, StringComparison.OrdinalIgnoreCase));
            return nspace is not null;
        }

        public INamespace<IDataType>? this[string namespaceName] => TryGetNamespace(namespaceName, out var nspace) ? nspace : null;

        /// <summary>
        /// Matches either Name or FullName, as DataTypeCollection does.
        /// </summary>
        public bool TryGetType(string typeName, [NotNullWhen(true)] out IDataType? dataType) => AllTypesInternal.TryGetType(typeName, out dataType);

        public bool TryGetTypeByFullName(string fullName, [NotNullWhen(true)] out IDataType? dataType)
        {
            // Only FullName is compared here, so a short name alone does not match.
            dataType = AllTypesInternal.FirstOrDefault(t => string.Equals(t.FullName, fullName, StringComparison.OrdinalIgnoreCase));
            return dataType is not null;
        }

        /// <summary>The types of all namespaces.</summary>
        public DataTypeCollection AllTypesInternal => new DataTypeCollection(this.SelectMany(n => n.DataTypes));

        /// <summary>
        /// The read-only view wraps the collection built on this call, so namespace changes made
        /// afterwards do not show in it.
        /// </summary>
        public IDataTypeCollection<IDataType> AllTypes => AllTypesInternal.AsReadOnly();

        public ReadOnlyNamespaceCollection AsReadOnly() => new ReadOnlyNamespaceCollection(this);
    }
}
