using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// This Stream Sample class provides Json support
    /// </summary>
    public class TcIoTJsonStreamSample : TcIoTStreamSample, ITcIoTWriteSample
	{

		internal class JsonSampleItem
		{
			public JsonSampleItem()
			{
			}
			public JsonSampleItem(long off, string name, object val)
			{
				Offset = off;
				Name = name;
				Value = val;
			}
			public long Offset { get; set; }
			public string Name { get; set; }
			public object Value { get; set; }
		}


		#region ctor

		List<JsonSampleItem> _SampleItemList = null;

		/// <summary>
		/// Sample constructor. Called by the stream sample provider 
		/// </summary>
		/// <param name="timestamp"></param>
		/// <param name="data"></param>
		/// <param name="metaData"></param>
		public TcIoTJsonStreamSample(long timestamp, byte[] data, List<string> metaData = null)
			: base(timestamp, data, metaData)
		{
		}

        /// <summary>
        /// Sample constructor for decoded data
        /// </summary>
        /// <param name="timestamp"></param>
        /// <param name="data"></param>
        internal TcIoTJsonStreamSample(long timestamp, List<JsonSampleItem> data)
            : base(timestamp, null, null)
        {
            _SampleItemList = data;
        }

        #endregion


        #region methods
        /// <summary>
        /// Make copy of a sample
        /// </summary>
        /// <returns></returns>
        public override TcIoTStreamSample Copy()
		{
			// A decoded sample carries no raw bytes, so the copy takes a shallow copy of the item
			// list; the items themselves are shared with the original.
			if (SampleData == null && _SampleItemList != null)
			{
				return new TcIoTJsonStreamSample(Timestamp, _SampleItemList.ToList());
			}
			else
			{
				// MetaData is assumed non-null here; a sample built from raw bytes with no
				// metadata would throw on ToList.
				return new TcIoTJsonStreamSample(Timestamp, SampleData, MetaData.ToList());
			}
		}

		/// <summary>
		/// Get item value as bytearray
		/// </summary>
		/// <param name="sym"></param>
		/// <returns></returns>
		public override byte[] GetValue(TcIoTSymbol sym)
		{
			if (SampleData != null)
			{
				// The read position is the sum of the symbol offset and its byte offset, for
				// example 16 + 2 reads from byte 18.
				return GetValue(sym.Offset + sym.ByteOffset, sym.Size);
			}
			return null;
		}

		/// <summary>
		/// Get item value as bytearray
		/// </summary>
		/// <param name="offset"></param>
		/// <param name="length"></param>
		/// <returns></returns>
		public override byte[] GetValue(uint offset, int length)
		{
			if (SampleData != null)
			{
				// A short buffer of the requested length is returned zero-filled when the offset
				// is past the end or the copy throws, so callers cannot tell missing data from
				// zero values.
				byte[] test = new byte[length];
				try
				{
					// The offset is unsigned, so the lower test is always true; only the upper
					// bound is checked here, and a range running past the end makes Array.Copy
					// throw instead.
					if ((offset >= 0) && (offset < SampleData.Length))
					{
						Array.Copy(SampleData, offset, test, 0, test.Length);
                        return test;
					}

				}
				catch (Exception ex)
				{
				}
				return test;

			}
			return null;
		}

		/// <summary>
		/// Get item value as type T from symbol 
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="sym"></param>
		/// <returns></returns>
		public override T GetValue<T>(TcIoTSymbol sym)
		{
			return GetValue<T>(sym.Name, sym.DataType, sym.Offset, sym.Size, sym.IsBitType, sym.BitOffset, sym.BitSize);
		}

		/// <summary>
		/// Get item value as type T from given location
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="offset"></param>
		/// <param name="length"></param>
		/// <param name="isBitType"></param>
		/// <param name="bitOffset"></param>
		/// <param name="bitSize"></param>
		/// <returns></returns>
		public override T GetValue<T>(uint offset, int length, bool isBitType = false, long bitOffset = 0, int bitSize = 0)
		{
			// An empty symbol name makes a decoded sample look items up by offset instead of by
			// name.
			return GetValue<T>("", null, offset, length, isBitType, bitOffset, bitSize);
		}

		/// <summary>
		/// Get item value as object from symbol 
		/// </summary>
		/// <param name="sym"></param>
		/// <returns></returns>
		public object GetValueObject(TcIoTSymbol sym)
		{
			return GetValue<object>(sym.Name, sym.DataType, sym.Offset, sym.Size, sym.IsBitType, sym.BitOffset, sym.BitSize);
		}

		/// <summary>
		/// Get item value as type T from given symbol name
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="symName"></param>
		/// <param name="length"></param>
		/// <param name="isBitType"></param>
		/// <param name="bitOffset"></param>
		/// <param name="bitSize"></param>
		/// <returns></returns>
		public T GetValue<T>(string symName, int length, bool isBitType = false, long bitOffset = 0, int bitSize = 0)
		{
			// Raw bytes hold no symbol names, so a name is only found in the decoded item list;
			// a raw-byte sample gives the default value.
			return SampleData == null ? GetValue<T>(symName, null, 0u, length, isBitType, bitOffset, bitSize) : default(T);
		}

		/// <summary>
		/// Get item value as T locally using generic parameter 
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		T GetValue<T>(string symName, string dataType, uint offset, int length, bool isBitType = false, long bitOffset = 0, int bitSize = 0)
		{
			// Raw bytes take precedence; the decoded item list is only consulted when no raw data
			// is held.
			if (SampleData != null)
			{
				try
				{
					byte[] data = GetValue(offset, length);
					object retVal = null;

					if (isBitType)
					{
						if (data.Length > 0)
						{
							// BitArray numbers bits from the least significant bit of byte 0
							// upward, so bit index i + shift reads within the first bytes of the
							// fetched range.
							BitArray bitArray = new BitArray(data);
							var resultArray = new BitArray(bitSize);

							//adjust bitshift -- remainder of division by byte length is bitshift, rest is byte shift in array

							var bitShift = (int)(bitOffset % 8);

							for (int i = 0; i < bitSize; i++)
							{
								var bit = bitArray.Get(i + bitShift);
								resultArray.Set(i, bit);
							}

							//Reduce to minimum amount of bytes
							data = new byte[((resultArray.Length - 1) / 8) + 1];

							resultArray.CopyTo(data, 0);
						}
					}

					// Dispatch is on the CLR type name first; only types not listed here, such as
					// object, fall back to the PLC data type name.
					switch (typeof(T).Name)
					{
						case "Boolean":
							retVal = BitConverter.ToBoolean(data, 0);
							break;
						case "Byte":
							retVal = data[0];
							break;
						case "SByte":
							retVal = (sbyte)data[0];
							break;
						case "Int16":
							retVal = BitConverter.ToInt16(data, 0);
							break;
						case "Int32":
							retVal = BitConverter.ToInt32(data, 0);
							break;
						case "Int64":
							retVal = BitConverter.ToInt64(data, 0);
							break;
						case "UInt16":
							retVal = BitConverter.ToUInt16(data, 0);
							break;
						case "UInt32":
							retVal = BitConverter.ToUInt32(data, 0);
							break;
						case "UInt64":
							retVal = BitConverter.ToUInt64(data, 0);
							break;
						case "Double":
							retVal = BitConverter.ToDouble(data, 0);
							break;
						case "Single":
							retVal = BitConverter.ToSingle(data, 0);
							break;
						case "String":
							// The wstring test must come before the plain string test because
							// "wstring" also contains "string".
							if (dataType.ToLower().Contains("wstring"))
							{
								retVal = System.Text.Encoding.Unicode.GetString(data);
							}
							else if (dataType.ToLower().Contains("string"))
							{
								retVal = System.Text.Encoding.UTF8.GetString(data);
							}
							break;
						case "Decimal":
							// A Decimal request yields a boxed double, so the cast to T below
							// fails and the catch returns the default value.
							retVal = BitConverter.ToDouble(data, 0);
							break;
						default:
							// dataType is null when reached through the offset overload, so this
							// call throws and the method returns the default value.
							switch (dataType.ToLower())
							{
								case "bool":
									retVal = BitConverter.ToBoolean(data, 0);
									break;
								case "byte":
									retVal = data[0];
									break;
								case "sbyte":
									retVal = (sbyte)data[0];
									break;
								case "int":
									retVal = BitConverter.ToInt16(data, 0);
									break;
								case "dint":
									retVal = BitConverter.ToInt32(data, 0);
									break;
								case "lint":
									retVal = BitConverter.ToInt64(data, 0);
									break;
								case "uint":
									retVal = BitConverter.ToUInt16(data, 0);
									break;
								case "udint":
									retVal = BitConverter.ToUInt32(data, 0);
									break;
								case "ulint":
									retVal = BitConverter.ToUInt64(data, 0);
									break;
								case "lreal":
									retVal = BitConverter.ToDouble(data, 0);
									break;
								case "real":
									retVal = BitConverter.ToSingle(data, 0);
									break;
								default:
									if (dataType.ToLower().Contains("wstring"))
									{
										retVal = System.Text.Encoding.Unicode.GetString(data);
									}
									else if (dataType.ToLower().Contains("string"))
									{
										retVal = System.Text.Encoding.UTF8.GetString(data);
									}
									else
									{
										return default(T);
									}

									break;
							}
							break;
					}

					// Unboxing requires the exact type, so reading for example an Int16 symbol as
					// Int32 fails and ends in the default value.
					return (T)retVal;
				}
				catch (Exception ex)
				{
				}
				return default(T);
			}

			if (_SampleItemList!=null)
			{
				JsonSampleItem item = null;
                if(!string.IsNullOrWhiteSpace(symName))
                {
					// Name lookup ignores case and returns the first match when names repeat.
					item = _SampleItemList.FirstOrDefault(i => string.Compare(i.Name, symName, true) == 0);
                }
                else
                {
                    item = _SampleItemList.FirstOrDefault(i => i.Offset == offset);
                }
                if(item!=null)
                {
                    // The stored value is unboxed directly, so T must match its runtime type
                    // exactly or an InvalidCastException escapes, as there is no catch on this
                    // path.
                    return (T)item.Value;
                }

			}

			return default(T);
		}
		#endregion

	}
}
