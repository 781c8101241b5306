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
