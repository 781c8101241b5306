namespace TwinCAT.Utilities
{
    using System;
    using System.Globalization;
    using TwinCAT.PlugInFramework;

    /// <summary>
    /// The plug-in is registered but not started up (or already shutting down).
    /// </summary>
    [Serializable]
    public sealed class PlugInNotReadyException : PlugInException
    {
        public PlugInNotReadyException(IPlugIn plugIn)
            : base(plugIn, string.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.PlugInNotReadyException_Message, plugIn?.PlugInName))
        {
        }
    }
}
