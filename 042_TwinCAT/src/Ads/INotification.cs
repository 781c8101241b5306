using System;

namespace TwinCAT.Ads;

/// <summary>
/// An ADS notification interface.
/// </summary>
public interface INotification
{
    /// <summary>
    /// Registered Handle.
    /// </summary>
    uint Handle { get; }

    /// <summary>
    /// Notification VariableData as <see cref="ReadOnlyMemory{T}"/>.
    /// </summary>
    ReadOnlyMemory<byte> Data { get; }

    /// <summary>
    /// Notification TimeStamp
    /// </summary>
    DateTimeOffset TimeStamp { get; }

    /// <summary>
    /// The optional user object.
    /// </summary>
    /// <value>The user object.</value>
    object UserData { get; }
}
