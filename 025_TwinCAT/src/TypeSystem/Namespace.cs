/*
 * Names a container of data types and keeps one DataTypeCollection, exposed through both interface
 * views. Registering skips any type whose Name matches, ignoring case, the Name or FullName of a
 * type already held.
 */
using System.Collections.Generic;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A namespace of data types.
    /// </summary>
    public class Namespace : INamespaceInternal<IDataType>
    {
        /// <summary>
        /// DataTypes and DataTypesInternal return this same collection.
        /// </summary>
        private readonly DataTypeCollection _dataTypes = new DataTypeCollection();

        public Namespace(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public IDataTypeCollection<IDataType> DataTypes => _dataTypes;

        public IDataTypeCollection DataTypesInternal => _dataTypes;

        /// <summary>Adds the type unless a type of that name is there already.</summary>
        public bool RegisterType(IDataType type)
        {
            // The first registered type of a name is kept, and a later one of the same name is
            // refused.
            if (_dataTypes.ContainsType(type.Name))
            {
                return false;
            }
            _dataTypes.Add(type);
            return true;
        }

        public void RegisterTypes(IEnumerable<IDataType> types)
        {
            foreach (var type in types)
            {
                // The result is not checked, so duplicates in the batch are dropped without
                // notice.
                RegisterType(type);
            }
        }

        public override string ToString() => Name;
    }
}
