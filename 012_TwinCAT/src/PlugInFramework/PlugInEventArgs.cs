namespace TwinCAT.PlugInFramework;

/// <summary>
/// Contains event information associated with changes in the plug-in environment.
/// </summary>
public class PlugInEventArgs : EventArgs
{
    /// <summary>
    /// Plug-in that raised the event
    /// </summary>
    public readonly IPlugIn PlugIn;

    /// <summary>
    /// Constructs new plug-in event arguments
    /// </summary>
    public PlugInEventArgs(IPlugIn plugIn)
    {
        // Stored as passed, with no null check. The readonly field is fixed after construction.
        PlugIn = plugIn;
    }
}
