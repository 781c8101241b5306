namespace TwinCAT.TypeSystem;

using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.ValueAccess;

/// <summary>
/// An top level instance handle containing some relevant informations about the relation to the target instance
/// </summary>
public interface IValueSymbol : IValueRawSymbol
{
    /// <summary>
    /// Fired when a value was updated
    /// </summary>
    event EventHandler<ValueChangedEventArgs>? ValueChanged;

    /// <summary>
    /// Notification settings for the value symbol (relevant for dynamically created symbols)
    /// </summary>
    TwinCAT.Ads.INotificationSettings NotificationSettings { get; set; }

    /// <summary>
    /// Reads the associated value
    /// </summary>
    /// <returns>Read value</returns>
    object ReadValue();

    /// <summary>
    /// Reads the associated value
    /// </summary>
    /// <param name="timeout">Timeout in ms</param>
    object ReadValue(int timeout);

    /// <summary>
    /// Reads the associated value
    /// </summary>
    /// <param name="cancel">Cancellation token</param>
    Task<ResultReadValueAccess> ReadValueAsync(CancellationToken cancel);

    /// <summary>
    /// Reads the associated value
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    ResultReadValueAccess ReadValueAsResult();

    /// <summary>
    /// Tries to read the associated value
    /// </summary>
    /// <param name="timeout">Timeout in ms</param>
    /// <param name="value">Read value</param>
    /// <returns>Result code (non-zero indicates an error)</returns>
    int TryReadValue(int timeout, out object value);

    /// <summary>
    /// Write the associated value
    /// </summary>
    /// <param name="value">Value to be written</param>
    void WriteValue(object value);

    /// <summary>
    /// Write the associated value
    /// </summary>
    /// <param name="value">Value to be written</param>
    /// <param name="cancel">Cancellation token</param>
    Task<ResultWriteAccess> WriteValueAsync(object value, CancellationToken cancel);

    /// <summary>
    /// Try to write the associated value
    /// </summary>
    /// <param name="value">Value to be written</param>
    [EditorBrowsable(EditorBrowsableState.Never)]
    ResultWriteAccess WriteValueAsResult(object value);

    /// <summary>
    /// Write the associated value
    /// </summary>
    /// <param name="value">Value to be written</param>
    /// <param name="timeout">Timeout in ms</param>
    void WriteValue(object value, int timeout);

    /// <summary>
    /// Try to write the associated value
    /// </summary>
    /// <param name="value">Value to be written</param>
    /// <param name="timeout">Timeout in ms</param>
    int TryWriteValue(object value, int timeout);

    /// <summary>
    /// Rights on this symbol as combinable flags. Test single bits with HasFlag or a mask, since a
    /// symbol can hold Read without Write. All also includes MethodInvoke, so comparing against
    /// ReadWrite is not the same as comparing against All.
    /// </summary>
    public SymbolAccessRights AccessRights { get; }

    /// <summary>
    /// Connection the symbol is bound to. The timeout overloads take milliseconds. The Try variants
    /// report failure as a non-zero result code, so callers must check that code rather than only
    /// the returned value.
    /// </summary>
    public IConnection Connection { get; }
}
