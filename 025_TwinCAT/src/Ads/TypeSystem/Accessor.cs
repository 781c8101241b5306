using System;
using System.Collections.Generic;
using System.Text;

namespace TwinCAT.Ads.TypeSystem
{
	/// <summary>
	/// Accessor class. Read or write symbol values.
	/// </summary>
	internal class Accessor
	{
		/// <summary>
		/// Reads the value (of type <see cref="object"/>).
		/// </summary>
		/// <param name="symbol">The <see cref="Symbol"/>.</param>
		/// <returns>The symbol value.</returns>
		internal static object ReadValue(Symbol symbol)
		{
			AdsErrorCode error = AdsErrorCode.NoError;
			object value = null;

			// Wraps the failed read in an AdsErrorException so callers get the device error code
			// together with the symbol path.
			if (!tryReadValue(symbol, out value, out error))
			{
				throw (new AdsErrorException(String.Format("Could not read Symbol '{0}'! Error: {1}", symbol.InstancePath, error), error));
			}

			return value;
		}

		/// <summary>
		/// Tries to read the symbol value (raw byte[] data of the native type).
		/// </summary>
		/// <param name="symbol">The <see cref="Symbol"/>.</param>
		/// <param name="data">The read data as byte array.</param>
		/// <param name="error">The read error.</param>
		/// <returns><c>true</c> if succeeded; otherwise, <c>false</c>.</returns>
		internal static bool tryReadValue(Symbol symbol, out byte[] data, out AdsErrorCode error)
		{
			bool ret = symbol.loader.TryReadValue(symbol, out data, out error);
			return ret;
		}

		/// <summary>
		/// Tries to read the value of type <see cref="object"/>.
		/// </summary>
		/// <param name="symbol">The symbol.</param>
		/// <param name="result">The result.</param>
		/// <param name="error">The error.</param>
		/// <returns><c>true</c> if succeeded; otherwise, <c>false</c>.</returns>
		internal static bool tryReadValue(Symbol symbol, out Object result, out AdsErrorCode error)
		{
			byte[] data = null;
			bool ret = symbol.loader.TryReadValue(symbol, out data, out error);

			if (ret)
			{
				// Only primitive types are converted to .NET values; everything else comes back as
				// the raw byte array.
				if (symbol.IsPrimitiveType)
				{
					result = RawValueConverter.BytesToObject(symbol.DataType, 0, data);
				}
				else
				{
					result = data;
				}
			}
			else
			{
				result = null;
			}
			return ret;
		}

		/// <summary>
		/// Reads the array element value (of type <see cref="object"/>).
		/// </summary>
		/// <param name="symbol">Parent <see cref="ArrayInstance"/> object.</param>
		/// <param name="indices">Element indices.</param>
		/// <returns>The element value.</returns>
		internal static object ReadArrayElement(ArrayInstance symbol, Int32[] indices)
		{
			AdsErrorCode error = AdsErrorCode.NoError;
			object value = null;

			if (tryReadValue(symbol, indices, out value, out error))
			{
				return (value);
			}
			throw (new AdsErrorException(String.Format("Could not read Array Symbol '{0}'! Error: {1}", symbol.InstancePath, error), error));
		}

		/// <summary>
		/// Tries to read the array element value (of type <see cref="object"/>).
		/// </summary>
		/// <param name="symbol">Parent <see cref="ArrayInstance"/> object.</param>
		/// <param name="indices">Element indices.</param>
		/// <param name="result">The result.</param>
		/// <param name="error">The read error.</param>
		/// <returns><c>true</c> if succeeded; otherwise, <c>false</c>.</returns>
		private static bool tryReadValue(ArrayInstance symbol, Int32[] indices, out Object result, out AdsErrorCode error)
		{
			// The conversion uses the element type, not the array type, because the loader returns
			// the bytes of one element.
			TwinCAT.TypeSystem.IArrayType at = (TwinCAT.TypeSystem.IArrayType)symbol.DataType;
			DataType dt = (DataType)at.ElementType;

			byte[] data = null;
			bool ret = symbol.loader.TryReadArrayElementValue(symbol, indices, out data, out error);

			if (ret)
			{
				// The check uses the element's child symbol, so it reflects the element type.
				int index = ArrayType.GetElementPosition(indices, at);
				if (((Symbol)symbol.SubSymbols[index]).IsPrimitiveType)
				{
					result = RawValueConverter.BytesToObject(dt, 0, data);
				}
				else
				{
					result = data;
				}
			}
			else
			{
				result = null;
			}
			return ret;
		}

