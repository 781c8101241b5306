namespace TwinCAT.Obreren;

/// <summary>
/// Defines the reported state of an operation, e.g executing task.
/// </summary>
public enum ObrerenOperationStatus: byte
{
	/// <summary>
	/// Operation has no error and no return data is available.
	/// </summary>
	NoErrorNoData = 0x00,

	/// <summary>
	/// Operation has no error and return data is available.
	/// </summary>
	NoErrorDataAvailable = 0x01,

	/// <summary>
	/// Operation has error with no suplemental error data available.
	/// </summary>
	ErrorNoData = 0x02,

	/// <summary>
	/// Operation has error and supplemental error data is available.
	/// </summary>
	ErrorDataAvailable = 0x03,

	/// <summary>
	/// Operation is busy and there is no percentage complete available.
	/// </summary>
	BusyNoPercentage = 0xFF,
} // public enum ObrerenOperationStatus
