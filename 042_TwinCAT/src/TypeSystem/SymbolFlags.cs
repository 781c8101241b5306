namespace TwinCAT.TypeSystem;

using System;

/// <summary>
/// Granularity of symbol iterations
/// </summary>
[Flags]
public enum SymbolIterationMask
{
    /// <summary>
    /// No iteration
    /// </summary>
    None = 0,

    /// <summary>
    /// Structure
    /// </summary>
    Structures = 0x01,

    /// <summary>
    /// Array
    /// </summary>
    Arrays = 0x02,

    /// <summary>
    /// Union instance
    /// </summary>
    Unions = 0x04,

    /// <summary>
    /// Pointer instance
    /// </summary>
    Pointer = 0x08,

    /// <summary>
    /// Reference instance
    /// </summary>
    References = 0x10,

    /// <summary>
    /// All possible value iterations
    /// </summary>
    All = Structures | Arrays | Unions | Pointer | References,

    /// <summary>
    /// All value iterations except arrays
    /// </summary>
    AllWithoutArrayElements = Structures | Unions | Pointer | References
}

/// <summary>
/// Access rights for symbols
/// </summary>
[Flags]
public enum SymbolAccessRights
{
    /// <summary>
    /// No rights
    /// </summary>
    None = 0,

    /// <summary>
    /// Read symbol value
    /// </summary>
    Read = 0x01,

    /// <summary>
    /// Write symbol value
    /// </summary>
    Write = 0x02,

    /// <summary>
    /// Method invocation
    /// </summary>
    MethodInvoke = 0x04,

    /// <summary>
    /// Read / Write flags
    /// </summary>
    ReadWrite = Read | Write,

    /// <summary>
    /// All rights
    /// </summary>
    All = ReadWrite | MethodInvoke
}
