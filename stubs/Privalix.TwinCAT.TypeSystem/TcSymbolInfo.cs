// Stand-in for the maker's type-system library (not served): called members only, written from the callers.
using System.Text;

namespace Privalix.TwinCAT.TypeSystem
{
    internal sealed class TcAdsSymbolInfoGen : ITcAdsSymbolInfoGen
    {
        private readonly TcTypeSystem typeSystem;
        private readonly List<(int Port, TcSymbolInfo.Entry Entry)> symbols = new List<(int, TcSymbolInfo.Entry)>();

        internal TcAdsSymbolInfoGen(TcTypeSystem typeSystem) { this.typeSystem = typeSystem; }

        /// <summary>The type must be known to the type system.</summary>
        public void AddNewSymbol(string name, Guid typeGuid, int port, uint indexGroup, uint indexOffset, ITcPropertyCollection properties, string comment = null)
        {
            TcDataType type = typeSystem.Find(typeGuid)
                ?? throw new ArgumentException($"The type {typeGuid} of symbol '{name}' is not held by the type system.", nameof(typeGuid));
            symbols.Add((port, new TcSymbolInfo.Entry(name, type, indexGroup, indexOffset, comment, properties)));
        }

        public byte[] GenerateSymbolInfoOfPort(int port, TcSymbolHdrVer symbolHdrVersion, TcSymbolInfoContent symbolInfoContent) =>
            TcSymbolInfo.Write(typeSystem, symbols.Where(s => s.Port == port).Select(s => s.Entry), symbolHdrVersion);

        public void Reset() => symbols.Clear();
    }

    /// <summary>
    /// The symbol info block: a 64-byte header, then the symbol entries, then the data type entries.
    /// Header: major version, minor version (bytes), header size (ushort), symbol count, symbol block
    /// size, data type count, data type block size, dynamic symbols, code page, flags (2: 64-bit target),
    /// four reserved (uint each), layout hash (16 bytes, left empty here).
    /// Each entry starts with its byte length (uint). Strings are length-prefixed UTF-8; guids 16 bytes.
    /// Symbol: name, type name, type guid, index group, index offset, byte size, comment, properties.
    /// Data type: guid, name, category, flags, bit size (-1 for pointers: it follows the target), base type
    /// (flag, name, guid), dimensions (lower bound, elements), members (name, type name, type guid,
    /// bit offset, bit size), enum values (text, value), properties. Data types come dependencies first;
    /// the elementary types, which every type system knows, are left out.
    /// </summary>
    internal static class TcSymbolInfo
    {
        private const int HeaderSize = 64;
        private const uint Target64BitFlag = 2;

        internal sealed record Entry(string Name, TcDataType Type, uint IndexGroup, uint IndexOffset, string Comment, ITcPropertyCollection Properties);

        internal static byte[] Write(TcTypeSystem typeSystem, IEnumerable<Entry> symbols, TcSymbolHdrVer version) =>
            Write(typeSystem, symbols.ToList(), Enumerable.Empty<TcDataType>(), version);

        /// <summary>A symbol info block with the given types (and what they refer to) and no symbols.</summary>
        internal static byte[] WriteTypes(TcTypeSystem typeSystem, IEnumerable<TcDataType> types, TcSymbolHdrVer version) =>
            Write(typeSystem, new List<Entry>(), types, version);

