using TwinCAT.Ads;

namespace TwinCAT.Obreren
{
	/// <summary>
	/// A small helper type to expose transfer operation outputs from the ADS pending functions.
	/// </summary>
	public class ObrerenTransferObjectResult
	{
		/// <summary>
		/// Fields are set once in the constructor and never change; the strings and the output
		/// object are stored as given, without null checks.
		/// </summary>
		private readonly int _moduleID;
		private readonly string _moduleType;
		private readonly string _methodName;
		private readonly byte _status;
		private readonly object _output;

		/// <summary>
		/// Gets the ID of the module the transfer object belongs to.
		/// </summary>
		public int ModuleID => _moduleID;

		/// <summary>
		/// Gets the type of the module the transfer object belongs to.
		/// </summary>
		public string ModuleType => _moduleType;

		/// <summary>
		/// Gets the name of the executed method.
		/// </summary>
		public string MethodName => _methodName;

		/// <summary>
		/// Gets the raw status byte of the transfer operation.
		/// </summary>
		public byte Status => _status;

		/// <summary>
		/// Gets a readable description of <see cref="Status"/>.
		/// </summary>
		public string StatusDescription => DescribeStatus(_status);

		/// <summary>
		/// Gets the output of the transfer operation.
		/// </summary>
		public object Output => _output;

		/// <summary>
		/// Initializes a new instance of the <see cref="ObrerenTransferObjectResult"/> class.
		/// </summary>
		/// <param name="moduleID">The ID of the module.</param>
		/// <param name="moduleType">The type of the module.</param>
		/// <param name="methodName">The name of the executed method.</param>
		/// <param name="status">The raw status byte.</param>
		/// <param name="output">The output of the operation.</param>
		public ObrerenTransferObjectResult(int moduleID, string moduleType, string methodName, byte status, object output)
		{
			_moduleID = moduleID;
			_moduleType = moduleType;
			_methodName = methodName;
			_status = status;
			_output = output;
		}

		/// <summary>
		/// Returns a readable description of a transfer status byte.
		/// </summary>
		/// <param name="status">The raw status byte.</param>
		/// <returns>The description of <paramref name="status"/>.</returns>
		public static string DescribeStatus(byte status)
		{
			// Codes 0 to 3 combine outcome and data: odd values mean output data is available, and
			// 2 and 3 mean an error.
			if (status == 0)
			{
				return "Success (no data)";
			}
			if (status == 1)
			{
				return "Success (data available)";
			}
			if (status == 2)
			{
				return "Error (no data)";
			}
			if (status == 3)
			{
				return "Error (data available)";
			}
			// Codes 100 to 200 carry a progress value offset by 100: 100 reads "Busy (0%)", 150
			// reads "Busy (50%)" and 200 reads "Busy (100%)".
			if (status >= 100 && status <= 200)
			{
				return $"Busy ({status - 100}%)";
			}
			if (status == 255)
			{
				return "Busy (no percentage)";
			}
			// Any code not matched above, such as 4 to 99 or 201 to 254, falls through to this
			// text with the raw number.
			return $"Unknown ({status})";
		}
	}

	/// <summary>
	/// Holds the status of a transfer operation together with its raw output.
	/// </summary>
	public class ObrerenTransferStatusResult
	{
		/// <summary>
		/// This type carries no module or method context; its status is interpreted with the same
		/// DescribeStatus table.
		/// </summary>
		private readonly byte _status;
		private readonly AdsErrorCode? _errorCode;
		private readonly byte[] _rawOutput;

		/// <summary>
		/// Initializes a new instance of the <see cref="ObrerenTransferStatusResult"/> class.
		/// </summary>
		/// <param name="status">The raw status byte.</param>
		/// <param name="errorCode">The ADS error code, if any.</param>
		/// <param name="rawOutput">The raw output data.</param>
		public ObrerenTransferStatusResult(byte status, AdsErrorCode? errorCode, byte[] rawOutput)
		{
			_status = status;
			_errorCode = errorCode;
			// The array reference is stored as given, so later changes to the caller's array show
			// through RawOutput.
			_rawOutput = rawOutput;
		}

		/// <summary>
		/// Gets the raw status byte of the transfer operation.
		/// </summary>
		public byte Status => _status;

		/// <summary>
		/// Gets a readable description of <see cref="Status"/>.
		/// </summary>
		public string StatusDescription => ObrerenTransferObjectResult.DescribeStatus(_status);

		/// <summary>
		/// Gets the ADS error code, if any.
		/// </summary>
		public AdsErrorCode? ErrorCode => _errorCode;

		/// <summary>
		/// Gets the raw output data.
		/// </summary>
		public byte[] RawOutput => _rawOutput;
	}
}

namespace TwinCAT.Obreren
{
	using System;
	using System.Buffers.Binary;
	using System.Reflection;
	using System.Threading;
	using System.Threading.Tasks;
	using TwinCAT.TypeSystem;

	/// <summary>
	/// Reads OBREREN module parameters over ADS. A parameter of the configuration area is addressed by
	/// the index group <see cref="IndexGroup"/> and the index offset (index &lt;&lt; 16) | subIndex, where the
	/// index is 0x8000 | (module ID &lt;&lt; 4) | table ID (see <see cref="ObrerenAddress.ToString"/>).
	/// </summary>
	public static class ObrerenClientExtensions
	{
		/// <summary>
		/// The ADS index group of the OBREREN parameters.
		/// </summary>
		public const uint IndexGroup = 0xF302;

