namespace TwinCAT.ValueAccess;

using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.TypeSystem;

/// <summary>
/// Value accessor supporting dynamic values
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public interface IAccessorDynamicValue : IAccessorValue
{
    /// <summary>
    /// Tries to write a dynamic value
    /// </summary>
    /// <param name="value">Dynamic value to be written</param>
    /// <param name="utcWriteTime">Time when the value was written</param>
    /// <returns>Result code (non-zero indicates an error)</returns>
    int TryWriteValue(IDynamicValue value, out DateTimeOffset? utcWriteTime);

    /// <summary>
    /// Writes a dynamic value (async method)
    /// </summary>
    /// <param name="value">Dynamic value to be written</param>
    /// <param name="cancel">Cancellation token</param>
    Task<ResultWriteAccess> WriteValueAsync(IDynamicValue value, CancellationToken cancel);
}