        private static byte[] Write(TcTypeSystem typeSystem, List<Entry> entries, IEnumerable<TcDataType> extraTypes, TcSymbolHdrVer version)
        {
            var guids = new List<Guid>();
            foreach (TcDataType type in entries.Select(e => e.Type).Concat(extraTypes))
            {
                type.CollectReferences(true, guids);
                if (!guids.Contains(type.Guid)) guids.Add(type.Guid);
            }
            List<TcDataType> types = guids.Where(g => !TcTypeSystem.IsElementary(g)).Select(typeSystem.Find).Where(t => t != null).ToList();

            byte[] symbolBlock = Block(entries, (w, s) =>
            {
                w.Write(s.Name ?? string.Empty);
                w.Write(s.Type.Name);
                w.Write(s.Type.Guid.ToByteArray());
                w.Write(s.IndexGroup);
                w.Write(s.IndexOffset);
                w.Write((uint)s.Type.GetByteSize());
                w.Write(s.Comment ?? string.Empty);
                WriteProperties(w, s.Properties);
            });
            byte[] typeBlock = Block(types, WriteType);

            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream, Encoding.UTF8);
            writer.Write((byte)version);
            writer.Write((byte)0);
            writer.Write((ushort)HeaderSize);
            writer.Write((uint)entries.Count);
            writer.Write((uint)symbolBlock.Length);
            writer.Write((uint)types.Count);
            writer.Write((uint)typeBlock.Length);
            writer.Write(0u);                 // dynamic symbols
            writer.Write(65001u);             // UTF-8
            writer.Write(TcTypeSystem.Is64Bit(typeSystem.Target) ? Target64BitFlag : 0u);
            writer.Write(new byte[16]);       // reserved
            writer.Write(Guid.Empty.ToByteArray());
            writer.Write(symbolBlock);
            writer.Write(typeBlock);
            writer.Flush();
            return stream.ToArray();
        }

        private static byte[] Block<T>(IEnumerable<T> items, Action<BinaryWriter, T> writeItem)
        {
            using var block = new MemoryStream();
            using var blockWriter = new BinaryWriter(block, Encoding.UTF8);
            foreach (T item in items)
            {
                using var entry = new MemoryStream();
                using (var entryWriter = new BinaryWriter(entry, Encoding.UTF8, true)) writeItem(entryWriter, item);
                blockWriter.Write((uint)entry.Length);
                blockWriter.Write(entry.ToArray());
            }
            blockWriter.Flush();
            return block.ToArray();
        }

        private static void WriteType(BinaryWriter w, TcDataType type)
        {
            bool isAddress = type.TypeCategory == TcTypeCategory.Pointer || type.TypeCategory == TcTypeCategory.Reference;
            w.Write(type.Guid.ToByteArray());
            w.Write(type.Name);
            w.Write((int)type.TypeCategory);
            w.Write((uint)type.TypeFlags);
            w.Write(isAddress ? -1L : type.BitSize);
            w.Write(type.BaseRef != null);
            if (type.BaseRef != null)
            {
                TcDataType baseType = type.Resolve(type.BaseRef);
                w.Write(baseType.Name);
                w.Write(baseType.Guid.ToByteArray());
            }
            w.Write(type.Dimensions.Size);
            for (int i = 0; i < type.Dimensions.Size; i++)
            {
                w.Write(type.Dimensions[i].LowerBound);
                w.Write(type.Dimensions[i].Elements);
            }
            w.Write(type.SubItems.Count);
            foreach (TcSubItem item in type.SubItems)
            {
                TcDataType itemType = type.Resolve(item.TypeRef);
                w.Write(item.Name);
                w.Write(itemType.Name);
                w.Write(itemType.Guid.ToByteArray());
                w.Write(item.BitOffset);
                w.Write(item.BitSize);
            }
            w.Write(type.EnumValues.Count);
            foreach (KeyValuePair<string, long> value in type.EnumValues)
            {
                w.Write(value.Key);
                w.Write(value.Value);
            }
            WriteProperties(w, type.Properties);
        }

        private static void WriteProperties(BinaryWriter w, ITcPropertyCollection properties)
        {
            List<ITcProperty> list = properties?.ToList() ?? new List<ITcProperty>();
            w.Write(list.Count);
            foreach (ITcProperty property in list)
            {
                w.Write(property.Name ?? string.Empty);
                w.Write(property.Value ?? string.Empty);
            }
        }

        internal static TcSymbolCollection Read(TcTypeSystem typeSystem, byte[] data) => Read(typeSystem, data, out _);

