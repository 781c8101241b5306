using Privalix.TwinCAT.TypeSystem;
using System.Collections.ObjectModel;
using TwinCAT.IoT.Communication.TypeSystem;
using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// A symbol of a symbol stream: a named value of a data type at a byte offset of the sample.
    /// Wraps the type system's symbol (<see cref="RawSymbol"/>); structure members and array
    /// elements are its <see cref="SubSymbols"/>, each at its own absolute offset.
    /// </summary>
    public class TcIoTSymbol : ITcIoTSymbol, IDisposable
    {
        private readonly TypeSystemSingleton typeSystem;
        private TcIoTSymbolCollection subSymbols;

        internal TcIoTSymbol(ITcSymbol symbol, TypeSystemSingleton typeSystem)
        {
            RawSymbol = symbol;
            this.typeSystem = typeSystem;
        }

        /// <summary>
        /// The sub symbol at <paramref name="index"/> of <paramref name="parent"/>.
        /// </summary>
        internal TcIoTSymbol(ITcSymbol parent, int index, TypeSystemSingleton typeSystem)
            : this(parent.SubSymbols[index], typeSystem)
        {
        }

        /// <summary>
        /// The symbol of the type system
        /// </summary>
        public ITcSymbol RawSymbol { get; private set; }

        /// <summary>
        /// Full instance path, e.g. "MAIN.stTest.nValue"
        /// </summary>
        public string Name => RawSymbol.Name;

        /// <summary>
        /// Name of the data type, e.g. "INT" or "ARRAY [0..9] OF BYTE"
        /// </summary>
        public string DataType => RawSymbol.Type.Name;

        public Guid TypeGuid => RawSymbol.Type.Guid;

        public string Comment => RawSymbol.Comment?.Text ?? string.Empty;

        /// <summary>
        /// Byte size of the value
        /// </summary>
        public int Size => (int)RawSymbol.Type.GetByteSize(RawSymbol.Target);

        public uint IGroup => RawSymbol.AddressInfos.GetValue(n => n.Name == "IndexGroup");

        /// <summary>
        /// Byte offset of the value in the sample (the index offset)
        /// </summary>
        public uint Offset => RawSymbol.AddressInfos.GetValue(n => n.Name == "IndexOffset");

        public uint IOffset => Offset;

        /// <summary>
        /// Position of the first bit of the value, counted from the first bit of the byte at <see cref="Offset"/>.
        /// </summary>
        public long BitOffset => RawSymbol.BitOffset - Offset * 8L;

        public int BitSize => (int)RawSymbol.BitSize;

        /// <summary>
        /// Bytes between <see cref="Offset"/> and the byte that holds the first bit.
        /// </summary>
        public uint ByteOffset => (uint)(BitOffset / 8);

        /// <summary>
        /// A value that does not fill whole bytes, such as a BIT.
        /// </summary>
        public bool IsBitType => BitSize % 8 != 0 || BitOffset % 8 != 0;

        public bool HasSubSymbols => RawSymbol.NumSubSymbols > 0;

        public TcIoTSymbolCollection SubSymbols =>
            subSymbols ??= new TcIoTSymbolCollection(RawSymbol, RawSymbol.NumSubSymbols, typeSystem);

        public ReadOnlyCollection<TcIoTSymbolAttribute> Attributes => new TcIoTSymbolAttributeCollection(RawSymbol.Properties);

        /// <summary>
        /// Type code of the value; of an array the code of its elements.
        /// </summary>
        public TypeCode GetTypeCode()
        {
            RawSymbol.GetTypeInformation(out _, out _, out _, out _, out _, out TypeCode typeCode);
            return typeCode;
        }

        /// <summary>
        /// Dimensions of an array; empty for any other value.
        /// </summary>
        public ArrayDimensions GetArrayDimensions()
        {
            RawSymbol.GetTypeInformation(out ArrayDimensions dimensions, out _, out _, out _, out _, out _);
            return dimensions;
        }

        /// <summary>
        /// A pointer or reference: its bytes hold the size and position of data appended to the sample.
        /// </summary>
        public bool IsDynamicSizeSymbol()
        {
            ITcType type = RawSymbol.Type;
            while (type.TypeCategory == TcTypeCategory.Alias)
            {
                type = type.ResolveBaseType();
            }
            return type.TypeCategory == TcTypeCategory.Pointer || type.TypeCategory == TcTypeCategory.Reference;
        }

        public override string ToString() => Name;

        public void Dispose()
        {
            subSymbols?.Dispose();
            subSymbols = null;
        }
    }
}
