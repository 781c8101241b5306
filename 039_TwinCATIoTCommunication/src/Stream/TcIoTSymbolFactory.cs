using Privalix.TwinCAT.TypeSystem;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream.Symbols;
using TwinCAT.IoT.Communication.TypeSystem;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// Symbol Factory to create a Symbol collection from scratch
    /// </summary>
    public class TcIoTSymbolFactory : IDisposable
    {
        /// <summary>
        /// Unless a separate instance is requested, this comes from TypeSystemSingleton.Instance
        /// for the OS target, so types added through this factory go into that instance.
        /// </summary>
        private TypeSystemSingleton typeSystem;
        private ITcAdsSymbolInfoGen infoGen;
        protected bool disposed = false;

        /// <summary>
        /// The constructor will create a new TwinCAT Type system environment.
        /// If a full path to a type xml file is given then the type list will be loaded automatically.
        /// If a type file path is given to the constructor then the <see cref="TcIoTSymbolFactory"/> can parse new simple symbol types
        /// - like ```MAIN.stTest1.bVar1' as 'MAIN.stTest1' is already contained in the type xml file of the current target system.
        /// </summary>
        /// <param name="baseTypePath">full path to xml type file</param>
        /// <param name="separateTypeSystemInstance">If a new Type system instance should be used</param>
        public TcIoTSymbolFactory(string? baseTypePath = null, bool separateTypeSystemInstance = false)
        {
            // Order matters: the type system must exist before xml types are loaded into it, and
            // the symbol info generator is created from it afterwards.
            ResolveTypeSystemHelper.Initialize("");
            typeSystem = CreateTypeSystem(separateTypeSystemInstance);
            AddTypesFromXmlFile(baseTypePath);
            infoGen = typeSystem.CreateSymbolInfoGen();
        }

        private static TypeSystemSingleton CreateTypeSystem(bool separateTypeSystemInstance)
        {
            if (separateTypeSystemInstance)
            {
                return CreatenNewTypeSystem();
            }
            else
            {
                // The target follows the operating system's bitness, not the process's: a 32-bit
                // process on a 64-bit OS still gets X64.
                if (Environment.Is64BitOperatingSystem)
                {
                    return TypeSystemSingleton.Instance(TcTarget.X64);
                }
                return TypeSystemSingleton.Instance(TcTarget.X86);
            }

        }
        private static TypeSystemSingleton CreatenNewTypeSystem()
        {
            if (Environment.Is64BitOperatingSystem)
            {
                return new TypeSystemSingleton(TcTarget.X64);
            }
            return new TypeSystemSingleton(TcTarget.X86);
        }

        /// <summary>
        /// The current sample size of the symbol byte array.
        /// This will change after some symbols was added and the current size of the symbols collection would have changed.
        /// </summary>
        public uint CurrentSampleSize { get; private set; }

        /// <summary>
        /// Increases the sample size.
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        private void IncreaseSampleSize(uint offset, uint size)
        {
            // The sample size is the furthest end of any symbol, not a running sum: a symbol at
            // offset 8 with size 4 makes it 12, and a later one at offset 0 with size 4 leaves it
            // at 12.
            uint newStartIdx = offset + size;
            if (newStartIdx > CurrentSampleSize)
            {
                CurrentSampleSize = newStartIdx;
            }
        }

        /// <summary>
        /// Adds the byte array as a BYTE[] symbol witch can be used to request a complete sample from a bit array plc programming
        /// <remarks>This is just for the case that someone want a complete sample at once and plans to parse or map the array by hand.</remarks>
        /// </summary>
        /// <param name="instancePath">name of the original identifier in the plc</param>
        /// <param name="arrayLength">The byte array length</param>
        public void AddByteArraySymbol(string instancePath, int arrayLength)
        {
            AddNewSymbol(instancePath, "BYTE[]", arrayLength);
        }

        /// <summary>
        /// Adds a DataTypes symbol to the symbol set byte sample symbol collection.
        /// </summary>
        /// <param name="instancePath">Identifier</param>
        /// <param name="typeCode">Datatype</param>
        public void AddNewSymbol(string instancePath, TypeCode typeCode)
        {
            // Size 0 is passed for a scalar type.
            AddNewSymbol(instancePath, TypeSystemSingleton.TypeCodeToTypeName(typeCode), 0);
        }

        /// <summary>
        /// Adds a simple primitive type array symbol to the symbol collection.
        /// If the array length is 0 the default scalar type symbol will be created.
        /// </summary>
        /// <param name="SymbolName"></param>
        /// <param name="typeCode"></param>
        /// <param name="arrayLength"></param>
        public void AddNewArraySymbol(string SymbolName, TypeCode typeCode, uint arrayLength)
        {
            // A length of 0 is treated as a scalar, not as an empty array.
            if (arrayLength == 0)
            {
                AddNewSymbol(SymbolName, typeCode);
                return;
            }

            ITcType arrayType = typeSystem.FindOrCreateArray(TypeSystemSingleton.TypeCodeToTypeName(typeCode), arrayLength, -1);

            AddNewSymbol(SymbolName, arrayType);
        }

        /// <summary>
        /// Adds a simple primitive type array with its dimensions-
        /// If the array length is 0 the default scalar type symbol will be created.
        /// </summary>
        /// <param name="SymbolName"></param>
        /// <param name="typeCode"></param>
        /// <param name="arrayDimensions"></param>
        public void AddNewArraySymbol(string SymbolName, TypeCode typeCode, ArrayDimensions arrayDimensions)
        {
            // Empty dimensions give a scalar symbol.
            if (arrayDimensions.IsEmpty)
            {
                AddNewSymbol(SymbolName, typeCode);
                return;
            }

            ITcType arrayType = typeSystem.FindOrCreateArray(
                TypeSystemSingleton.TypeCodeToTypeName(typeCode), 
                arrayDimensions.ToArrayInfos(), -1);

            AddNewSymbol(SymbolName, arrayType);
        }

        /// <summary>
        /// Adds a symbol of the structured type created from the unmanaged type <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="SymbolName"></param>
        public void AddNewStructSymbol<T>(string SymbolName)
            where T : unmanaged
        {
            ITcType structuredType = typeSystem.GetOrCreateStructuredType<T>();

            AddNewSymbol(SymbolName, structuredType);
        }

        public void AddNewStructSymbol<T>(string SymbolName, ArrayDimensions arrayDimensions)
            where T : unmanaged
        {
            // Empty dimensions fall back to a single structure symbol rather than an empty array.
            if (arrayDimensions.IsEmpty)
            {
                AddNewStructSymbol<T>(SymbolName);
                return;
            }

            ITcType structuredType = typeSystem.GetOrCreateStructuredType<T>();
            ITcType arrayType = typeSystem.FindOrCreateArray(structuredType.Name, arrayDimensions.ToArrayInfos(), -1);

            AddNewSymbol(SymbolName, arrayType);

        }
        /// <summary>
        /// Adds a new Link symbol to the Symbol's byte array representation. The Symbol type must be registered yet in the internal type systems list.
        /// </summary>
        /// <param name="instancePath"></param>
        /// <param name="datatype"></param>
        /// <param name="size"></param>
        /// <param name="iGroup"></param>
        /// <param name="iOffset"></param>
        /// <param name="comment"></param>
        /// <param name="attributes"></param>
        public void AddNewSymbol(string instancePath, string datatype, int size, uint iGroup = 0, uint iOffset = 0, string comment = "", List<KeyValuePair<string, string>>? attributes = null)
        {
            ITcType type = typeSystem.FindTypeByName(datatype, size);
            AddNewSymbol(instancePath, type, iGroup, iOffset, comment, attributes);
        }

        private void AddNewSymbol(string instancePath, ITcType type, uint iGroup = 0, uint iOffset = 0, string comment = "", List<KeyValuePair<string, string>>? attributes = null)
        {
            // An offset of 0 means append at the current end of the sample, e.g. after symbols
            // ending at byte 6 the symbol lands at 6; an explicit offset 0 is only kept while the
            // sample is still empty.
            if (iOffset == 0)
            {
                iOffset = CurrentSampleSize;
            }

            ITcPropertyCollection properties = typeSystem.CreatePropertyCollection(attributes);

            // Keep this port number in step with the one passed to GenerateSymbolInfoOfPort in
            // GetRawBytes.
            infoGen.AddNewSymbol(instancePath, type.Guid, 851, iGroup, iOffset, properties, comment);
            // The byte size is taken for the type system's own target.
            IncreaseSampleSize(iOffset, (uint)type.GetByteSize(typeSystem.Target));
        }

        public void AddNewSymbol(TcIoTSymbol symbol, uint iOffset)
        {
            // Group, comment and properties are taken over from the source symbol; only the offset
            // is chosen by the caller, with 0 again meaning append.
            if (iOffset == 0)
            {
                iOffset = CurrentSampleSize;
            }
            AddNewSymbol(symbol, symbol.IGroup, iOffset, symbol.Comment, symbol.RawSymbol.Properties);
        }

        public void AddNewSymbol(TcIoTSymbol symbol, uint iGroup, uint iOffset, string comment = "", List<KeyValuePair<string, string>>? attributes = null)
        {
            if (iOffset == 0)
            {
                iOffset = CurrentSampleSize;
            }
            ITcPropertyCollection properties = typeSystem.CreatePropertyCollection(attributes);

            AddNewSymbol(symbol, iGroup, iOffset, comment, properties);
        }

        private void AddNewSymbol(TcIoTSymbol symbol, uint iGroup, uint iOffset, string comment = "", ITcPropertyCollection? properties = null)
        {
            try
            {
                // A type unknown to this type system is copied over from the symbol's own type
                // system: its referenced types first, then the type itself, so its dependencies
                // are present when it is added.
                ITcType type = typeSystem.LookupTypeByGuid(symbol.TypeGuid);
                if (type is null)
                {
                    ITcGuidCollection? referencedTypes = symbol.RawSymbol.Type.ReferencedTypes(true);
                    if (referencedTypes != null)
                    {
                        for (int i = 0; i < referencedTypes.Size; i++)
                        {
                            ITcType referencedType = symbol.RawSymbol.Type.TypeSystem.LookupTypeByGuid(referencedTypes[i]);

                            // Referenced types the source type system cannot resolve are skipped
                            // without error.
                            if (referencedType != null)
                            {
                                typeSystem.AddType(referencedType);
                            }
                        }
                    }
                    typeSystem.AddType(symbol.RawSymbol.Type);
                    // Looked up again by guid after adding, so the steps below use the type held
                    // by this type system.
                    type = typeSystem.LookupTypeByGuid(symbol.TypeGuid);
                }

                infoGen.AddNewSymbol(symbol.Name, type.Guid, 851, iGroup, iOffset, properties, comment);
                IncreaseSampleSize(iOffset, (uint)type.GetByteSize(typeSystem.Target));
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Adds a new symbol type file to the current type list.
        /// </summary>
        /// <param name="typesPath"></param>
        public void AddTypesFromXmlFile(string typesPath)
        {
            // A null or empty path loads nothing, which is how the constructor's default is
            // handled.
            if (!string.IsNullOrEmpty(typesPath))
            {
                typeSystem.LoadTypesFromXmlFile(typesPath);
            }
        }

        /// <summary>
        /// Checks if the symbol type already exists in the current ITcAdsSymbolInfoBuilder
        /// </summary>
        /// <param name="dataType">datatype to look for</param>
        /// <returns>true if the datatype was found else false</returns>
        public bool TypeExists(string dataType)
        {
            // Any number of types with that name counts; a null result is treated like no match.
            ITcTypeCollection? list = typeSystem.LookupTypesByName(dataType);
            if (list is not null && list.Size > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the bytes occupied by this type
        /// </summary>
        /// <param name="dataType">typename</param>
        /// <returns>the number of bytes</returns>
        public long GetTypeByteSize(string dataType)
        {
            ITcTypeCollection? list = typeSystem.LookupTypesByName(dataType);
            if (list is not null && list.Size > 0)
            {
                // Uses the first type of that name, measured for X64; 0 is also returned when no
                // type of that name exists, so a missing type and a zero-size one look alike.
                return list[0].GetByteSize(TcTarget.X64);
            }
            return 0;
        }

        /// <summary>
        /// Creates a Structured type out of a list of <see cref="TcJsonValue"/> items.
        /// </summary>
        /// <param name="dataType">typename</param>
        /// <param name="values">values to parse for the struct</param>
        public void CreateStructuredType(string dataType, IEnumerable<TcJsonValue> values)
        {
            // Compiles because each TcJsonValue is an IStructuredTypeInfo; the sequence is passed
            // on through covariance.
            _CreateStructuredType(dataType, values);
        }

        /// <summary>
        /// Creates a Structured type out of a list of <see cref="IStructuredTypeInfo"/> items.
        /// </summary>
        /// <param name="dataType">typename</param>
        /// <param name="values">values to parse for the struct</param>
        public void CreateStructuredType(string dataType, IEnumerable<IStructuredTypeInfo> values)
        {
            _CreateStructuredType(dataType, values);
        }

        /// <summary>
        /// Creates a Structured type out of a list of <see cref="IStructuredTypeInfo"/> items.
        /// </summary>
        /// <param name="dataType">typename</param>
        /// <param name="values">values to parse for the struct</param>
        internal ITcType _CreateStructuredType(string dataType, IEnumerable<IStructuredTypeInfo> values)
        {
            // The structure is registered right away so that symbols and arrays created later can
            // refer to it in this type system.
            ITcType structure = typeSystem.CreateStructuredType(dataType, values);
            typeSystem.AddType(structure);
            return structure;
        }

        /// <summary>
        /// creates a STRING type with the defined size
        /// </summary>
        /// <param name="size"></param>
        public void CreateStringType(int size)
        {
            typeSystem.CreateStringType(size);
        }

        /// <summary>
        /// Creates a WSTRING type with the defined size
        /// </summary>
        /// <param name="size"></param>
        public void CreateWStringType(int size)
        {
            typeSystem.CreateWStringType(size);
        }
        /// <summary>
        /// Creates a byte array type with the defined size
        /// </summary>
        /// <param name="size"></param>
        public void CreateByteArray(int size)
        {
            typeSystem.CreateByteArray(size);
        }

        /// <summary>
        /// Creates an array type out of the base type name. The levels tak an enumerable of 
        /// Array bounds. 
        /// <see cref="TwinCAT.IoT.Communication.Stream.TcIoTArrayInfo"/> 
        /// </summary>
        /// <param name="baseType"></param>
        /// <param name="levels"></param>
        /// <param name="baseTypeSize"></param>
        /// <returns>array type name</returns>
        public string CreateArray(string baseType, IEnumerable<TcIoTArrayInfo> levels, int baseTypeSize = -1)
        {
            // This and the Create methods below return an empty string, never null, when the type
            // system yields no type.
            return typeSystem.CreateArray(baseType, levels, baseTypeSize)?.Name ?? string.Empty;
        }

        /// <summary>
        /// create a new array definition in the typesystem with given array size
        /// </summary>
        /// <param name="baseType">base type to instantiate</param>
        /// <param name="arrayLength">array size</param>
        /// <param name="baseTypeSize">base type size</param>
        /// <returns>array name</returns>
        public string CreateArray(string baseType, uint arrayLength, int baseTypeSize = -1)
        {
            return typeSystem.CreateArray(baseType, arrayLength, baseTypeSize)?.Name ?? string.Empty;
        }

        public string CreateArray(string arrayTypeName, string baseType, IEnumerable<TcIoTArrayInfo> levels, int baseTypeSize = -1, List<KeyValuePair<string, string>>? attributes = null)
        {
            return typeSystem.CreateArray(arrayTypeName, baseType, levels, baseTypeSize, attributes)?.Name ?? string.Empty;
        }

        public string CreateEnum(string name, string baseTypeName, IDictionary<string, long> enumValues, List<KeyValuePair<string, string>>? attributes = null)
        {
            return typeSystem.CreateEnum(name, baseTypeName, enumValues, attributes)?.Name ?? string.Empty;
        }

        public string CreateOpaqueType(string name, long byteSize)
        {
            return typeSystem.CreateOpaqueType(name, byteSize)?.Name ?? string.Empty;
        }

        public string CreateAlias(string name, string baseTypeName, List<KeyValuePair<string, string>>? attributes = null)
        {
            return typeSystem.CreateAlias(name, baseTypeName, attributes)?.Name ?? string.Empty;
        }

        /// <summary>
        /// with pointer and references type syntax in mind the starting asterisk (*) must already be in the baseTypeName
        /// </summary>
        /// <param name="baseTypeName"></param>
        /// <param name="level"></param>
        /// <param name="flags"></param>
        /// <returns></returns>
        public string CreatePointer(string baseTypeName, int level = 1, TcConstFlags flags = TcConstFlags.None)
        {
            return typeSystem.CreatePointer(baseTypeName, level, flags)?.Name ?? string.Empty;
        }

        /// <summary>
        /// as references can be const it is possible to give that extra
        /// </summary>
        /// <param name="baseTypeName"></param>
        /// <param name="isConst"></param>
        /// <returns></returns>
        public string CreateReference(string baseTypeName, bool isConst = false)
        {
            return typeSystem.CreateReference(baseTypeName, isConst)?.Name ?? string.Empty;
        }

        /// <summary>
        /// Generates the raw symbol information of the added symbols.
        /// If the symbol header carries no layout hash, one is computed from the raw bytes and written into the header.
        /// </summary>
        /// <param name="layout"></param>
        /// <returns></returns>
        public byte[] GetRawBytes(out Guid layout)
        {
            byte[] rawBytes = infoGen.GenerateSymbolInfoOfPort(port: 851,
                symbolHdrVersion: TcSymbolHdrVer.V3,
                symbolInfoContent: TcSymbolInfoContent.AdsTypeInfosContentByDefault);
            TcIoTSymbolStream.SymbolHeader symbolHeader = new TcIoTSymbolStream.SymbolHeader(rawBytes);
            // With no hash in the header, the layout becomes the MD5 of the whole raw block as
            // generated, so the same symbol set and header always yield the same layout.
            if (symbolHeader.Hash == Guid.Empty)
            {
                // Create new layout (Guid) for the symbols
                layout = Guid.Empty;
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    byte[] md5Bytes = md5.ComputeHash(rawBytes);
                    // An MD5 digest is 16 bytes, exactly what the Guid byte constructor needs.
                    layout = new Guid(md5Bytes);
                }
                symbolHeader.Hash = layout;

                // Write Layout into Symbol-Raw:
                byte[] newSymbolHeaderBytes = symbolHeader.GetSymbolHeaderBytes();
                // The new header is copied over the first bytes of the block only if the block is
                // at least as long; otherwise the returned bytes keep the empty hash while layout
                // still carries the computed one.
                if (rawBytes.Length >= newSymbolHeaderBytes.Length)
                {
                    Array.Copy(newSymbolHeaderBytes, rawBytes, newSymbolHeaderBytes.Length);
                }

            }
            // Either the hash already present in the header or the one just computed.
            layout = symbolHeader.Hash;
            return rawBytes;
        }

        /// <summary>
        /// Reset is called only on an explicit Dispose; if it throws, the error is swallowed and
        /// infoGen is kept, yet the factory still counts as disposed. The type system itself is
        /// never reset here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                if (infoGen != null)
                {
                    try
                    {
                        infoGen.Reset();
                        infoGen = null;
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer path releases nothing; it only marks the instance as disposed.
        /// </summary>
        ~TcIoTSymbolFactory()
        {
            Dispose(false);
        }
    }
}
