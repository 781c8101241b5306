/*
 * Declares a store of DataType objects that supports adding, removing and clearing, plus existence
 * checks by full name, short name, a namespace and simple name pair, a DataType instance or an
 * integer decoration. Lookups come in two forms: TryGet methods that return a bool and an out
 * value, and methods that return the DataType directly.
 */
using System.Net.NetworkInformation;

namespace TwinCAT.Utilities.DataTypes
{
    public interface IDataTypeContainer
    {
        bool AddDataType(DataType dataType);

        void RemoveDataType(DataType dataType);


        void Clear();

        bool ContainsFullNameType(string fullName);

        bool ContainsShortNameType(string shortName);

        bool ContainsType(string nSpace, string simpleName);

        bool ContainsType(DataType dataType);

        bool ContainsType(int decoration);

        ReadOnlyDataTypeCollection2 DataTypes { get; }

        /// <summary>
        /// NotNullWhen(true) tells nullable analysis that type is non-null when the method returns
        /// true.
        /// </summary>
        bool TryGetFullNameType(string fullName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out DataType type);

        bool TryGetShortNameType(string shortName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out DataType type);
          
        DataType LookupType(string shortName);

        DataType LookupFullNameType(string fullName);

        DataType GetDataType(string nSpace, string shortname);

        bool IsEmpty { get; }
    }
}
