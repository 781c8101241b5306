namespace TwinCAT.ValueAccess;

using System;

/// <summary>
/// Notification type
/// </summary>
[Flags]
public enum SymbolNotificationTypes
{
    /// <summary>
    /// None notifications
    /// </summary>
    None = 0,

    /// <summary>
    /// Value notification (mapped / complex values)
    /// </summary>
    Value = 0x01,

    /// <summary>
    /// Raw value notification (unmapped raw values)
    /// </summary>
    RawValue = 0x02,

    /// <summary>
    /// Both notification types (double resource consumption)
    /// </summary>
    Both = Value | RawValue
}