		/// <summary>
		/// Writes the value (of type <see cref="object"/>).
		/// </summary>
		/// <param name="symbol">The <see cref="Symbol"/>.</param>
		/// <param name="value">The new symbol value.</param>
		internal static void WriteValue(Symbol symbol, object value)
		{
			AdsErrorCode error = AdsErrorCode.NoError;
			// Non-primitive symbols expect the caller to pass a ready byte[]; any other value type
			// throws InvalidCastException.
			if (symbol.IsPrimitiveType)
			{
				if (symbol.Category == TwinCAT.TypeSystem.DataTypeCategory.Primitive ||
					symbol.Category == TwinCAT.TypeSystem.DataTypeCategory.SubRange)
				{

					byte[] data = PrimitiveTypeConverter.ToBytes((System.Type)((DataType)symbol.DataType).DotNetType, value);
					tryWriteValue(symbol, data, 0, out error);
				}
				else if (symbol.Category == TwinCAT.TypeSystem.DataTypeCategory.String)
				{
					string newValue = (string)value;
					int newLength = newValue.Length;
					// The target string size is fixed, so the text plus a terminating zero byte
					// must fit. For example, a 10-byte string accepts at most 9 characters.
					int currentLengthInTarget = symbol.DataType.BitSize / 8;
					if (currentLengthInTarget >= (newLength + 1))
					{
						// Characters outside ASCII are encoded as '?' by Encoding.ASCII.
						byte[] encodedData = System.Text.Encoding.ASCII.GetBytes((string)value);
						// The buffer is always the full target size, so the bytes after the text
						// are zero and this clears any longer previous value.
						byte[] dataToSend = new byte[currentLengthInTarget];
						encodedData.CopyTo(dataToSend, 0);
						tryWriteValue(symbol, dataToSend, 0, out error);
					}
					else
					{
						throw (new AdsErrorException(String.Format("String is too large for symbol '{0}'", symbol.InstancePath), AdsErrorCode.DeviceInvalidSize));
					}
				}
			}
			else
			{
				byte[] data = (byte[])value;
				tryWriteValue(symbol, data, 0, out error);
			}

			// Errors come from tryWriteValue's out value; a primitive category other than
			// Primitive, SubRange or String writes nothing and leaves NoError.
			if (error != AdsErrorCode.NoError)
			{
				throw (new AdsErrorException(String.Format("Could not write Symbol '{0}'! Error: {1}", symbol.InstancePath, error), error));
			}
		}

		/// <summary>
		/// Tries to write the symbol value.
		/// </summary>
		/// <param name="symbol">The <see cref="Symbol"/>.</param>
		/// <param name="value">The value as byte array.</param>
		/// <param name="offset">The offset inside the array.</param>
		/// <param name="error">The write error.</param>
		/// <returns><c>true</c> if succeeded; otherwise, <c>false</c>.</returns>
		private static bool tryWriteValue(Symbol symbol, byte[] value, int offset, out AdsErrorCode error)
		{
			// Data longer than the symbol's byte size is rejected before any device call. Shorter
			// data is passed through as it is.
			if ((symbol.DataType.BitSize / 8) >= value.GetLength(0))
			{
				return symbol.loader.TryWriteValue(symbol, value, offset, out error);
			}
			else
			{
				error = AdsErrorCode.DeviceInvalidSize;
				return (false);
			}
		}

		internal static void WriteArrayElement(ArrayInstance arrInstance, int[] x, object value)
		{
			TwinCAT.TypeSystem.IArrayType at = (TwinCAT.TypeSystem.IArrayType)arrInstance.DataType;
			DataType dt = (DataType)at.ElementType;

			// The indices are validated before the flat position is computed, so an out-of-range
			// index fails here and not on SubSymbols.
			ArrayType.CheckIndices(x, at);
			int index = ArrayType.GetElementPosition(x, at);

			// Writes go through the element's child symbol, which uses the element's own type and
			// size checks.
			Symbol subSymbol = (Symbol)arrInstance.SubSymbols[index];
			WriteValue(subSymbol, value);
		}
	}
}