		private const int StringBufferSize = 4096;

		/// <summary>
		/// Gets the ADS index offset of a parameter of the configuration area.
		/// </summary>
		public static uint GetIndexOffset(ObrerenModule module, byte tableID, byte subIndex)
			=> ((uint)(((byte)ObrerenArea.Configuration << 12) | (module.ID << 4) | tableID) << 16) | subIndex;

		/// <summary>
		/// Reads a module parameter; throws an <see cref="AdsErrorException"/> if the device answers with an error.
		/// </summary>
		/// <param name="moduleIndex">The module's index relative to the OBREREN group; the <paramref name="module"/>'s ID already names it on the device.</param>
		public static object ObrerenReadParameter(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex, Type type, uint moduleIndex)
		{
			byte[] buffer = new byte[BufferSize(type)];
			AdsErrorCode error = connection.TryRead(IndexGroup, GetIndexOffset(module, tableID, subIndex), buffer, out int readBytes);
			if (error != AdsErrorCode.NoError)
			{
				throw new AdsErrorException($"Reading OBREREN parameter {new ObrerenAddress(ObrerenArea.Configuration, module.ID, tableID, subIndex)} failed!", error);
			}
			return Convert(buffer.AsSpan(0, readBytes), type);
		}

		/// <summary>
		/// Reads a module parameter as <typeparamref name="T"/>; throws an <see cref="AdsErrorException"/> on error.
		/// </summary>
		public static T ObrerenReadParameter<T>(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex, uint moduleIndex)
			=> (T)connection.ObrerenReadParameter(module, tableID, subIndex, typeof(T), moduleIndex);

		/// <summary>
		/// Reads a module parameter asynchronously; the result holds the ADS error code and the value.
		/// </summary>
		public static async Task<ResultValue<object>> ObrerenReadParameterAsync(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex, Type type, uint moduleIndex, CancellationToken cancel)
		{
			byte[] buffer = new byte[BufferSize(type)];
			ResultRead result = await connection.ReadAsync(IndexGroup, GetIndexOffset(module, tableID, subIndex), buffer, cancel).ConfigureAwait(false);
			if (result.ErrorCode != AdsErrorCode.NoError)
			{
				return ResultValue<object>.CreateError(result.ErrorCode, result.InvokeId);
			}
			return ResultValue<object>.CreateSuccess(Convert(buffer.AsSpan(0, result.ReadBytes), type), result.InvokeId);
		}

		/// <summary>
		/// Reads a module parameter asynchronously as <typeparamref name="T"/>.
		/// </summary>
		public static async Task<ResultValue<T>> ObrerenReadParameterAsync<T>(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex, uint moduleIndex, CancellationToken cancel)
		{
			ResultValue<object> result = await connection.ObrerenReadParameterAsync(module, tableID, subIndex, typeof(T), moduleIndex, cancel).ConfigureAwait(false);
			return result.ErrorCode == AdsErrorCode.NoError
				? ResultValue<T>.CreateSuccess((T)result.Value, result.InvokeId)
				: ResultValue<T>.CreateError(result.ErrorCode, result.InvokeId);
		}

		private static int BufferSize(Type type)
			=> type.IsPrimitive ? System.Runtime.InteropServices.Marshal.SizeOf(type == typeof(bool) ? typeof(byte) : type) : StringBufferSize;

		/// <summary>
		/// Primitive types are read in their binary (little-endian) form; every other type is read as a
		/// string, which a type other than <see cref="string"/> (such as <see cref="TimeSpan"/>) parses with its Parse(string).
		/// </summary>
		private static object Convert(ReadOnlySpan<byte> data, Type type)
		{
			if (type == typeof(bool)) return data[0] != 0;
			if (type == typeof(byte)) return data[0];
			if (type == typeof(sbyte)) return (sbyte)data[0];
			if (type == typeof(short)) return BinaryPrimitives.ReadInt16LittleEndian(data);
			if (type == typeof(ushort)) return BinaryPrimitives.ReadUInt16LittleEndian(data);
			if (type == typeof(int)) return BinaryPrimitives.ReadInt32LittleEndian(data);
			if (type == typeof(uint)) return BinaryPrimitives.ReadUInt32LittleEndian(data);
			if (type == typeof(long)) return BinaryPrimitives.ReadInt64LittleEndian(data);
			if (type == typeof(ulong)) return BinaryPrimitives.ReadUInt64LittleEndian(data);
			if (type == typeof(float)) return BinaryPrimitives.ReadSingleLittleEndian(data);
			if (type == typeof(double)) return BinaryPrimitives.ReadDoubleLittleEndian(data);

			int end = data.IndexOf((byte)0);
			string text = StringMarshaler.DefaultEncoding.GetString(end < 0 ? data : data.Slice(0, end));
			if (type == typeof(string))
			{
				return text;
			}
			MethodInfo parse = type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null)
				?? throw new NotSupportedException($"Type '{type}' has no Parse(string) method!");
			return parse.Invoke(null, new object[] { text })!;
		}
	}
}