        /// <summary>Adds the data types of the block to the type system (those it lacks) and returns the symbols; <paramref name="typeCount"/>: the number of data types the block holds.</summary>
        internal static TcSymbolCollection Read(TcTypeSystem typeSystem, byte[] data, out int typeCount)
        {
            if (data == null || data.Length < HeaderSize) throw new ArgumentException("The symbol info is shorter than its header.", nameof(data));
            using var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
            reader.ReadUInt16();                        // versions
            int headSize = reader.ReadUInt16();
            uint symbolCount = reader.ReadUInt32();
            uint symbolSize = reader.ReadUInt32();
            typeCount = (int)reader.ReadUInt32();
            reader.BaseStream.Position = headSize + symbolSize;
            for (int i = 0; i < typeCount; i++)
            {
                typeSystem.Own(ReadType(typeSystem, ReadEntry(reader)));
            }

            var symbols = new TcSymbolCollection();
            reader.BaseStream.Position = headSize;
            for (uint i = 0; i < symbolCount; i++)
            {
                BinaryReader r = ReadEntry(reader);
                string name = r.ReadString();
                var typeRef = new TcTypeRef(r.ReadString(), new Guid(r.ReadBytes(16)));
                uint indexGroup = r.ReadUInt32();
                uint indexOffset = r.ReadUInt32();
                r.ReadUInt32();                         // byte size: the type tells it
                string comment = r.ReadString();
                ITcType type = typeRef.ResolveType(typeSystem)
                    ?? throw new FormatException($"The type '{typeRef.Name}' of symbol '{name}' is neither in the symbol info nor in the type system.");
                ITcSymbol symbol = symbols.CreateItem(name, type, typeSystem.Target, new TcLangTxt(comment), ReadProperties(r));
                symbol.AddressInfos.CreateItem("IndexGroup", indexGroup);
                symbol.AddressInfos.CreateItem("IndexOffset", indexOffset);
            }
            return symbols;
        }

        private static BinaryReader ReadEntry(BinaryReader reader)
        {
            int length = (int)reader.ReadUInt32();
            byte[] entry = reader.ReadBytes(length);
            if (entry.Length != length) throw new FormatException("The symbol info ends within an entry.");
            return new BinaryReader(new MemoryStream(entry), Encoding.UTF8);
        }

        private static TcDataType ReadType(TcTypeSystem owner, BinaryReader r)
        {
            var guid = new Guid(r.ReadBytes(16));
            string name = r.ReadString();
            var category = (TcTypeCategory)r.ReadInt32();
            var flags = (TcTypeFlags)r.ReadUInt32();
            long bitSize = r.ReadInt64();
            TcTypeRef baseRef = r.ReadBoolean() ? new TcTypeRef(r.ReadString(), new Guid(r.ReadBytes(16))) : null;
            var type = new TcDataType(owner, name, guid, category, flags, bitSize, baseRef);
            for (int i = r.ReadInt32(); i > 0; i--) type.Dimensions.CreateItem(r.ReadInt32(), r.ReadUInt32());
            for (int i = r.ReadInt32(); i > 0; i--)
            {
                string itemName = r.ReadString();
                var itemType = new TcTypeRef(r.ReadString(), new Guid(r.ReadBytes(16)));
                type.SubItems.Add(new TcSubItem(itemName, itemType, r.ReadInt64(), r.ReadInt64()));
            }
            for (int i = r.ReadInt32(); i > 0; i--) type.EnumValues.Add(new KeyValuePair<string, long>(r.ReadString(), r.ReadInt64()));
            type.Properties = ReadProperties(r);
            return type;
        }

        private static TcPropertyCollection ReadProperties(BinaryReader r)
        {
            var properties = new TcPropertyCollection();
            for (int i = r.ReadInt32(); i > 0; i--) properties.CreateItem(r.ReadString(), r.ReadString());
            return properties;
        }
    }
}
