namespace TwinCAT.Services
{
    using TwinCAT.Core;
    using TwinCAT.PlugInFramework;

    /// <summary>
    /// The host's main progress (its status bar), registered as a plug-in service; views report to it where it is registered.
    /// </summary>
    public interface IMainProgressService : IPlugIn, IProgressEventProvider
    {
    }
}
