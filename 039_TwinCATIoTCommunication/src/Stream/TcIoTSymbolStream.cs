using Privalix.TwinCAT.TypeSystem;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using TwinCAT.IoT.Communication.TypeSystem;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Definition;
using System.Security.Cryptography;
namespace TwinCAT.IoT.Communication.Stream
{
	/// <summary>
	/// represents a symbol stream - One or more symbols and its behavior as binary object
	/// </summary>
	public class TcIoTSymbolStream : TwinCAT.IoT.Definition.ITcIoTSymbolStream, IDisposable
	{
		/// <summary>
		/// Enumeration of bit flags to be defined in header
		/// </summary>
		[Flags]
		public enum SymbolFlags : uint
		{
			/// <summary>
			/// Bit values are stored as the raw UInt32 Flags field of the header, so existing
			/// values must not be renumbered.
			/// </summary>
			OnlineChange = 1,
			Target64Bit = 2,
			BaseTypesIncluded = 4,
			/// <summary>
			/// A set flag that has no member here still survives the cast into SymbolFlags, because
			/// the raw number is kept as it is.
			/// </summary>
			PerformQSort = 8
		}
		/// <summary>
		/// Represenation of the symbol stream header
		/// </summary>
		public struct SymbolHeader
		{
			/// <summary>
			/// The field order below is the binary layout. The reading constructor and
			/// GetSymbolHeaderBytes must both follow it exactly. Written out, it takes 64 bytes: 4
			/// for the version and HeadSize fields, 44 for eleven UInt32 values and 16 for the
			/// Guid.
			/// </summary>
			public byte MajorVersion;
			public byte MinorVersion;
			public UInt16 HeadSize;

			public UInt32 Symbols;
			public UInt32 SymbolSize;

			public UInt32 DataTypes;
			public UInt32 DataTypeSize;
			public UInt32 UsedDynamicSymbols;

			public UInt32 CodePage;
			public SymbolFlags Flags;

			public UInt32 Reserved1;
			public UInt32 Reserved2;
			public UInt32 Reserved3;
			public UInt32 Reserved4;

			/// <summary>
			/// This is the layout hash that CreateLayout writes. Guid.Empty means no hash has been
			/// stored yet.
			/// </summary>
			public Guid Hash;

			public SymbolHeader(byte[] bytes)
			{
				// Every field is zeroed first, so a null or too-short array gives an all-zero
				// header instead of throwing. In particular, its Flags then lack Target64Bit.
				MajorVersion = 0;
				MinorVersion = 0;
				HeadSize = 0;
				Symbols = 0;
				SymbolSize = 0;
				DataTypes = 0; ;
				DataTypeSize = 0;
				UsedDynamicSymbols = 0;
				CodePage = 0;
				Flags = 0;
				Reserved1 = 0;
				Reserved2 = 0;
				Reserved3 = 0;
				Reserved4 = 0;
				Hash = Guid.Empty;

				// Only the first bytes are read. Any symbol and data type data that follows the
				// header is ignored here.
				if (bytes != null && bytes.Length >= 62)
				{
					using (BinaryReader br = new BinaryReader(new MemoryStream(bytes)))
					{
						MajorVersion = br.ReadByte();
						MinorVersion = br.ReadByte();
						HeadSize = br.ReadUInt16();

						Symbols = br.ReadUInt32();
						SymbolSize = br.ReadUInt32();
						DataTypes = br.ReadUInt32();
						DataTypeSize = br.ReadUInt32();
						UsedDynamicSymbols = br.ReadUInt32();

						CodePage = br.ReadUInt32();
						Flags = (SymbolFlags)Enum.ToObject(typeof(SymbolFlags), br.ReadUInt32());

						Reserved1 = br.ReadUInt32();
						Reserved2 = br.ReadUInt32();
						Reserved3 = br.ReadUInt32();
						Reserved4 = br.ReadUInt32();

						// The 16 bytes use the same byte order as Guid.ToByteArray, so a read
						// followed by a write returns the same bytes.
						Hash = new Guid(br.ReadBytes(16));
					}
				}
			}
			/// <summary>
			/// The output has the same layout as the reading constructor. CreateLayout copies it
			/// over the start of the binary data.
			/// </summary>
			public byte[] GetSymbolHeaderBytes()
			{
				using (MemoryStream ms = new MemoryStream())
				{
					using (BinaryWriter bw = new BinaryWriter(ms))
					{
						bw.Write(MajorVersion);
						bw.Write(MinorVersion);
						bw.Write(HeadSize);
						bw.Write(Symbols);
						bw.Write(SymbolSize);
						bw.Write(DataTypes);
						bw.Write(DataTypeSize);
						bw.Write(UsedDynamicSymbols);
						bw.Write(CodePage);
						bw.Write((UInt32)Flags);
						bw.Write(Reserved1);
						bw.Write(Reserved2);
						bw.Write(Reserved3);
						bw.Write(Reserved4);
						bw.Write(Hash.ToByteArray());
					}
					return ms.ToArray();
				}
			}
		}
		/// <summary>
		/// specialized internal class of symbol table header
		/// </summary>
		class SymbolStreamHeader : Definition.ISymbolStreamHeader
		{
			/// <summary>
			/// This holds a copy of the struct, so later changes to the stream's data are not seen
			/// through this wrapper.
			/// </summary>
			SymbolHeader Header;
			internal SymbolStreamHeader(SymbolHeader header) { Header = header; }
			public byte MajorVersion => Header.MajorVersion;
			public byte MinorVersion => Header.MinorVersion;
			public UInt16 HeadSize => Header.HeadSize;
			public UInt32 Symbols => Header.Symbols;
			public UInt32 SymbolSize => Header.SymbolSize;
			public UInt32 DataTypes => Header.DataTypes;
			public UInt32 DataTypeSize => Header.DataTypeSize;
			public UInt32 UsedDynamicSymbols => Header.UsedDynamicSymbols;
			public UInt32 CodePage => Header.CodePage;
			public SymbolFlags Flags => (SymbolFlags)Enum.ToObject(typeof(SymbolFlags), (UInt32)Header.Flags);
			/// <summary>
			/// The interface exposes the flags as a raw number rather than as the enum.
			/// </summary>
			UInt32 Definition.ISymbolStreamHeader.Flags => (UInt32)Flags;
			public UInt32 Reserved1 => Header.Reserved1;
			public UInt32 Reserved2 => Header.Reserved2;
			public UInt32 Reserved3 => Header.Reserved3;
			public UInt32 Reserved4 => Header.Reserved4;
			public Guid Hash => Header.Hash;

