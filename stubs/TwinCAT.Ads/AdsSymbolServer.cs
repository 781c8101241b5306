// Stand-in for the symbol loader of the maker's ADS library (not served): called members only, written from the callers.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads.Internal;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;
using TwinCAT.ValueAccess;

namespace TwinCAT.Ads
{
    /// <summary>
    /// The symbols of an ADS device, uploaded once through its connection (upload info 0xF00F, symbol upload 0xF00B;
    /// the entries as 025's AdsSymbolEntry lays them out). Each symbol gets a data type from its ADS data type id:
    /// the primitive types and strings; any other type is a block of bytes of the symbol's size. From the data type
    /// upload (0xF00E, entries as 025's AdsDataTypeEntry lays them out) each type gets its attributes. The symbols are
    /// loaded on first use.
    /// </summary>
    public class AdsSymbolServer : ISymbolServer
    {
        private readonly AdsConnection _connection;
        private SymbolCollection? _symbols;
        private DataTypeCollection? _dataTypes;

        public AdsSymbolServer(AdsConnection connection)
        {
            _connection = connection;
        }

        public IDataTypeCollection<IDataType> DataTypes => _dataTypes ?? (TryGetDataTypes(out var dataTypes) == AdsErrorCode.NoError ? dataTypes : null!);

        public ISymbolCollection<ISymbol> Symbols => _symbols ?? (TryGetSymbols(out var symbols) == AdsErrorCode.NoError ? symbols : null!);

        public Encoding DefaultValueEncoding => _connection.DefaultValueEncoding;

        public void ResetCachedSymbolicData()
        {
            _symbols = null;
            _dataTypes = null;
        }

        public async Task<ResultSymbols> GetSymbolsAsync(CancellationToken cancel)
        {
            if (_symbols is null)
            {
                var error = await LoadAsync(cancel).ConfigureAwait(false);
                if (error != AdsErrorCode.NoError)
                {
                    return ResultSymbols.CreateError(error);
                }
            }
            return ResultSymbols.CreateSuccess(_symbols!);
        }

        public AdsErrorCode TryGetSymbols(out ISymbolCollection<ISymbol> symbols)
        {
            var result = GetSymbolsAsync(CancellationToken.None).GetAwaiter().GetResult();
            symbols = result.Symbols;
            return result.ErrorCode;
        }

        public async Task<ResultDataTypes> GetDataTypesAsync(CancellationToken cancel)
        {
            var result = await GetSymbolsAsync(cancel).ConfigureAwait(false);
            return result.Succeeded ? ResultDataTypes.CreateSuccess(_dataTypes!) : ResultDataTypes.CreateError(result.ErrorCode);
        }

        public AdsErrorCode TryGetDataTypes(out IDataTypeCollection<IDataType> dataTypes)
        {
            var result = GetDataTypesAsync(CancellationToken.None).GetAwaiter().GetResult();
            dataTypes = result.DataTypes;
            return result.ErrorCode;
        }

