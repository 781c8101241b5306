/*
 * Builds and edits an AdsSymbolicServer's symbol table through a binder and symbol factory wired
 * together in the constructor. Data areas are kept by name, each with a running offset. AddSymbol
 * resolves the type and area, places the symbol at the area's current offset, builds an instance
 * class chosen by the type's category, binds it, and then advances the offset by the symbol's byte
 * size. Type calls go to the binder, symbol removal works on the binder provider's internal
 * collection, and editing methods return this factory for chaining.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.Server.TypeSystem
{
    public class ServerSymbolFactory : IAddSymbolicInformation
    {
        AdsSymbolicServer _server;
        ISymbolFactoryServices _factoryServices;

        /// <summary>
        /// Areas are keyed by name so the string overload of AddSymbol can resolve them.
        /// </summary>
        private Dictionary<string, DataArea> _dataAreas = new Dictionary<string, DataArea>();
        /// <summary>
        /// Next free index offset per area. It starts at the area's own IndexOffset, grows by each
        /// added symbol's byte size, and is not reduced when symbols are removed or cleared.
        /// </summary>
        private Dictionary<DataArea, uint> _dataAreaOffsets = new Dictionary<DataArea, uint>();

        /// <summary>
        /// The binder is created for the server's address, so a server without ServerAddress is
        /// rejected before any field is assigned.
        /// </summary>
        public ServerSymbolFactory(AdsSymbolicServer server)
        {
            if (server.ServerAddress == null)
            {
                throw new ArgumentException("Server is not connected yet!", nameof(server));
            }

            this._server = server;

            // The factory passed to the binder and the one in the services are the same instance.
            // It is initialized with these services.
            var symbolFactory = new SymbolFactory(true);
            var binder = new AdsBinder(server.ServerAddress, server, symbolFactory, true);
            _factoryServices = new SymbolFactoryServices(binder, symbolFactory);
            symbolFactory.Initialize(_factoryServices);
        }

        public IAddSymbolicInformation AddType(DataType type)
        {
            _factoryServices.Binder.RegisterType(type);
            return this;
        }

        public IAddSymbolicInformation ClearTypes()
        {
            _factoryServices.Binder.UnregisterAll();
            return this;
        }

        public IAddSymbolicInformation RemoveType(DataType type)
        {
            _factoryServices.Binder.UnregisterType(type);
            return this;
        }

        /// <summary>
        /// The area must have been added with AddDataArea, otherwise the offset lookup throws
        /// KeyNotFoundException. For example, an area starting at 0 receives a 4-byte symbol at 0
        /// and an 8-byte one at 4, leaving 12 as the next offset; no padding is inserted.
        /// </summary>
        public IAddSymbolicInformation AddSymbol(string instancePath, IDataType dataType, DataArea dataArea)
        {
            // Empty segments are dropped, so "MAIN..x" yields two names and a path without a dot
            // yields one.
            string[] names = instancePath.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

            if (names.Length > 1)
            {
                // For "MAIN.fb.x" this gives "MAIN.fb", which is looked up in the server's
                // symbols; father stays null when it is absent.
                string fatherName = string.Join(".", names, 0, names.Length - 1);

                ISymbol father = null;

                _server.Symbols.TryGetInstance(fatherName, out father);
            }

            uint indexOffset = _dataAreaOffsets[dataArea];

            // If creation throws, the next line never runs, so the area's next offset is left
            // unchanged.
            var sym = addSymbol(instancePath, dataType, dataArea.IndexGroup, indexOffset);

            _dataAreaOffsets[dataArea] = indexOffset + (uint)sym.ByteSize;

            return this;
        }

        /// <summary>
        /// The area name is resolved before the type name, so an unknown area is reported even when
        /// the type is also unknown. Nothing is added when either lookup fails.
        /// </summary>
        public IAddSymbolicInformation AddSymbol(string instancePath, string dataType, string dataArea)
        {
            IDataType type = null;
            DataArea area = null;
            _dataAreas.TryGetValue(dataArea, out area);
            if (area == null)
            {
                throw new ArgumentOutOfRangeException(nameof(dataArea), $"Cannot find DataArea'{dataArea}'");
            }

            // Type names are resolved against the server's DataTypes collection.
            if (_server.DataTypes.TryGetType(dataType, out type))
            {
                return AddSymbol(instancePath, type, area);
            }

            throw new DataTypeException($"DataType '{dataType}' not found!", dataType);
        }

        /// <summary>
        /// Creates and binds a parentless instance at the given group and offset. The name is the
        /// text after the last dot, so "MAIN.counter" gives "counter" and a path without dots is
        /// its own name.
        /// </summary>
        private Symbol addSymbol(string instancePath, IDataType dataType, uint indexGroup, uint indexOffset)
        {
            if (string.IsNullOrEmpty(instancePath))
            {
                throw new ArgumentNullException(nameof(instancePath));
            }

            if (dataType == null)
            {
                throw new ArgumentNullException(nameof(dataType));
            }

            Symbol instance;

            string instanceName = instancePath.Split('.').Last<string>();

            // Primitive and Enum both use the base Symbol class. Other categories get their own
            // instance class, and the interface cast throws InvalidCastException if the type does
            // not implement the matching interface.
            switch (dataType.Category)
            {
                case DataTypeCategory.Primitive:
                    instance = new Symbol(instanceName, instancePath, indexGroup, indexOffset, dataType, null, this._factoryServices);
                    break;
                case DataTypeCategory.Array:

                    instance = new ArrayInstance(instanceName, instancePath, indexGroup, indexOffset, (IArrayType)dataType, null, _factoryServices);
                    break;
                case DataTypeCategory.Enum:
                    instance = new Symbol(instanceName, instancePath, indexGroup, indexOffset, dataType, null, this._factoryServices);
                    break;
                case DataTypeCategory.Struct:
                    instance = new StructInstance(instanceName, instancePath, indexGroup, indexOffset, (IStructType)dataType, null, _factoryServices);
                    break;
                case DataTypeCategory.String:
                    instance = new StringInstance(instanceName, instancePath, indexGroup, indexOffset, (IStringType)dataType, null, _factoryServices);
                    break;
                case DataTypeCategory.Pointer:
                    instance = new PointerInstance(instanceName, instancePath, indexGroup, indexOffset, (IPointerType)dataType, null, _factoryServices);
                    break;
                case DataTypeCategory.Alias:
                    instance = new AliasInstance(instanceName, instancePath, indexGroup, indexOffset, (IAliasType)dataType, null, _factoryServices);
                    break;
                case DataTypeCategory.Reference:
                    instance = new ReferenceInstance(instanceName, instancePath, indexGroup, indexOffset, (IReferenceType)dataType, null, _factoryServices);
                    break;
                // Union, BitArea and any unlisted category are rejected before anything is bound.
                case DataTypeCategory.Union:
                case DataTypeCategory.BitArea:
                default:
                    throw new NotSupportedException();
            }
            _factoryServices.Binder.Bind(instance);

            return instance;
        }

        /// <summary>
        /// Creates and binds a child of parent at fieldOffset, using the same category dispatch as
        /// addSymbol. An empty name, a null type or a null parent throws ArgumentNullException.
        /// Only the Primitive and Enum cases pass the factory services explicitly.
        /// </summary>
        public Symbol CreateSymbol(string instanceName, IDataType dataType, ISymbol parent, int fieldOffset)
        {
            if (string.IsNullOrEmpty(instanceName))
            {
                throw new ArgumentNullException(nameof(instanceName));
            }

            if (dataType == null)
            {
                throw new ArgumentNullException(nameof(dataType));
            }

            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            Symbol instance;

            switch (dataType.Category)
            {
                case DataTypeCategory.Primitive:
                    instance = new Symbol(instanceName, dataType, parent, fieldOffset, _factoryServices);
                    break;
                case DataTypeCategory.Array:
                    instance = new ArrayInstance(instanceName, (IArrayType)dataType, parent, fieldOffset);
                    break;
                case DataTypeCategory.Enum:
                    instance = new Symbol(instanceName, dataType, parent, fieldOffset, _factoryServices);
                    break;
                case DataTypeCategory.Struct:
                    instance = new StructInstance(instanceName, (IStructType)dataType, parent, fieldOffset);
                    break;
                case DataTypeCategory.String:
                    instance = new StringInstance(instanceName, (IStringType)dataType, parent, fieldOffset);
                    break;
                case DataTypeCategory.Pointer:
                    instance = new PointerInstance(instanceName, (IPointerType)dataType, parent, fieldOffset);
                    break;
                case DataTypeCategory.Alias:
                    instance = new AliasInstance(instanceName, (IAliasType)dataType, parent, fieldOffset);
                    break;
                case DataTypeCategory.Reference:
                    instance = new ReferenceInstance(instanceName, (IReferenceType)dataType, parent, fieldOffset);
                    break;
                case DataTypeCategory.Union:
                case DataTypeCategory.BitArea:
                default:
                    throw new NotSupportedException();
            }
            _factoryServices.Binder.Bind(instance);
            return instance;
        }

        /// <summary>
        /// Builds a parentless instance like addSymbol but returns it without binding it or
        /// touching any data-area offset. Only instanceName and dataType are checked here.
        /// </summary>
        public Symbol CreateSymbol(string instanceName, string instancePath, IDataType dataType, uint indexGroup, uint indexOffset)
        {
            if (string.IsNullOrEmpty(instanceName))
            {
                throw new ArgumentNullException(nameof(instanceName));
            }

            if (dataType == null)
            {
                throw new ArgumentNullException(nameof(dataType));
            }

            Symbol instance = null;

            switch (dataType.Category)
            {
                case DataTypeCategory.Primitive:
                    instance = new Symbol(instanceName, instancePath, indexGroup, indexOffset, dataType, null, this._factoryServices);
                    break;
                case DataTypeCategory.Array:
                    instance = new ArrayInstance(instanceName, instancePath, indexGroup, indexOffset, (IArrayType)dataType, null, _factoryServices);
                    break;
                case DataTypeCategory.Enum:
                    instance = new Symbol(instanceName, instancePath, indexGroup, indexOffset, dataType, null, this._factoryServices);
                    break;
                case DataTypeCategory.Struct:
                    instance = new StructInstance(instanceName, instancePath, indexGroup, indexOffset, (IStructType)dataType, null, _factoryServices);
                    break;
                case DataTypeCategory.String:
                    instance = new StringInstance(instanceName, instancePath, indexGroup, indexOffset, (IStringType)dataType, null, _factoryServices);
                    break;
                case DataTypeCategory.Pointer:
                    instance = new PointerInstance(instanceName, instancePath, indexGroup, indexOffset, (IPointerType)dataType, null, _factoryServices);
                    break;
                case DataTypeCategory.Alias:
                    instance = new AliasInstance(instanceName, instancePath, indexGroup, indexOffset, (IAliasType)dataType, null, _factoryServices);
                    break;
                case DataTypeCategory.Reference:
                    instance = new ReferenceInstance(instanceName, instancePath, indexGroup, indexOffset, (IReferenceType)dataType, null, _factoryServices);
                    break;
                case DataTypeCategory.Union:
                case DataTypeCategory.BitArea:
                default:
                    throw new NotSupportedException("DataType is not supported!");
            }

            return instance;
        }

        /// <summary>
        /// The symbol is added to the provider's top-level collection only when it has no parent,
        /// and it is bound in both cases. The cast throws InvalidCastException for a symbol that is
        /// not an IHierarchicalSymbol.
        /// </summary>
        private void RegisterSymbol(ISymbol parent, ISymbol symbol)
        {
            if (parent == null)
            {
                _factoryServices.Binder.Provider.SymbolsInternal.Add(symbol);
            }
            _factoryServices.Binder.Bind((IHierarchicalSymbol)symbol);
        }

        /// <summary>
        /// Data areas and their offsets are kept, so symbols added afterwards continue after the
        /// last used offset instead of at each area's start.
        /// </summary>
        public IAddSymbolicInformation ClearSymbols()
        {
            _factoryServices.Binder.Provider.SymbolsInternal.Clear();
            return this;
        }

        /// <summary>
        /// A path missing from the provider's collection is ignored, and the factory is returned
        /// unchanged.
        /// </summary>
        public IAddSymbolicInformation RemoveSymbol(string instancePath)
        {
            ISymbol instance;

            if (_factoryServices.Binder.Provider.SymbolsInternal.TryGetInstance(instancePath, out instance))
            {
                return RemoveSymbol(instance);
            }
            return this;
        }

        public IAddSymbolicInformation RemoveSymbol(ISymbol symbol)
        {
            _factoryServices.Binder.Provider.SymbolsInternal.Remove(symbol);
            return this;
        }

        /// <summary>
        /// The area's IndexOffset becomes its first free offset. A repeated name or area makes
        /// Dictionary.Add throw. If only the second Add fails, the name entry from the first stays.
        /// </summary>
        public IAddSymbolicInformation AddDataArea(DataArea area)
        {
            _dataAreas.Add(area.Name, area);
            _dataAreaOffsets.Add(area, area.IndexOffset);
            return this;
        }

        /// <summary>
        /// Both maps are cleared together so names and offsets stay in step, while symbols already
        /// placed are kept.
        /// </summary>
        public IAddSymbolicInformation ClearDataAreas()
        {
            _dataAreaOffsets.Clear();
            _dataAreas.Clear();
            return this;
        }

        /// <summary>
        /// Entries are removed by instance and by name. Missing ones are skipped, since
        /// Dictionary.Remove just returns false.
        /// </summary>
        public IAddSymbolicInformation RemoveDataArea(DataArea area)
        {
            _dataAreaOffsets.Remove(area);
            _dataAreas.Remove(area.Name);
            return this;
        }
    }
}
