namespace TwinCAT.Obreren;

/// <summary>
/// Defines the indexed data's access mode.
/// </summary>
public enum ObrerenAccessMode
{
	/// <summary>
	/// The data is defined as being only readable.
	/// </summary>
	ReadOnly,

	/// <summary>
	/// The data is defined as readable and writeable.
	/// </summary>
	ReadWrite,

	/// <summary>
	/// The data is defined as being only writeable.
	/// </summary>
	WriteOnly,

	/// <summary>
	/// The data is defined as being not changeable, it is unchanging, may be thought of as being Read/Constant or R/C.
	/// </summary>
	Constant,
} // public enum ObrerenAccessMode
