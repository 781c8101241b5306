using System.Diagnostics.CodeAnalysis;

using TwinCAT.Core;
using TwinCAT.TypeSystem;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.Utilities.DataTypes
{
    /// <summary>
    /// Symbol factory methods must return instance from TwinCAT.TypeSystem namespace
    /// </summary>
    public abstract class InstanceFactoryBase<D, S, M, MI, AI>
       where D : IDataType
       where S : ISymbol
       where M : IMember
       where MI : IMemberInstance, S
       where AI : IArrayElementInstance, S

    {
        /// <summary>
        /// Creates a new symbol instance
        /// </summary>
        public abstract S CreateInstance(string instanceName, string instancePath, string nSpace, D type, uint indexGroup, uint indexOffset, IInstanceContainer site);

        /// <summary>
        /// Creates a new array element instance of an array symbol
        /// </summary>
        public abstract AI CreateArrayElement(S array, int[] indices);

        /// <summary>
        /// Creates array element instances
        /// </summary>
        public SymbolCollection CreateArrayElements(S array, D arrayType)
        {
            // The array type must equal the symbol's own data type. A type that is not an
            // IArrayType fails on the cast below.
            if (!array.DataType.Equals(arrayType))
            {
                throw new ArgumentException();
            }

            SymbolCollection elements = new SymbolCollection();
            IArrayType arrayTypeInstance = (IArrayType)arrayType;

            IDimensionCollection dims = arrayTypeInstance.Dimensions;

            int[] indices = new int[dims.Count];

            IDimension[] dimArray = new IDimension[dims.Count];
            int pos = 0;
            foreach (IDimension dim in dims)
            {
                dimArray[pos++] = dim;
            }

            if (dimArray.Length > 0)
            {
                AddArrayElements(array, dimArray, indices, 0, elements);
            }


            return elements;
        }

        private void AddArrayElements(S array, IDimension[] dimArray, int[] indices, int pos, SymbolCollection elements)
        {
            if (pos == dimArray.Length)
            {
                // The same indices array is overwritten on every pass, so an implementation
                // that keeps it must take its own copy.
                AI element = CreateArrayElement(array, indices);

                elements.Add(element);
                return;
            }

            IDimension dim = dimArray[pos];
            // The bound is exclusive. For example, a lower bound of 1 and an element count of
            // 3 gives indices 1, 2 and 3.
            int to = dim.LowerBound + dim.ElementCount;
            for (int i = dim.LowerBound; i < to; i++)
            {
                indices[pos] = i;
                AddArrayElements(array, dimArray, indices, pos + 1, elements);
            }
        }

        /// <summary>
        /// Creates member instances
        /// </summary>
        /// <param name="structInstance"></param>
        public SymbolCollection CreateMemberInstances(S structInstance)
        {
            if (structInstance == null)
            {
                throw new ArgumentNullException("structInstance");
            }
            // A null or non-struct data type is rejected here, before any members are created.
            StructType parentStructType = (structInstance.DataType as StructType) ?? throw new ArgumentException("structInstance");

            SymbolCollection members = new SymbolCollection();

            int memberIndex = 0;
            foreach (IMember memberType in parentStructType.Members)
            {
                // Throws InvalidCastException if a member of the struct is not of the factory's
                // member type.
                M member = (M)memberType;
                // Add member
                MI memberInstance = CreateMemberInstance(structInstance, member, memberIndex);
                members.Add(memberInstance);
                // update indices
                memberIndex++;
            }
            return members;
        }

        /// <summary>
        /// Creates a new member instance
        /// </summary>
        public abstract MI CreateMemberInstance(S parentInstance, M member, int memberIndex);

    }

    /// <summary>
    /// Symbol factory methods must return instance from TwinCAT.TypeSystem namespace
    /// </summary>
    public class InstanceFactory : InstanceFactoryBase<DataType, Symbol, Member, MemberInstance, ArrayElementInstance>
    {
        public override Symbol CreateInstance(string instanceName, string instancePath, string nspace, DataType type, uint indexGroup, uint indexOffset, IInstanceContainer site)
        {
            DataType withTypeInfo = type;
            // Types smaller than 8 bits are created with the type info of System.Bool from the
            // site, which throws if the site has no such type.
            if (type.BitSize < 8)
            {
                withTypeInfo = site.DataTypes["System.Bool"];
            }

            Symbol symbol = new Symbol(instanceName, instancePath, nspace, withTypeInfo.CreateTypeInfo(), indexGroup, indexOffset, site);
            return symbol;
        }
        public override ArrayElementInstance CreateArrayElement(Symbol array, int[] indices)
        {
            _ = ArrayType.GetArrayElementName(array.InstanceName, indices);
            _ = ArrayType.GetArrayElementName(array.InstancePath, indices);
            return new ArrayElementInstance(array, (int[])indices.Clone());
        }

        public override MemberInstance CreateMemberInstance(Symbol parentInstance, Member member, int memberIndex)
        {
            MemberInstance memberInstance = new MemberInstance(parentInstance, member, memberIndex);
            return memberInstance;
        }
    }
    /// <summary>
    /// A very simple data type container
    /// </summary>
    public class DataTypeContainer : IDataTypeContainer
    {
        /// <summary>
        /// Container for all data types
        /// </summary>
        protected DataTypeCollection2 allTypes = new DataTypeCollection2();

        public DataTypeContainer()
        {
        }

        /// <summary>
        /// A container with no registered types counts as empty.
        /// </summary>
        public bool IsEmpty => allTypes.Count == 0;

        #region Accessors
        public ReadOnlyDataTypeCollection2 DataTypes => allTypes.AsReadOnly;

        #endregion

        #region Public methods
        /// <summary>
        /// Adds a data type to the container.
        /// </summary>
        public virtual bool AddDataType(DataType dataType)
        {
            if (dataType == null)
            {
                throw new ArgumentNullException("dataType");
            }

            // A namespace is required because types are keyed by namespace and name.
            if (string.IsNullOrEmpty(dataType.Namespace))
            {
                throw new ArgumentException("Namespace not defined", "dataType");
            }

            // A type whose namespace and name are already registered is not replaced. The call
            // returns false instead of throwing.
            if (this.ContainsType(dataType.Namespace, dataType.Name))
            {
                return false;
            }

            allTypes.Add(dataType);
            return true;
        }

        /// <summary>
        /// Removes a data type from the container
        /// </summary>
        /// <param name="dataType"></param>
        public virtual void RemoveDataType(DataType dataType)
        {
            // Removing a type that is not registered throws ErrorException instead of returning
            // quietly.
            if (!allTypes.Contains(dataType))
            {
                throw new ErrorException("Data type not found!");
            }
            allTypes.Remove(dataType);
        }

        /// <summary>
        /// Checks if type is registered
        /// </summary>
        public bool ContainsType(DataType dataType)
        {
            return allTypes.Contains(dataType);
        }

        /// <summary>
        /// Checks if type is registered.
        /// </summary>
        public bool ContainsType(string nSpace, string simpleName)
        {
            return allTypes.Contains(nSpace, simpleName);
        }

        /// <summary>
        /// Checks if a type with the specified full name is registered.
        /// </summary>
        public bool ContainsFullNameType(string fullName)
        {
            return allTypes.ContainsFullName(fullName);
        }

        /// <summary>
        /// Checks if a type with the specified short name is registered.
        /// </summary>
        public bool ContainsShortNameType(string shortName)
        {
            DataType? type = null;
            return TryGetShortNameType(shortName, out type);
        }

        /// <summary>
        /// Checks if type is registered
        /// </summary>
        public bool ContainsType(int decoration)
        {
            return allTypes.Contains(decoration);
        }

        /// <summary>
        /// Checks if type is registered and returns it.
        /// </summary>
        public DataType? LookupType(string nSpace, string simpleName)
        {
            // The full name is built from the namespace and the simple name, so this returns
            // exactly what LookupFullNameType returns for that name, or null.
            string fullName = DataType.GetFullName(nSpace, simpleName);
            return LookupFullNameType(fullName);
        }

        /// <summary>
        /// Checks if type is registered and returns it.
        /// </summary>
        public DataType? LookupFullNameType(string fullName)
        {
            DataType? type = null;
            allTypes.TryGetFullNameType(fullName, out type);
            return type;
        }

        /// <summary>
        /// Checks if type is registered and returns it.
        /// </summary>
        public DataType? LookupType(int typeId)
        {
            DataType? type = null;
            allTypes.TryGetType(typeId, out type);
            return type;
        }

        /// <summary>
        /// Retrieves a given type
        /// </summary>
        ///<exception cref="KeyNotFoundException">Raised if item is not available.</exception>
        public DataType GetDataType(string nSpace, string shortname)
        {
            string path = DataType.GetFullName(nSpace, shortname);
            return GetFullNameDataType(path);
        }

        /// <summary>
        /// Retrieves a given type
        /// </summary>
        ///<exception cref="KeyNotFoundException">Raised if item is not available.</exception>
        public DataType GetFullNameDataType(string fullName)
        {
            // Throws KeyNotFoundException when no type has this full name.
            return allTypes[fullName];
        }

        /// <summary>
        /// Retrieves a given type
        /// </summary>
        ///<exception cref="KeyNotFoundException">Raised if item is not available.</exception>
        public DataType GetDataType(int typeId)
        {
            // Lookup is by numeric type id, not by name.
            return allTypes.GetTypeFromId(typeId);
        }

        /// <summary>
        /// Clears all data types
        /// </summary>
        public virtual void Clear()
        {
            allTypes.Clear();
        }

        public void CheckContainer()
        {
        }

        /// <summary>
        /// Tries to get the type with the specified full name.
        /// </summary>
        public bool TryGetFullNameType(string fullName, [NotNullWhen(true)] out DataType? type)
        {
            return allTypes.TryGetFullNameType(fullName, out type);
        }

        /// <summary>
        /// Tries to get the type with the specified short name.
        /// </summary>
        public virtual bool TryGetShortNameType(string shortName, [NotNullWhen(true)]out DataType? type)
        {
            return allTypes.TryGetShortNameType(shortName, out type);
        }


        #endregion

        /// <summary>
        /// Returns null when no type has this short name.
        /// </summary>
        public DataType? LookupType(string shortName)
        {
            DataType? type = null;
            _ = TryGetShortNameType(shortName, out type);
            return type;
        }
    }
}
