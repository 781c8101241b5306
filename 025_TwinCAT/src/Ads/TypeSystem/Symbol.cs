/*
 * Represents an ADS symbol at an index group and index offset. A root symbol gets its address
 * directly. A sub symbol takes its parent's group, and its parent's offset plus a field offset.
 * Sub symbols are built once, on the first read of SubSymbols, by OnCreateSubSymbols, which array
 * and struct instances override. CreateSubSymbol picks the class by data type category and passes
 * the parent's factory services down.
 */
using System;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// A symbol: an instance at an ADS index group / index offset, with its sub symbols
    /// (struct members, array elements) created on first use.
    /// </summary>
    public class Symbol : Instance, ISymbol, IAdsSymbol, IHierarchicalSymbol
    {
        private ISymbol? _parent;
        private readonly uint _indexGroup;
        private readonly uint _indexOffset;
        private SymbolCollection? _subSymbols;

        public Symbol(string instanceName, string instancePath, uint indexGroup, uint indexOffset, IDataType dataType, ISymbol? parent, ISymbolFactoryServices factoryServices)
            : base(instanceName, instancePath, dataType)
        {
            _indexGroup = indexGroup;
            _indexOffset = indexOffset;
            _parent = parent;
            FactoryServices = factoryServices;
        }

        /// <summary>
        /// Builds the path as parent path, a dot, then the name; parent "MAIN.s" and name "x" give
        /// "MAIN.s.x".
        /// </summary>
        public Symbol(string instanceName, IDataType dataType, ISymbol parent, int fieldOffset, ISymbolFactoryServices factoryServices)
            : this(instanceName, parent.InstancePath + "." + instanceName, dataType, parent, fieldOffset, factoryServices)
        {
        }

        /// <summary>
        /// Takes the parent's factory services when the parent is a Symbol, and null otherwise.
        /// </summary>
        protected Symbol(string instanceName, IDataType dataType, ISymbol parent, int fieldOffset)
            : this(instanceName, dataType, parent, fieldOffset, (parent as Symbol)?.FactoryServices)
        {
        }

        /// <summary>A sub symbol of <paramref name="parent"/> at <paramref name="fieldOffset"/> bytes from its start.</summary>
        protected Symbol(string instanceName, string instancePath, IDataType dataType, ISymbol parent, int fieldOffset, ISymbolFactoryServices? factoryServices)
            : base(instanceName, instancePath, dataType)
        {
            _parent = parent ?? throw new ArgumentNullException(nameof(parent));
            // The parent must implement IAdsSymbol, or this cast throws InvalidCastException.
            var adsParent = (IAdsSymbol)parent;
            _indexGroup = adsParent.IndexGroup;
            // Parent offset 0x100 with field offset 8 gives index offset 0x108 in the parent's
            // index group.
            _indexOffset = adsParent.IndexOffset + (uint)fieldOffset;
            FactoryServices = factoryServices;
        }

        public ISymbolFactoryServices? FactoryServices { get; }

        public uint IndexGroup => _indexGroup;

        public uint IndexOffset => _indexOffset;

        public DataTypeCategory Category => dataType.Category;

        public ISymbol? Parent => _parent;

        /// <summary>
        /// Built on first access and then cached, so later reads return the same collection.
        /// </summary>
        public ISymbolCollection<ISymbol> SubSymbols => _subSymbols ??= OnCreateSubSymbols();

        /// <summary>Creates the sub symbols (none for a plain symbol).</summary>
        protected virtual SymbolCollection OnCreateSubSymbols() => new SymbolCollection(InstanceCollectionMode.Names);

        public bool IsContainerType => Category == DataTypeCategory.Array || Category == DataTypeCategory.Struct;

        /// <summary>
        /// Enums and strings count as primitive here, although a DataType of those categories
        /// reports IsPrimitive as false.
        /// </summary>
        public bool IsPrimitiveType => Category == DataTypeCategory.Primitive || Category == DataTypeCategory.Enum || Category == DataTypeCategory.String;

        public bool IsPersistent => false;

        public bool IsReadOnly => false;

        public bool IsRecursive => false;

        /// <summary>
        /// Changes only the parent link; index group, offset and path keep the values derived when
        /// the symbol was constructed.
        /// </summary>
        public void SetParent(ISymbol symbol) => _parent = symbol;

        /// <summary>Creates the sub symbol of the category of <paramref name="type"/>.</summary>
        internal static Symbol CreateSubSymbol(string name, string path, IDataType type, Symbol parent, int offset)
        {
            var services = parent.FactoryServices;
            // Categories without a case, such as Primitive or Enum, become plain Symbols with an
            // empty sub symbol collection.
            return type.Category switch
            {
                DataTypeCategory.Array => new ArrayInstance(name, path, (IArrayType)type, parent, offset, services),
                DataTypeCategory.Struct => new StructInstance(name, path, (IStructType)type, parent, offset, services),
                DataTypeCategory.String => new StringInstance(name, path, (IStringType)type, parent, offset, services),
                DataTypeCategory.Pointer => new PointerInstance(name, path, (IPointerType)type, parent, offset, services),
                DataTypeCategory.Alias => new AliasInstance(name, path, (IAliasType)type, parent, offset, services),
                DataTypeCategory.Reference => new ReferenceInstance(name, path, (IReferenceType)type, parent, offset, services),
                _ => new Symbol(name, path, type, parent, offset, services),
            };
        }
    }
}
