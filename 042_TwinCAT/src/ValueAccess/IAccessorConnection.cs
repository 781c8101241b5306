namespace TwinCAT.ValueAccess;

using System.ComponentModel;

/// <summary>
/// Accessor bound to a connection
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public interface IAccessorConnection
{
    /// <summary>
    /// Gets the connection used by the accessor
    /// </summary>
    IConnection Connection { get; }
}
