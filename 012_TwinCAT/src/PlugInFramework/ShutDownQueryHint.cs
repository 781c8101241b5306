namespace TwinCAT.PlugInFramework;

/// <summary>
/// AskUser is zero, so a default-initialised hint means the user is asked.
/// </summary>
public enum ShutDownQueryHint
{
    /// <summary>
    /// Let the question come up
    /// </summary>
    AskUser = 0,
    /// <summary>
    /// Don't ask question, just shut down always
    /// </summary>
    AlwaysYes = 1,
    /// <summary>
    /// Don't ask question, just NO shutdown always
    /// </summary>
    AlwaysNo = 2
}