			public byte[] GetSymbolHeaderBytes()
			{
				return Header.GetSymbolHeaderBytes();
			}
		}
		/// <summary>
		/// implementation of symbol stream as  byte[]
		/// </summary>
		byte[] binData;
		/// <summary>
		/// The underlying symbol collection of TwinCAT.TypeNative
		/// </summary>
		TcSymbolCollection symColl;
		/// <summary>
		/// global type system wrapper
		/// </summary>
		TwinCAT.IoT.Communication.TypeSystem.TypeSystemSingleton typeSystem;
		/// <summary>
		/// represenation as symbol collection
		/// </summary>
		TcIoTSymbolCollection symbolsColl;
		/// <summary>
		/// This is set by the Symbols getter when symColl was just rebuilt from binary data. It
		/// tells the getter to replace the symbolsColl wrapper.
		/// </summary>
		bool newCollection = false;
		/// <summary>
		/// constructor of empty symbold stream
		/// </summary>
		public TcIoTSymbolStream() : this(null, false, null) { }
		/// <summary>
		/// constructor of empty symbold stream
		/// </summary>
		public TcIoTSymbolStream(bool separateTypeSystemInstance) : this(null, separateTypeSystemInstance, null) { }
		/// <summary>
		/// constructor with a symbol stream as byte[]
		/// </summary>
		/// <param name="binaryStream">a valid TwinCAT symbol table as byte[] </param>
		public TcIoTSymbolStream(byte[] binaryStream) : this(binaryStream, false, null) { }
		/// <summary>
		/// constructor with a symbol stream as byte[]
		/// </summary>
		/// <param name="binaryStream">a valid TwinCAT symbol table as byte[] </param>
		public TcIoTSymbolStream(byte[] binaryStream, bool separateTypeSystemInstance) : this(binaryStream, separateTypeSystemInstance, null) { }
		/// <summary>
		/// constructor of empty streams with types of TypeSystem
		/// </summary>
		/// <param name="baseTypesPath">Path and filename of TcBase.xml</param>
		public TcIoTSymbolStream(string baseTypesPath) : this(null, false, baseTypesPath) { }
		/// <summary>
		/// constructor of streams as byte[] with existing types of TypeSystem
		/// </summary>
		/// <param name="binaryStream">a valid TwinCAT symbol table as byte[] </param>
		/// <param name="baseTypesPath">Path and filename of TcBase.xml</param>
		public TcIoTSymbolStream(byte[] binaryStream, string baseTypesPath) : this(binaryStream, false, baseTypesPath)
		{
		}
		/// <summary>
		/// main constructor to create a symbol stream
		/// </summary>
		/// <param name="binaryStream">a valid TwinCAT symbol table as byte[] </param>
		/// <param name="separateTypeSystemInstance">True: Uses a private TypeSystem Instance, False: Using the global TypeSystem Instance</param>
		/// <param name="baseTypesPath">Path and filename of TcBase.xml</param>
		public TcIoTSymbolStream(byte[] binaryStream, bool separateTypeSystemInstance, String baseTypesPath)
		{
			// This runs before any type system is chosen, so it happens for every constructor
			// overload.
			ResolveTypeSystemHelper.Initialize("");
			try
			{

				if (binaryStream != null)
				{
					// binData must be assigned before Header is read below, because Header parses
					// BinaryData.
					binData = binaryStream;
					if (!separateTypeSystemInstance)
					{
						// set the specific endianness
						if (Header.Flags.HasFlag(SymbolFlags.Target64Bit))
						{
							typeSystem = TypeSystemSingleton.Instance(TcTarget.Native64);
						}
						else
						{
							typeSystem = TypeSystemSingleton.Instance(TcTarget.Native32);
						}

						if(!String.IsNullOrEmpty(baseTypesPath))
						{
							if(System.IO.File.Exists(baseTypesPath))
							{
								// Types are loaded only if the file exists. A missing path is
								// skipped without an error.
								typeSystem.LoadTypesFromXmlFile(baseTypesPath);
							}
						}
					}
					else
					{
						// create a private type system with the specific endianness
						if (Header.Flags.HasFlag(SymbolFlags.Target64Bit))
						{
							typeSystem = new TypeSystemSingleton(TcTarget.Native64);
						}
						else
						{
							typeSystem = new TypeSystemSingleton(TcTarget.Native32);
						}
						if (!String.IsNullOrEmpty(baseTypesPath))
						{
							if (System.IO.File.Exists(baseTypesPath))
							{
								typeSystem.LoadTypesFromXmlFile(baseTypesPath);
							}
						}
						// Reading Symbols here parses the binary data right away with the private
						// type system. Without it, parsing would wait until the first access.
						_ = Symbols;     // Read from binary data
					}
				}
				else
				{
					// With no data, the global instance follows the host OS width.
					if (!separateTypeSystemInstance)
					{
						// set the default endianness
						if (Environment.Is64BitOperatingSystem)
						{
							typeSystem = TypeSystemSingleton.Instance(TcTarget.Native64);
						}
						else
						{
							typeSystem = TypeSystemSingleton.Instance(TcTarget.Native32);
						}
					}
					else
					{
						// create a private type system with the specific endianness
						if (Environment.Is64BitOperatingSystem)
						{
							typeSystem = new TypeSystemSingleton(TcTarget.Native64);
						}
						else
						{
							typeSystem = new TypeSystemSingleton(TcTarget.Native32);
						}
					}
				}
				// This is the default port passed to GenerateSymbolInfoOfPort. Callers may change
				// it before the binary data is generated.
				AdsPort = 851;

			}
			catch (Exception)
			{
				throw;
			}
		}
		/// <summary>
		/// add a new symbol instance to the collection for a symbol stream
		/// </summary>
		/// <param name="symbolInstanceName">full name of the symbol instance</param>
		/// <param name="datatype">data type nameample "DUT.SampleStructure"</param>
		/// <param name="iGroup">index group "n.A."</param>
		/// <param name="iOffset">index offset "n.A."</param>
		public void AddNewSymbol(string symInstacnePath, string symComment, string datatype, uint iGroup, uint iOffset, string comment, List<KeyValuePair<string, string>> attributes)
		{
			// A size of 0 means no sized type is wanted. Sized types are only used for STRING,
			// WSTRING and BYTE[].
			AddNewSymbol(symInstacnePath, symComment, datatype, iGroup, iOffset, comment, attributes, 0);
		}
		/// <summary>
		/// add a new symbol instance to the collection for a symbol stream
		/// </summary>
		/// <param name="symbolInstanceName">full name of the symbol instance</param>
		/// <param name="datatype">data type nameample "DUT.SampleStructure"</param>
		/// <param name="iGroup">index group "n.A."</param>
		/// <param name="iOffset">index offset "n.A."</param>
		/// <param name="size">optional size parameter for dynamic data types "T_MaxString","T_WString"</param>
		/// <exception cref="Exception">The Exception</exception>
		public void AddNewSymbol(string symInstacnePath, string symComment, string datatype, uint iGroup, uint iOffset, string comment, List<KeyValuePair<string, string>> attributes, int size)
		{
			try
			{
				// creating the TwinCAT property collection for 
				ITcPropertyCollection collAttributes = this.typeSystem.CreatePropertyCollection(attributes);

				// lookup the base type of the symbol
				ITcTypeCollection collDatatypes = typeSystem.LookupTypesByName(datatype);
				// Here size counts the terminator. For example, size 81 looks up STRING(80).
				if (datatype == "STRING")
				{
					// If the type is missing, a new one is created and added to the collection
					// that was just looked up. The loop below then finds it.
					collDatatypes = typeSystem.LookupTypesByName($"STRING({(size - 1)})");
					if(collDatatypes.Size == 0)
					{
						var tmpDataType = CreateStringTypeInternal(size);
						collDatatypes.InsertItem(tmpDataType.Guid, tmpDataType);
					}
				} else if(datatype == "WSTRING") {
					// Here size counts two bytes per character plus one. For example, size 161
					// gives (160)/2 = WSTRING(80).
					collDatatypes = typeSystem.LookupTypesByName($"WSTRING({((size - 1) / 2)})");
					if (collDatatypes.Size == 0)
					{
						var tmpDataType = CreateWStringTypeInternal(size);
						collDatatypes.InsertItem(tmpDataType.Guid, tmpDataType);
					}
				} else if (datatype == "BYTE[]")
				{
					// The name uses 0..size as its bounds. The created type is passed size as its
					// length.
					collDatatypes = typeSystem.LookupTypesByName($"ARRAY [0..{size}] OF BYTE");
					if (collDatatypes.Size == 0)
					{
						var tmpDataType = _CreateByteArray(size);
						collDatatypes.InsertItem(tmpDataType.Guid, tmpDataType);
					}
				} else if (collDatatypes.Size == 0)
				{
					// An unknown type name falls back to BYTE instead of failing.
					collDatatypes = typeSystem.LookupTypesByName("BYTE");
				}
				// Only the first match is used. If nothing matched at all, datatypeType stays
				// null.
				ITcType datatypeType = null;
				foreach (ITcType type in collDatatypes)
				{
					datatypeType = type;
					break;
				}

				if (symColl == null)
					_ = Symbols;     // Read from binary data
				if (symColl == null)
					symColl = new TcSymbolCollection();

				ITcLangTxt langText = typeSystem.CreateLangTxt(comment);
				ITcSymbol addedSymbol = symColl.CreateItem(symInstacnePath, datatypeType, this.typeSystem.Target, langText, collAttributes);
				if(addedSymbol != null)
				{
					// Any existing IndexGroup and IndexOffset entries are removed first, so the
					// AddItem calls below do not create duplicates.
					if (addedSymbol.AddressInfos.Size > 0)
					{
						// remove not supported fields
						var addItem1 = (from ITcNvp n in addedSymbol.AddressInfos.OfType<ITcNvp>() where n.Name == "IndexGroup" select n).FirstOrDefault();
						if (addItem1 != null)
						{
							addedSymbol.AddressInfos.RemoveItem(addItem1);
						}
						var addItem2 = (from ITcNvp n in addedSymbol.AddressInfos.OfType<ITcNvp>() where n.Name == "IndexOffset" select n).FirstOrDefault();
						if (addItem2 != null)
						{
							addedSymbol.AddressInfos.RemoveItem(addItem2);
						}
					}

					// read only address information
					typeSystem.AddItem(addedSymbol.AddressInfos, "IndexGroup", iGroup);
					typeSystem.AddItem(addedSymbol.AddressInfos, "IndexOffset", iOffset);

					// reset the cache binary data
					binData = null;
				}

			}
			catch (Exception)
			{
				throw;
			}
		}
		/// <summary>
		/// Add a new symbol instance to the collection of a symbol stream
		/// </summary>
		/// <param name="symbol">a prepared <see cref="TcIoTSymbol"/></param>
		/// <param name="iOffset">offset address of the symbol</param>
		/// <exception cref="ArgumentException"></exception>
		public void AddNewSymbol(TcIoTSymbol symbol, uint iOffset)
		{
			try
			{
				// The type is looked up by Guid first. The symbol's own type is registered only
				// when the type system does not know it yet.
				ITcType dataType = typeSystem.LookupTypeByGuid(symbol.TypeGuid);
				if(dataType == null)
				{
					typeSystem.AddType(symbol.RawSymbol.Type);
					// new try to aquire the data type
					dataType = typeSystem.LookupTypeByGuid(symbol.TypeGuid);
				}
				if (symColl == null)
					_ = Symbols;     // Read from binary data
				if (symColl == null)
				{
					symColl = new TcSymbolCollection();
				}

				// This uses the looked-up dataType, so the symbol points at the registered type
				// instance.
				ITcSymbol addedSymbol = symColl.CreateItem(symbol.Name, dataType, typeSystem.Target, symbol.RawSymbol.Comment, symbol.RawSymbol.Properties);
				if (addedSymbol != null)
				{
					if (addedSymbol.AddressInfos.Size > 0)
					{
						// remove not supported fields
						var addItem1 = (from ITcNvp n in addedSymbol.AddressInfos.OfType<ITcNvp>() where n.Name == "IndexGroup" select n).FirstOrDefault();
						if (addItem1 != null)
						{
							addedSymbol.AddressInfos.RemoveItem(addItem1);
						}
						var addItem2 = (from ITcNvp n in addedSymbol.AddressInfos.OfType<ITcNvp>() where n.Name == "IndexOffset" select n).FirstOrDefault();
						if (addItem2 != null)
						{
							addedSymbol.AddressInfos.RemoveItem(addItem2);
						}
					}

					// read only address information
					typeSystem.AddItem(addedSymbol.AddressInfos, "IndexGroup", symbol.IGroup);
					// Only the index group is taken from the symbol. The offset always comes from
					// the iOffset argument.
					typeSystem.AddItem(addedSymbol.AddressInfos, "IndexOffset", iOffset);

					// reset the cache binary data
					binData = null;
				}

			}
			catch (Exception)
			{
				throw;
			}
		}
		/// <summary>
		/// add a <see cref="TcIoTSymbol"/> to the symbol stream
		/// </summary>
		/// <param name="sym">symbol to add</param>
		/// <param name="iOffset">offset address in bytes</param>
		public void AddSymbol(TcIoTSymbol sym, uint iOffset)
		{
			try
			{
				// A null symbol is ignored without an error.
				if (sym != null)
				{
					if(sym.RawSymbol.AddressInfos.Size > 0)
					{
						// remove not supported fields
						var addItem1 = (from ITcNvp n in sym.RawSymbol.AddressInfos.OfType<ITcNvp>() where n.Name == "IndexGroup" select n).FirstOrDefault();
						if (addItem1 != null)
						{
							sym.RawSymbol.AddressInfos.RemoveItem(addItem1);
						}
						var addItem2 = (from ITcNvp n in sym.RawSymbol.AddressInfos.OfType<ITcNvp>() where n.Name == "IndexOffset" select n).FirstOrDefault();
						if (addItem2 != null)
						{
							sym.RawSymbol.AddressInfos.RemoveItem(addItem2);
						}
					}

					// read only address information
					typeSystem.AddItem(sym.RawSymbol.AddressInfos, "IndexGroup", sym.IGroup);
					typeSystem.AddItem(sym.RawSymbol.AddressInfos, "IndexOffset", iOffset);

					AddSymbol(sym);

				}
            }
			catch (Exception)
			{
				throw;
			}
		}
		/// <summary>
		/// add a <see cref="TcIoTSymbol"/> to the symbol stream
		/// </summary>
		/// <param name="sym">symbol to add</param>
		public void AddSymbol(TcIoTSymbol sym)
		{
			if (sym != null)
			{
				if (typeSystem.LookupTypeByGuid(sym.TypeGuid) == null)
				{
					typeSystem.AddType(sym.RawSymbol.Type);
				}
				if (symColl == null)
					_ = Symbols;     // Read from binary data
				if (symColl == null)
				{
					symColl = new TcSymbolCollection();
				}
				symColl.AddItem(sym.RawSymbol);

				// reset the cache binary data
				binData = null;
			}
		}
		/// <summary>
		/// check a data type-name by <see cref="TypeSystem"/>
		/// </summary>
		/// <param name="dataType">data type-name</param>
		/// <returns>true = if exists</returns>
		public bool TypeExists(string dataType)
		{
			// A null result and an empty result are both treated as "does not exist".
			var tmp = typeSystem.LookupTypesByName(dataType);
			if (tmp != null)
			{
				if (tmp.Size > 0)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Recieving the generic byte size of a data type by the <see cref="TypeSystem"/>
		/// </summary>
		/// <param name="dataType">generic data type | path: ref. <see cref="Data.DataTypes"/></param>
		/// <returns>byte size of the data type</returns>
		public long GetTypeByteSize(string dataType)
		{
			var tmp = typeSystem.LookupTypesByName(dataType);
			if (tmp != null)
			{
				if (tmp.Size > 0)
				{
					// The size is always measured for a 64-bit target, whatever target this stream
					// uses. It returns 0 if the name is unknown.
					return tmp[0].GetByteSize(TcTarget.Native64);
				}
			}
			return 0;
		}
        /// <summary>
        /// Create a new structure type by reading the definition of the type from a JSON-String
        ///
        /// JSON Format example:
        /// [
        ///	 { "Name": "Bool31", "DataType": "BOOL", "Attributes": null },
        ///	 { "Name": "YBool", "DataType": "INT", "Attributes": null },
        ///	 { "Name": "WordW", "DataType": "WSTRING", "Attributes": null }
        /// ]
        /// </summary>
        /// <param name="jsonValues">collection of <see cref="TcJsonValue"/> items</param>
        public void CreateStructuredType(string dataType, IEnumerable<PayLoad.TcJsonValue> values)
        {
			_CreateStructuredType(dataType, values);
        }
		/// <summary>
		/// Create a new structure type by reading the definition of the type from a JSON-String
		///
		/// JSON Format example:
		/// [
		///	 { "Name": "Bool31", "DataType": "BOOL", "Attributes": null },
		///	 { "Name": "YBool", "DataType": "INT", "Attributes": null },
		///	 { "Name": "WordW", "DataType": "WSTRING", "Attributes": null }
		/// ]
		/// </summary>
		/// <param name="jsonValues">collection of <see cref="TcJsonValue"/> items</param>
		internal ITcType _CreateStructuredType(string dataType, IEnumerable<PayLoad.TcJsonValue> values)
        {
            // The created type is registered with the type system right away, so later lookups by
            // name find it.
            ITcType dataTypeType = typeSystem.CreateStructuredType(dataType, values);
            typeSystem.AddType(dataTypeType);
			return dataTypeType;
        }
		/// <summary>
		/// Create a new STRING data type by reading the given length
		/// </summary>
		/// <param name="size">string size</param>
		public void CreateStringType(int size)
		{
			CreateStringTypeInternal(size);
		}
		ITcType CreateStringTypeInternal(int size)
		{
			return typeSystem.CreateStringType(size);
		}
		/// <summary>
		/// Create a new WSTRING data type by reading the given length
		/// </summary>
		/// <param name="size">string size</param>
		public void CreateWStringType(int size)
		{
			CreateWStringTypeInternal(size);
		}
		ITcType CreateWStringTypeInternal(int size)
		{
			return typeSystem.CreateWStringType(size);
		}
		/// <summary>
		/// Create a new BYTE-array data type by reading the given size
		/// </summary>
		/// <param name="size">size of array</param>
		public void CreateByteArray(int size)
		{
			_CreateByteArray(size);
		}
		ITcType _CreateByteArray(int size)
		{
			// A base type size of -1 lets the type system work out the size of BYTE.
			return typeSystem.CreateArray("BYTE", (UInt32)size, -1);
		}
		/// <summary>
		/// Create a new ArrayType if not exists
		/// </summary>
		/// <param name="baseType">basetype of the array</param>
		/// <param name="arrayLength">the length of every array dimesion</param>
		/// <param name="baseTypeSize">optional base type size </param>
		/// <returns>the TypeName of the new ArrayType</returns>
		public string CreateArray(string baseType, uint arrayLength, int baseTypeSize = -1)
		{
			ITcType dataTypeType = typeSystem.CreateArray(baseType, arrayLength, baseTypeSize);
			// An empty string is returned if the type system returned no type.
			return dataTypeType?.Name ?? "";
		}
		/// <summary>
		/// create a new ArrayType with a different base type if not exists
		/// </summary>
		/// <param name="baseType">basetype of the array</param>
		/// <param name="levels">the collection of dimension sizes</param>
		/// <param name="baseTypeSize">optional base type size </param>
		/// <returns>the TypeName of the new ArrayType</returns>
		public string CreateArray(string baseType, IEnumerable<TcIoTArrayInfo> levels, int baseTypeSize = -1)
		{
			ITcType dataTypeType = typeSystem.CreateArray(baseType, levels, baseTypeSize);
			return dataTypeType?.Name ?? "";
		}
		/// <summary>
		/// create a new ArrayType with a different base type if not exists
		/// </summary>
		/// <param name="arrayTypeName">the name of the array type</param>
		/// <param name="baseType">basetype of the array</param>
		/// <param name="levels">the collection of dimension sizes</param>
		/// <param name="baseTypeSize">optional base type size </param>
		/// <param name="attributes">The attributes (empty: null)</param>
		/// <returns>the TypeName of the new ArrayType</returns>
		public string CreateArray(string arrayTypeName, string baseType, IEnumerable<TcIoTArrayInfo> levels, int baseTypeSize = -1, List<KeyValuePair<string, string>> attributes = null)
		{
			ITcType dataTypeType = typeSystem.CreateArray(arrayTypeName, baseType, levels, baseTypeSize, attributes);
			return dataTypeType?.Name ?? "";
		}
		/// <summary>
		/// symbol representation of the byte[]
		/// </summary>
		public TcIoTSymbolCollection Symbols
		{
			// This rebuilds symColl from BinaryData when it has never been built or is empty.
			// Otherwise it keeps the collection built from added symbols.
			get
			{
				newCollection = false;
				if (symColl == null)
				{
					byte[] sb = BinaryData;
					if (sb != null)
					{
						symColl = this.typeSystem.GenerateSymbols(sb);
						newCollection = true;
					}
				}
				else
				{
					if (symColl.Size == 0)
					{
						// An empty collection is replaced, not filled. Only a non-null BinaryData
						// can bring symbols back.
						symColl.RemoveAll();
						if (BinaryData != null)
						{
							symColl = this.typeSystem.GenerateSymbols(BinaryData);
							newCollection = true;
						}
					}
				}
				if (newCollection || symbolsColl == null)
				{
					// The previous wrapper is disposed before it is replaced, so only one wrapper
					// stays live for symColl.
					if (symbolsColl != null)
					{
						symbolsColl.Dispose();
					}
					if (symColl != null)
					{
						symbolsColl = new TcIoTSymbolCollection(symColl, typeSystem);
					}
				}
				// This can return null when there are neither symbols nor binary data.
				return symbolsColl;
			}
		}
		/// <summary>
		/// return the ADS-Port of the PLC symbol table initially 0x33 (851)
		/// </summary>
		public int AdsPort { get; set; }
		/// <summary>
		/// get the symbol stream header
		/// </summary>
		public SymbolHeader Header
		{
			get
			{
				// The header is parsed again from the binary data on every read, so it is never
				// stale. This may start table generation.
				return new SymbolHeader(this.BinaryData);
			}
		}
		ISymbolStreamHeader TwinCAT.IoT.Definition.ITcIoTSymbolStream.Header => new SymbolStreamHeader(Header);
		/// <summary>
		/// the byte[] representation of symbol stream
		/// </summary>
		byte[] BinaryData
		{
			get
			{
				// Data is generated lazily and cached in binData. Any add clears the cache. An
				// empty collection leaves it null.
				if (binData == null && symColl != null)
				{
					if (symColl.Size > 0)
					{
						// This goes through the Symbols getter, which wraps the current symColl.
						binData = typeSystem.GenerateSymbolInfoOfPort(this.Symbols, (this.AdsPort));
					}
				}
				return binData;
			}
			set => binData = value;
		}
		/// <summary>
		/// Calculating the data buffer size of the symbol stream
		/// </summary>
		/// <returns>The size in bytes of the data pool</returns>
		public uint CalculateSampleSize()
		{
			TcIoTSymbolCollection symbols = this.Symbols;
			if (symbols == null) return 0;
			UInt32 sampleSize = 0;
			foreach (TcIoTSymbol symbol in symbols)
			{
				if ((symbol.Size + symbol.Offset) > sampleSize)
				{
					sampleSize = (uint)(symbol.Size + symbol.Offset);
				}
			}
			return sampleSize;
		}
		/// <summary>
		/// calculate a new md5-hash of all symbol instances
		/// </summary>
		public Guid CreateLayout()
		{
			return CreateLayout(true);
		}
		/// <summary>
		/// calculate or read a new md5-hash of all symbol instances
		/// </summary>
		/// <param name="readHeaderHash">true = read the md5-hash from header, false = recalculate the md5-hash of all symbol instances</param>
		/// <returns><see cref="Guid"/></returns>
		public Guid CreateLayout(bool readHeaderHash)
		{
			if (this.BinaryData == null)
			{
				return Guid.Empty;
			}
			SymbolHeader symbolHeaderNotification = this.Header;

			// A stored hash is reused unless the caller asks for a new one.
			if (readHeaderHash && symbolHeaderNotification.Hash != Guid.Empty)
			{
				return symbolHeaderNotification.Hash;
			}

			// The hash field is zeroed in the data before MD5 runs. This way the result does not
			// depend on a hash that was stored earlier.
			symbolHeaderNotification.Hash = Guid.Empty;
			byte[] binHeader = symbolHeaderNotification.GetSymbolHeaderBytes();
			// This writes straight into binData, which BinaryData has just filled. The stored
			// table is changed in place.
			Array.Copy(binHeader, 0, this.binData, 0, binHeader.Length);

            Guid guid = Guid.Empty;
			using (MD5 md5hash = MD5.Create())
			{
				var hash = md5hash.ComputeHash(this.binData);
				// MD5 gives 16 bytes, which is exactly the size of a Guid.
				guid = new Guid(hash);
			}

			symbolHeaderNotification.Hash = guid;
			var data = symbolHeaderNotification.GetSymbolHeaderBytes();
			// The new hash is written back into the header, so later calls with readHeaderHash
			// true return it without hashing again.
			Array.Copy(data, 0, this.binData, 0, data.Length);

			return guid;
		}
		/// <summary>
		/// the entire symbol table as byte[]
		/// </summary>
		/// <returns><see cref="Byte"/> byte[]</returns>
		public byte[] GetRawBuffer()
		{
			try
			{
				// This makes sure the returned buffer carries a layout hash.
				if (this.Header.Hash == Guid.Empty)
				{
					CreateLayout(true);
				}
				return this.BinaryData;
			}
			catch (Exception)
			{
				throw;
			}
		}
		/// <summary>
		/// the entire symbol table as byte[]
		/// </summary>
		/// <param name="symbolNames">list of single symbol names</param>
		///		<example>new List<![CDATA[<string>]]>() { "sample.varBOOL1", "sample.varINT2"}</example>
		/// <returns><see cref="Byte"/> byte[]</returns>
		public byte[] GetRawBuffer(List<string> symbolNames)
		{
			try
			{
				List<TcIoTSymbol> syms = new List<TcIoTSymbol>();
				foreach (string symbolName in symbolNames)
				{
					// Names that cannot be found are skipped, so the result can hold fewer symbols
					// than were asked for.
					TcIoTSymbol sym = this.Symbols.FindSymbol(symbolName, false);
					if (sym != null) syms.Add(sym);
				}
				return GetRawBuffer(syms);
			}
			catch (Exception)
			{
				throw;
			}
		}
		/// <summary>
		/// the entire symbol table as byte[] from a list of a <see cref="TcIoTSymbol"/> list
		/// </summary>
		/// <param name="symbols">list of <see cref="TcIoTSymbol"/></param>
		/// <returns><see cref="Byte"/> byte[]</returns>
		public byte[] GetRawBuffer(List<TcIoTSymbol> symbols)
		{
			try
			{
				// The table is built from the listed symbols alone. It is not cached and does not
				// change this stream's data.
				TcIoTSymbolCollection tempColl = new TcIoTSymbolCollection(symbols);
				return this.typeSystem.GenerateSymbolInfoOfPort(tempColl, this.AdsPort);
			}
			catch (Exception)
			{
				throw;
			}
		}
		/// <summary>
		/// Checks a symbol collection  if there are symbols addressed at runtime
		/// </summary>
		/// <returns>true if symbol exists else false</returns>
		public bool HasDynamicDataSymbols()
		{
			// This checks symbolsColl, which exists only after Symbols has been read. Before that,
			// the result is false.
			return HasDynamicDataSymbols(symbolsColl);
		}
		static bool HasDynamicDataSymbols(TcIoTSymbolCollection symbols)
		{
			if (symbols != null && symbols.Count > 0)
			{
				foreach (TcIoTSymbol sym in symbols)
				{
					if (sym.IsDynamicSizeSymbol())
					{
						return true;
					}
					// The search goes recursively into subsymbols, so a dynamic member nested at
					// any depth is found.
					if (sym.HasSubSymbols)
					{
						if (HasDynamicDataSymbols(sym.SubSymbols)) return true;
					}
				}
			}
			return false;
		}
		/// <summary>
		/// get a copy of symbol stream
		/// </summary>
		/// <returns><see cref="TcIoTSymbolStream"/></returns>
		public TcIoTSymbolStream Copy()
		{
			// The copy is built from the hashed buffer and uses the global type system instance.
			return new TcIoTSymbolStream(this.GetRawBuffer());
		}

		// To detect redundant calls
		private bool disposedValue;

		/// <summary>
		/// Dispose method for stream resources
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					// With disposing false, binData is kept and only the symbol collection is
					// cleared.
					this.BinaryData = null;
				}
				try
				{
					if (symColl != null)
					{
						symColl.RemoveAll();
						symColl = null;
					}
				}
				catch (Exception)
				{
				}

				disposedValue = true;
			}
		}

		/// <summary>
		/// Dispose method of stream resources
		/// </summary>
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
			Dispose(disposing: true);
		}
	}
}