        private async Task<AdsErrorCode> LoadAsync(CancellationToken cancel)
        {
            var info = await _connection.ReadAsync(0xF00F, 0, 64, cancel).ConfigureAwait(false);
            if (info.Failed)
            {
                return info.ErrorCode;
            }
            var span = info.Data.Span;
            var symbolsSize = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(4));
            var codePage = span.Length >= 32 ? BinaryPrimitives.ReadInt32LittleEndian(span.Slice(28)) : 0;
            var encoding = codePage > 0 ? Encoding.GetEncoding(codePage) : StringMarshaler.DefaultEncoding;
            var dataTypesSize = span.Length >= 24 ? BinaryPrimitives.ReadInt32LittleEndian(span.Slice(12)) : 0;
            var upload = await _connection.ReadAsync(0xF00B, 0, symbolsSize, cancel).ConfigureAwait(false);
            if (upload.Failed)
            {
                return upload.ErrorCode;
            }
            var typeUpload = await _connection.ReadAsync(0xF00E, 0, dataTypesSize, cancel).ConfigureAwait(false);
            if (typeUpload.Failed)
            {
                return typeUpload.ErrorCode;
            }
            var symbols = new SymbolCollection(InstanceCollectionMode.Names);
            var dataTypes = new DataTypeCollection();
            var strings = new StringMarshaler(encoding, StringConvertMode.ZeroTerminated);
            var typeAttributes = ReadTypeAttributes(typeUpload.Data.Span, strings);
            var data = upload.Data.Span;
            for (int offset = 0; offset + AdsSymbolEntry.MinMarshalSize <= data.Length;)
            {
                var entry = data.Slice(offset);
                var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry);
                var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(12));
                var dataTypeId = (AdsDataTypeId)BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(16));
                var read = AdsSymbolEntry.MinMarshalSize + strings.Unmarshal(entry.Slice(AdsSymbolEntry.MinMarshalSize), out string name);
                read += strings.Unmarshal(entry.Slice(read), out string typeName);
                strings.Unmarshal(entry.Slice(read), out string comment);
                if (!dataTypes.TryGetType(typeName, out var type))
                {
                    type = CreateType(typeName, dataTypeId, size);
                    if (typeAttributes.TryGetValue(typeName, out var attributes))
                    {
                        attributes.ForEach(type.Attributes.Add);
                    }
                    dataTypes.Add(type);
                }
                symbols.Add(new AdsValueSymbol(name, BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(4)),
                    BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(8)), type, comment, _connection));
                offset += length;
            }
            _symbols = symbols;
            _dataTypes = dataTypes;
            return AdsErrorCode.NoError;
        }

        /// <summary>The attributes of the uploaded data types by type name (sub items are skipped).</summary>
        private static Dictionary<string, List<ITypeAttribute>> ReadTypeAttributes(ReadOnlySpan<byte> data, StringMarshaler strings)
        {
            var typeAttributes = new Dictionary<string, List<ITypeAttribute>>(StringComparer.OrdinalIgnoreCase);
            for (int offset = 0; offset + AdsDataTypeEntry.MinMarshalSize <= data.Length;)
            {
                var entry = data.Slice(offset);
                var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry);
                var flags = (AdsDataTypeFlags)BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(28));
                var read = AdsDataTypeEntry.MinMarshalSize + strings.Unmarshal(entry.Slice(AdsDataTypeEntry.MinMarshalSize), out string name);
                read += strings.Unmarshal(entry.Slice(read), out string _);
                read += strings.Unmarshal(entry.Slice(read), out string _);
                read += 8 * BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(38));
                for (int subItems = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(40)); subItems > 0; subItems--)
                {
                    read += (int)BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(read));
                }
                if ((flags & AdsDataTypeFlags.Attributes) != 0)
                {
                    var attributes = new List<ITypeAttribute>();
                    var count = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(read));
                    read += 2;
                    for (int i = 0; i < count; i++)
                    {
                        read += 2 + strings.Unmarshal(entry.Slice(read + 2), out string attributeName);
                        read += strings.Unmarshal(entry.Slice(read), out string value);
                        attributes.Add(new TypeAttribute(attributeName, value));
                    }
                    typeAttributes[name] = attributes;
                }
                offset += length;
            }
            return typeAttributes;
        }

        private static IDataType CreateType(string name, AdsDataTypeId id, int size)
        {
            Type? managed = id switch
            {
                AdsDataTypeId.ADST_BIT => typeof(bool),
                AdsDataTypeId.ADST_INT8 => typeof(sbyte),
                AdsDataTypeId.ADST_UINT8 => typeof(byte),
                AdsDataTypeId.ADST_INT16 => typeof(short),
                AdsDataTypeId.ADST_UINT16 => typeof(ushort),
                AdsDataTypeId.ADST_INT32 => typeof(int),
                AdsDataTypeId.ADST_UINT32 => typeof(uint),
                AdsDataTypeId.ADST_INT64 => typeof(long),
                AdsDataTypeId.ADST_UINT64 => typeof(ulong),
                AdsDataTypeId.ADST_REAL32 => typeof(float),
                AdsDataTypeId.ADST_REAL64 => typeof(double),
                _ => null,
            };
            if (managed != null && (managed == typeof(bool) ? 1 : System.Runtime.InteropServices.Marshal.SizeOf(managed)) == size)
            {
                return new PrimitiveType(name, managed);
            }
            if (id == AdsDataTypeId.ADST_STRING)
            {
                return new StringType(size - 1, StringMarshaler.DefaultEncoding);
            }
            if (id == AdsDataTypeId.ADST_WSTRING)
            {
                return new StringType(size / 2 - 1, Encoding.Unicode);
            }
            // Anything that is not a primitive or a string becomes a plain block of bytes in this
            // stub, with no members or elements. The library's symbol loader instead builds
            // struct, array and enum types, with their sub-items, from the data type upload.
            return new BlockType(name, size);
        }

        /// <summary>A type whose layout the symbol upload does not tell: its value is its bytes.</summary>
        private sealed class BlockType : DataType
        {
            public BlockType(string name, int size) : base(name, DataTypeCategory.Unknown, size, typeof(byte[]))
            {
            }
        }
    }

    /// <summary>
    /// An uploaded symbol whose value is read and written through the connection at its index group and offset:
    /// primitive types as their managed values, strings in the type's encoding, other types as their bytes.
    /// </summary>
    public class AdsValueSymbol : Symbol, IValueSymbol
    {
        private readonly AdsConnection _connection;

        public AdsValueSymbol(string instancePath, uint indexGroup, uint indexOffset, IDataType dataType, string comment, AdsConnection connection)
            : base(instancePath, instancePath, indexGroup, indexOffset, dataType, null, null!)
        {
            this.comment = comment;
            _connection = connection;
        }

        /// <summary>
        /// In this stub, ValueChanged is raised only by a successful ReadValueAsync, and
        /// NotificationSettings is stored but never used. In the library, subscribing to
        /// ValueChanged registers a device notification, and the event fires when the value on the
        /// device changes.
        /// </summary>
        public event EventHandler<ValueChangedEventArgs>? ValueChanged;

        public INotificationSettings NotificationSettings { get; set; } = TwinCAT.Ads.NotificationSettings.Default;

        public SymbolAccessRights AccessRights => SymbolAccessRights.All;

        public IConnection Connection => _connection;

        public async Task<ResultReadValueAccess> ReadValueAsync(CancellationToken cancel)
        {
            var result = await _connection.ReadAsync(IndexGroup, IndexOffset, ByteSize, cancel).ConfigureAwait(false);
            object value = null!;
            if (result.Succeeded)
            {
                var data = result.Data.Span;
                if (DataType is IStringType stringType)
                {
                    new StringMarshaler(stringType.Encoding, StringConvertMode.FixedLengthZeroTerminated).Unmarshal(stringType, data, out string text);
                    value = text;
                }
                else if (DataType.Category == DataTypeCategory.Primitive)
                {
                    PrimitiveTypeMarshaler.Default.Unmarshal(((DataType)DataType).ManagedType, data, out value);
                }
                else
                {
                    value = data.ToArray();
                }
                ValueChanged?.Invoke(this, new ValueChangedEventArgs(this, value, DateTimeOffset.Now));
            }
            return new ResultReadValueAccess(value, (int)result.ErrorCode, DateTimeOffset.Now, result.InvokeId);
        }

        public async Task<ResultWriteAccess> WriteValueAsync(object value, CancellationToken cancel)
        {
            var data = new byte[ByteSize];
            if (DataType is IStringType stringType)
            {
                new StringMarshaler(stringType.Encoding, StringConvertMode.FixedLengthZeroTerminated).Marshal(stringType, value?.ToString() ?? string.Empty, data);
            }
            else if (DataType.Category == DataTypeCategory.Primitive)
            {
                if (!PrimitiveTypeMarshaler.TryConvert(value!, ((DataType)DataType).ManagedType, null, out var converted))
                {
                    throw new MarshalException($"Cannot convert '{value}' to the type '{TypeName}' of '{InstancePath}'!");
                }
                PrimitiveTypeMarshaler.Default.Marshal(converted!, data);
            }
            else
            {
                ((byte[])value!).AsSpan(0, Math.Min(data.Length, ((byte[])value!).Length)).CopyTo(data);
            }
            var result = await _connection.WriteAsync(IndexGroup, IndexOffset, data, cancel).ConfigureAwait(false);
            return new ResultWriteAccess((int)result.ErrorCode, DateTimeOffset.Now, result.InvokeId);
        }

        public ResultReadValueAccess ReadValueAsResult() => ReadValueAsync(CancellationToken.None).GetAwaiter().GetResult();

        public int TryReadValue(int timeout, out object value)
        {
            using var setter = new AdsTimeoutSetter(_connection, timeout);
            var result = ReadValueAsResult();
            value = result.Value;
            return result.ErrorCode;
        }

        public object ReadValue() => ReadValue(_connection.Timeout);

        public object ReadValue(int timeout)
        {
            var error = TryReadValue(timeout, out var value);
            return error == 0 ? value : throw AdsErrorException.Create((AdsErrorCode)error);
        }

        public ResultWriteAccess WriteValueAsResult(object value) => WriteValueAsync(value, CancellationToken.None).GetAwaiter().GetResult();

        public int TryWriteValue(object value, int timeout)
        {
            using var setter = new AdsTimeoutSetter(_connection, timeout);
            return WriteValueAsResult(value).ErrorCode;
        }

        public void WriteValue(object value) => WriteValue(value, _connection.Timeout);

        public void WriteValue(object value, int timeout)
        {
            var error = TryWriteValue(value, timeout);
            if (error != 0)
            {
                throw AdsErrorException.Create((AdsErrorCode)error);
            }
        }
    }
}
