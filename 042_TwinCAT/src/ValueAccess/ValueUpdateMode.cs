namespace TwinCAT.ValueAccess;

using TwinCAT.Ads;
using TwinCAT.TypeSystem;

/// <summary>
/// The zero value is None, so an unset field disables updates.
/// </summary>
public enum ValueUpdateMode
{
    /// <summary>
    /// Value update is disabled
    /// </summary>
    None,

    /// <summary>
    /// Value update is invoked immediately by the associated update mechanism (has impact to notification active mode)
    /// </summary>
    Immediately,

    /// <summary>
    /// Value update relies on explicit Connection.VariableHandlePoll method
    /// </summary>
    Triggered
}
